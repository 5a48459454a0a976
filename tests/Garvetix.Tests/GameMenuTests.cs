using System;
using System.IO;
using System.Linq;
using Garvetix.Codex;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>The pause menu of a creative game, in a program of its own (its last step quits to the desktop).</summary>
	public class GameMenuTests
	{
		static GameRoot Root => (GameRoot)App.Director.States.Last(s => s is GameRoot);

		static Widget Top => ((GuiRoot)App.Director.PeekState()!).RootWidget;

		static void Press(GameFixture game, ViKey key)
		{
			game.Run(() => App.Keyboard.SetKeyDown(key, true));
			game.Frames(2);
			game.Run(() => App.Keyboard.SetKeyDown(key, false));
			game.Frames(2);
		}

		/// <summary>Clicks the menu's button, waits for the dialog it opens, closes that with its button, and is back on the menu.</summary>
		static void OpenAndClose<T>(GameFixture game, string button, string close)
		{
			Assert.True(game.Run(() => TestWidgets.FindButton(Top, button).PerformClick()));
			game.WaitFor(() => App.Director.PeekState() is T);
			Assert.True(game.Run(() => TestWidgets.FindButton(Top, close).PerformClick()));
			game.WaitFor(() => App.Director.PeekState() is GameMenu);
		}

		[Fact]
		public void EscapeOpensThePauseMenuWhoseButtonsLeadToTheirScreens()
		{
			using var game = new GameFixture();
			CreativeTests.StartNewGame(game);
			var first = game.Run(() => Root);

			// Esc opens the menu over the game, and closes it again (Resume's key).
			Press(game, ViKey.Escape);
			game.WaitFor(() => App.Director.PeekState() is GameMenu);
			Press(game, ViKey.Escape);
			game.WaitFor(() => App.Director.PeekState() is GameRoot);
			Press(game, ViKey.Escape);
			game.WaitFor(() => App.Director.PeekState() is GameMenu);

			OpenAndClose<CodexDialog>(game, "GameMenu/Codex", "Misc/Close");
			OpenAndClose<SettingsDialog>(game, "GameMenu/Settings", "Misc/Cancel");
			OpenAndClose<FeedbackDialog>(game, "GameMenu/Feedback", "Misc/Cancel");
			Assert.True(game.Run(() => TestWidgets.FindButton(Top, "GameMenu/Resume").PerformClick()));
			game.WaitFor(() => App.Director.PeekState() is GameRoot);

			// New Game asks first; the new game replaces this one.
			Press(game, ViKey.Escape);
			game.WaitFor(() => App.Director.PeekState() is GameMenu);
			Assert.True(game.Run(() => TestWidgets.FindButton(Top, "GameMenu/NewGame").PerformClick()));
			game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is NewGameDialog);
			game.Run(() => TestWidgets.FindButton(Top, "CreativeModeConfig/Name").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is NewGameConfigDialog);
			game.Run(() => TestWidgets.FindButton(Top, "NewGame/Start").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameRoot root && root != first);
			Assert.Single(game.Run(() => App.Director.States.OfType<GameRoot>().ToList()));

			// Quit, Quit to Desktop ends the program.
			Press(game, ViKey.Escape);
			game.WaitFor(() => App.Director.PeekState() is GameMenu);
			game.Run(() => TestWidgets.FindButton(Top, "GameMenu/Quit").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is ThreeButtonDialog);
			game.Run(() => ((ThreeButtonDialog)App.Director.PeekState()!).Option2Button.PerformClick());
			Assert.True(game.WaitForExit(TimeSpan.FromSeconds(60)));
		}
	}

	/// <summary>
	/// A creative game that keeps two auto-saves (its settings file says so): it saves and loads by the hotkeys and
	/// its timer, and pauses when the window loses the focus.
	/// </summary>
	public sealed class InGameFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture(Array.Empty<string>(),
			folder => File.WriteAllText(Path.Combine(folder, "settings.rules"), "GameSettings { AutoSavesToKeep = 2; }"));

		public InGameFixture() => CreativeTests.StartNewGame(Game);

		public void Dispose() => Game.Dispose();
	}

	public class InGameSavesTests : IClassFixture<InGameFixture>
	{
		readonly GameFixture _game;

		public InGameSavesTests(InGameFixture fixture) => _game = fixture.Game;

		/// <summary>Ctrl+S, and the quick save written; returns its name.</summary>
		string QuickSave()
		{
			// A quick save of the same second overwrites the one before: written anew, it has a later time.
			string before = _game.Run(() => (string)Hud.Root.LastSaveFile ?? "");
			var beforeTime = File.Exists(before) ? File.GetLastWriteTimeUtc(before) : DateTime.MinValue;
			Hud.Press(_game, ViKey.Control, ViKey.S);
			_game.WaitFor(() => Hud.Root.LastSaveFile is { } f && ((string)f).StartsWith(Paths.QuickSavesFolder) && File.Exists(f)
				&& ((string)f != before || File.GetLastWriteTimeUtc(f) > beforeTime) && App.Director.PeekState() is GameRoot && !Hud.Root.IsGameSavingBlocked,
				TimeSpan.FromSeconds(60));
			return _game.Run(() => GameRoot.GetNameFromFilename(Hud.Root.LastSaveFile));
		}

		[Fact]
		public void CtrlLLoadsTheLastQuickSave()
		{
			var first = _game.Run(() => Hud.Root);
			QuickSave();
			// Faster after the save; the quick load brings back the game saved, at its speed.
			_game.Run(() => Hud.ByTip<Button>("Hud/IncreaseSpeedTip").PerformClick());
			_game.WaitFor(() => Hud.Root.Sim.ClockScale.Confirmed == 2f);
			Hud.Press(_game, ViKey.Control, ViKey.L);
			_game.WaitFor(() => App.Director.PeekState() is GameRoot root && root != first, TimeSpan.FromSeconds(60));
			Assert.Single(_game.Run(() => App.Director.States.OfType<GameRoot>().ToList()));
			Assert.Equal(1f, _game.Run(() => Hud.Root.Sim.ClockScale.Confirmed));
		}

		[Fact]
		public void CtrlShiftSSavesUnderTheNameTypedAndCtrlShiftLOffersTheSaves()
		{
			Hud.Press(_game, ViKey.Control, ViKey.Shift, ViKey.S);
			_game.WaitFor(() => App.Director.PeekState() is LoadSaveGameDialog);
			_game.Run(() =>
			{
				var dialog = ((LoadSaveGameDialog)App.Director.PeekState()!).RootWidget;
				dialog.Descendants.OfType<TextEditField>().Single().Text = "Hotkey";
				TestWidgets.FindButton(dialog, "LoadSaveGame/OkaySave").PerformClick();
			});
			string file = _game.Run(() => (string)(Paths.SavedGamesFolder / "Hotkey.savedgame"));
			_game.WaitFor(() => File.Exists(file) && (string)Hud.Root.LastSaveFile == file && App.Director.PeekState() is GameRoot, TimeSpan.FromSeconds(60));

			Hud.Press(_game, ViKey.Control, ViKey.Shift, ViKey.L);
			_game.WaitFor(() => App.Director.PeekState() is LoadSaveGameDialog dialog
				&& dialog.RootWidget.Descendants.OfType<ImageListItem>().Any(i => (string)i.UserData == "Hotkey"));
			_game.Run(() => TestWidgets.FindButton(((LoadSaveGameDialog)App.Director.PeekState()!).RootWidget, "Misc/Cancel").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is GameRoot);
		}

		[Fact]
		public void ASavesMenuDeletesThatSaveWhateverTheNameFieldHolds()
		{
			// Two saves whose names differ in case only, "Alpha" the newer.
			string folder = _game.Run(() => (string)Paths.SavedGamesFolder);
			Directory.CreateDirectory(folder);
			string alpha = Path.Combine(folder, "Alpha.savedgame"), other = Path.Combine(folder, "alpha.savedgame");
			File.WriteAllText(other, "");
			File.SetLastWriteTime(other, DateTime.Now.AddDays(-1));
			File.WriteAllText(alpha, "");
			Hud.Press(_game, ViKey.Control, ViKey.Shift, ViKey.S);
			_game.WaitFor(() => App.Director.PeekState() is LoadSaveGameDialog d
				&& d.RootWidget.Descendants.OfType<ImageListItem>().Count(i => ((string)i.UserData).ToLower() == "alpha") == 2);
			var dialog = _game.Run(() => (LoadSaveGameDialog)App.Director.PeekState()!);
			// "Alpha" picked, then its name retyped as "alpha": the field names the other save, while the list keeps
			// "Alpha" picked (the first save of that name in any case). Its menu's Delete, confirmed, deletes "Alpha".
			_game.Run(() =>
			{
				var alphaItem = dialog.RootWidget.Descendants.OfType<ImageListItem>().Single(i => (string)i.UserData == "Alpha");
				alphaItem.IsSelected = true;
				dialog.RootWidget.Descendants.OfType<TextEditField>().Single().Text = "alpha";
				Assert.True(alphaItem.PerformAltClick());
				dialog.DropTargets.OfType<ContextMenu>().Single(m => m.IsShown).Descendants.OfType<MenuItem>()
					.Single(i => i.TextProvider is Localization.KeyString { Key: "LoadSaveGame/Delete" }).PerformClick();
			});
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => App.Director.PeekState() == dialog
				&& dialog.RootWidget.Descendants.OfType<ImageListItem>().Count(i => ((string)i.UserData).ToLower() == "alpha") == 1);
			Assert.False(File.Exists(alpha));
			Assert.True(File.Exists(other));
			File.Delete(other);
			_game.Run(() => TestWidgets.FindButton(dialog.RootWidget, "Misc/Cancel").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is GameRoot);
		}

		[Fact]
		public void ThePauseMenusLoadAsksFirstThenLoadsTheGamePicked()
		{
			string name = QuickSave();
			var first = _game.Run(() => Hud.Root);
			Hud.Press(_game, ViKey.Escape);
			_game.WaitFor(() => App.Director.PeekState() is GameMenu);
			_game.Run(() => TestWidgets.FindButton(((GameMenu)App.Director.PeekState()!).RootWidget, "GameMenu/LoadGame").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			// The question tells when the game was saved last, and how.
			Assert.EndsWith("seconds ago (quick-saved).", _game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Message));
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is LoadSaveGameDialog);
			var dialog = _game.Run(() => ((LoadSaveGameDialog)App.Director.PeekState()!).RootWidget);
			_game.Run(() => TestWidgets.FindButton(dialog, "LoadSaveGame/QuickSaves").PerformClick());
			_game.WaitFor(() => dialog.Descendants.OfType<ImageListItem>().Any(i => (string)i.UserData == name));
			_game.Run(() =>
			{
				dialog.Descendants.OfType<ImageListItem>().Single(i => (string)i.UserData == name).IsSelected = true;
				TestWidgets.FindButton(dialog, "LoadSaveGame/OkayLoad").PerformClick();
			});
			_game.WaitFor(() => App.Director.PeekState() is GameRoot root && root != first, TimeSpan.FromSeconds(60));
			Assert.Single(_game.Run(() => App.Director.States.OfType<GameRoot>().ToList()));
		}

		[Fact]
		public void OnceTheIntervalHasPassedTheGameAutoSavesAndKeepsTheNewestAutoSaves()
		{
			string folder = _game.Run(() => (string)Paths.AutoSavesFolder);
			Directory.CreateDirectory(folder);
			// Two older auto-saves, of yesterday and the day before.
			string[] old = { Path.Combine(folder, "Auto-Save old1.savedgame"), Path.Combine(folder, "Auto-Save old2.savedgame") };
			for (int i = 0; i < 2; i++)
			{
				File.WriteAllText(old[i], "");
				File.SetLastWriteTime(old[i], DateTime.Now.AddDays(-1 - i));
			}
			_game.Run(() => App.Clock.SetTime(App.Clock.Time + Settings.AutoSaveInterval, 0f));
			_game.WaitFor(() => ((string)Hud.Root.LastSaveFile ?? "").StartsWith(folder) && !File.Exists(old[1]), TimeSpan.FromSeconds(60));
			Assert.Equal(new[] { old[0], (string)_game.Run(() => (string)Hud.Root.LastSaveFile) }.OrderBy(f => f), Directory.GetFiles(folder).OrderBy(f => f));
		}

		[Fact]
		public void TheGamePausesWhenTheWindowLosesTheFocus()
		{
			Assert.False(_game.Run(() => Hud.Root.Sim.IsPaused.Confirmed));
			_game.Run(() => App.Window.SetFocused(false));
			_game.WaitFor(() => Hud.Root.Sim.IsPaused.Confirmed);
			_game.Run(() => App.Window.SetFocused(true));
			_game.Run(() => Hud.ByTip<Button>("Hud/PauseTip").PerformClick());
			_game.WaitFor(() => !Hud.Root.Sim.IsPaused.Confirmed);
		}
	}

	/// <summary>The speed bar of developer mode, in a program of its own.</summary>
	public class DevModeSpeedTests
	{
		[Fact]
		public void InDeveloperModeTheSlowerKeyAtTheSlowestSpeedSlowsToAHundredth()
		{
			using var game = new GameFixture(new[] { "--devmode" },
				folder => File.WriteAllText(Path.Combine(folder, "settings.rules"), "GameSettings = { InitState = NewGameCreativeMode; };"));
			game.WaitFor(() => App.Director.PeekState() is GameRoot);
			game.Run(() => Hud.ByTip<Button>("Hud/DecreaseSpeedTip").PerformClick());
			game.WaitFor(() => Hud.Root.Sim.ClockScale.Confirmed == 0.5f);
			game.Frames(2);
			Hud.Press(game, ViKey.PageDown);
			game.WaitFor(() => Hud.Root.Sim.ClockScale.Confirmed == 0.01f);
			game.Frames(2);
			// No speed of the list: the bar shows the figure.
			Assert.Equal(0.01f.ToString(".00"), game.Run(() => Hud.Root.Gui.GameSpeedBar.Descendants.OfType<Label>().Single().Text));
		}
	}
}
