using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Codex;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Input;
using Garvetix.News;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.ObjectText;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>One program, shared by the tests of the title screen's menus.</summary>
	public sealed class TitleMenusFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture();

		public void Dispose() => Game.Dispose();
	}

	/// <summary>The title screen's own buttons and hotkeys and the dialogs they open, in one program.</summary>
	public class TitleMenusTests : IClassFixture<TitleMenusFixture>
	{
		readonly GameFixture _game;

		public TitleMenusTests(TitleMenusFixture fixture)
		{
			_game = fixture.Game;
			// Each test starts at the title screen: the Steam notice of the start (and anything a
			// failed test left) is closed.
			_game.Run(() =>
			{
				while (App.Director.PeekState() is not TitleScreen)
					App.Director.PopState(App.Director.PeekState()!);
			});
		}

		static TitleScreen Title => (TitleScreen)App.Director.States.Last(s => s is TitleScreen);

		static Widget Top => ((Halfling.Gui.GuiRoot)App.Director.PeekState()!).RootWidget;

		/// <summary>Clicks the widget with the text key in the state on top; false when it takes no click.</summary>
		bool Click(string key) => _game.Run(() => TestWidgets.FindButton(Top, key).PerformClick());

		T Open<T>(string titleButton) where T : class
		{
			Assert.True(_game.Run(() => TestWidgets.FindButton(Title.RootWidget, titleButton).PerformClick()));
			_game.WaitFor(() => App.Director.PeekState() is T);
			return _game.Run(() => (T)App.Director.PeekState()!);
		}

		/// <summary>Waits for a message dialog on top and answers it with its first or second button.</summary>
		string Answer<T>(bool first) where T : MessageDialogBase
		{
			_game.WaitFor(() => App.Director.PeekState() is T);
			return _game.Run(() =>
			{
				var dialog = (T)App.Director.PeekState()!;
				var button = dialog is TwoButtonDialog two ? (first ? two.Option1Button : two.Option2Button) : ((OneButtonDialog)(object)dialog).Button;
				Assert.True(button.PerformClick());
				return dialog.Message;
			});
		}

		void Press(params ViKey[] keys)
		{
			_game.Run(() => { foreach (var k in keys) App.Keyboard.SetKeyDown(k, true); });
			_game.Frames(2);
			_game.Run(() => { foreach (var k in keys) App.Keyboard.SetKeyDown(k, false); });
			_game.Frames(2);
		}

		static string? SavedSetting(string section, string name)
			=> (new OTFile(Paths.SettingsFile).FindAtPath(section + "/" + name) as OTFieldNode)?.Value;

		[Fact]
		public void SettingsOkayWritesTheSettingsFileAndCancelRevertsTheChanges()
		{
			Open<SettingsDialog>("TitleScreen/Settings");
			// Every tab builds its page when it is shown.
			float volume = Settings.MasterVolume;
			foreach (var tab in new[] { "Audio", "Gameplay", "Camera", "Designer", "Saves", "Accessibility", "Controls", "GifRecorder", "Misc", "Graphics" })
			{
				Assert.True(Click($"Settings/{tab}/TabName"));
				_game.Frames(1);
				Assert.True(_game.Run(() => Top.Descendants.OfType<ScrollBox>().Any(p => p.IsActive && p.Children.Count > 0)));
				// The master volume slider is heard at once (with a tone).
				if (tab == "Audio")
					_game.Run(() => Top.Descendants.OfType<ScrollBar>().First(b => b.IsActive).Value = 0.25f);
			}
			Assert.Equal(0.25f, Settings.MasterVolume);

			// Cancel drops a pending change and undoes those that show at once.
			bool shake = Settings.ScreenShake, animations = Settings.UIAnimations;
			Assert.True(Click("Settings/Graphics/ScreenShake"));
			Assert.True(Click("Settings/Graphics/UIAnimations"));
			Assert.NotEqual(animations, Settings.UIAnimations);
			Assert.True(Click("Misc/Cancel"));
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			Assert.Equal(shake, Settings.ScreenShake);
			Assert.Equal(animations, Settings.UIAnimations);
			Assert.Equal(volume, Settings.MasterVolume);

			// Okay applies the change and writes the settings file.
			Open<SettingsDialog>("TitleScreen/Settings");
			Assert.True(Click("Settings/Graphics/ScreenShake"));
			Assert.True(Click("Misc/Okay"));
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			Assert.Equal(!shake, Settings.ScreenShake);
			Assert.Equal((!shake).ToString(), SavedSetting("GameSettings", "ScreenShake"), StringComparer.OrdinalIgnoreCase);
		}

		[Fact]
		public void AChangeThatNeedsARestartAsksForIt()
		{
			Open<SettingsDialog>("TitleScreen/Settings");
			bool uncompressed = Settings.UncompressedTextures;
			Assert.False(Click("Misc/Apply"));
			Assert.True(Click("Settings/Graphics/UncompressedTextures"));
			_game.Frames(2);
			Assert.True(Click("Misc/Apply"));
			// "Later" leaves the program running with the change saved.
			Assert.Equal(Localization.Strings.GetText("Settings/RestartRequired"), Answer<TwoButtonDialog>(first: false));
			_game.WaitFor(() => App.Director.PeekState() is SettingsDialog);
			Assert.Null(GameApp.FileToRunOnExit);
			Assert.Equal(!uncompressed, Settings.UncompressedTextures);
			Assert.Equal((!uncompressed).ToString(), SavedSetting("GameSettings", "UncompressedTextures"), StringComparer.OrdinalIgnoreCase);
			Assert.False(Click("Misc/Apply"));
			Assert.True(Click("Misc/Cancel"));
		}

		[Fact]
		public void AKeyIsReboundInTheControlsTabAndWorksOnTheTitleScreen()
		{
			try
			{
				Open<SettingsDialog>("TitleScreen/Settings");
				Assert.True(Click("Settings/Controls/TabName"));
				Assert.True(Click("Inputs/Game/Name"));
				// The row of the input: its name, then its primary and secondary binding.
				var primary = _game.Run(() => Top.Descendants.OfType<Label>()
					.First(l => l.TextProvider is Localization.KeyString { Key: "Inputs/Game/ToggleUI" })
					.ParentWidget!.ChildWidgets.OfType<Button>().First());
				Assert.True(_game.Run(() => primary.PerformClick()));
				_game.WaitFor(() => App.Director.PeekState() is CustomizeInputDialog);
				Press(ViKey.F9);
				Assert.True(Click("Misc/Okay"));
				_game.WaitFor(() => App.Director.PeekState() is SettingsDialog);
				Assert.Equal("F9", _game.Run(() => primary.Text));
				Assert.True(Click("Misc/Okay"));
				_game.WaitFor(() => App.Director.PeekState() is TitleScreen);

				Assert.Equal(new CustomInputInfo(ViKey.F9), Inputs.Game.ToggleUI.Primary);
				Assert.Equal("F9", (new OTFile(Paths.SettingsFile).FindAtPath("InputSettings/Game/ToggleUI/Primary/Keys") as OTListNode)?.OfType<OTFieldNode>().Single().Value);
				// The new key hides the title screen's menu, and shows it again.
				var exit = _game.Run(() => TestWidgets.FindButton(Title.RootWidget, "TitleScreen/Exit"));
				Press(ViKey.F9);
				Assert.False(_game.Run(() => exit.IsActive));
				Press(ViKey.F9);
				Assert.True(_game.Run(() => exit.IsActive));
			}
			finally
			{
				Inputs.Game.ToggleUI.Primary = Inputs.Game.ToggleUI.DefaultPrimary;
			}
		}

		static void WriteMod(string folder, string id, string version)
		{
			Directory.CreateDirectory(Paths.UserModsFolder / folder);
			File.WriteAllText(Paths.UserModsFolder / folder / "mod.rules",
				$"ID = \"{id}\"; Name = \"{folder}\"; Author = Tester; Description = \"A mod.\"; CompatibleGameVersions = [ \"{version}\" ];");
		}

		/// <summary>The mod's line in the list (its name) and its switch.</summary>
		(ListItem Item, ToggleButton Switch) ModLine(string name) => _game.Run(() =>
		{
			var item = Top.Descendants.OfType<ListItem>().Single(i => i.Text.Contains(name));
			return (item, item.ParentWidget!.ChildWidgets.OfType<ToggleButton>().Single());
		});

		[Fact]
		public void ModsAreListedSwitchedOnAndKeptInTheSettings()
		{
			WriteMod("Fresh", "tester.fresh", "0.25.2");
			WriteMod("Stale", "tester.stale", "0.24.0");
			Open<ModsDialog>("TitleScreen/Mods");
			var fresh = ModLine("Fresh");
			var stale = ModLine("Stale");
			Assert.False(_game.Run(() => fresh.Switch.IsSelected || stale.Switch.IsSelected));

			// The chosen mod is described and switched on with Activate.
			Assert.True(_game.Run(() => fresh.Item.PerformClick()));
			Assert.True(_game.Run(() => Top.Descendants.OfType<Label>().Any(l => l.Text == "ID: tester.fresh")));
			Assert.True(Click("Mods/Activate"));
			Assert.True(_game.Run(() => fresh.Switch.IsSelected));
			Assert.False(Click("Mods/Activate"));

			// A mod made for another version asks first; No switches it off again.
			Assert.True(_game.Run(() => stale.Switch.PerformClick()));
			Assert.Equal(Localization.Strings.GetText("Mods/IncompatibleWarning"), Answer<TwoButtonDialog>(first: false));
			_game.WaitFor(() => !stale.Switch.IsSelected);

			// Okay keeps the mods switched on and offers a restart; Later leaves the program running.
			Assert.True(Click("Misc/Okay"));
			Assert.Equal(Localization.Strings.GetText("Mods/RestartInfo"), Answer<TwoButtonDialog>(first: false));
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			Assert.Null(GameApp.FileToRunOnExit);
			Assert.Equal(new[] { Paths.UserModsFolder / "Fresh" }, Settings.EnabledMods);
			Open<ModsDialog>("TitleScreen/Mods");
			var reopened = ModLine("Fresh");
			Assert.True(_game.Run(() => reopened.Switch.IsSelected));
			Assert.True(Click("Misc/Cancel"));
		}

		[Fact]
		public void AModThatFailsToLoadIsReportedOverTheModsDialog()
		{
			Directory.CreateDirectory(Paths.UserModsFolder / "Broken");
			File.WriteAllText(Paths.UserModsFolder / "Broken" / "mod.rules", "ID = \"tester.broken\"; Name = {");
			try
			{
				Open<ExceptionDialog>("TitleScreen/Mods");
				Assert.StartsWith("The mod 'Broken' can't be loaded", _game.Run(() => ((ExceptionDialog)App.Director.PeekState()!).Message));
				Answer<ExceptionDialog>(first: true);
				_game.WaitFor(() => App.Director.PeekState() is ModsDialog);
				Assert.True(Click("Misc/Cancel"));
			}
			finally
			{
				Directory.Delete(Paths.UserModsFolder / "Broken", true);
			}
		}

		[Fact]
		public void TheCodexShowsItsPagesAndMarksThemSeen()
		{
			Open<CodexDialog>("TitleScreen/Codex");
			// The first page is shown at once, the others when chosen.
			string Shown() => _game.Run(() => Top.Descendants.OfType<Label>().First(l => l.TextRenderer.FontSize == 28).Text);
			Assert.Equal("Basics", Shown());
			Assert.True(Click("Codex/Building/Title"));
			Assert.Equal("Building Ships", Shown());
			Assert.Equal(CodexPageState.Seen, Settings.CodexPageStates["Building"]);
			Assert.True(_game.Run(() => GameApp.Rules.Codex.CodexPages.Where(p => !p.IsTip).All(p => p.IsSeen)));
			Assert.True(Click("Misc/Close"));
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}

		[Fact]
		public void TheCreditsShowAndEscapeGoesBack()
		{
			Open<CreditsMenu>("TitleScreen/Credits");
			Assert.StartsWith("<b>Garvetix</b>", _game.Run(() => TestWidgets.Find<Label>(Top, "Credits/Text").Text));
			_game.Frames(3);
			Press(ViKey.Escape);
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}

		[Fact]
		public async Task DownloadedNewsShowsOnTheTitleScreenAndAFailedDownloadChangesNothing()
		{
			string file = Path.Combine(Path.GetTempPath(), "garvetix-news-" + Guid.NewGuid().ToString("N") + ".rules");
			File.WriteAllText(file, "Articles = [ { ID = a1; Title = \"Ships\"; Text = \"New ships.\"; }, { ID = a2; Title = \"Mods\"; Text = \"Mods.\"; URL = \"https://example.com\"; } ];\n"
				+ "Alerts = [ { ID = al1; Text = \"A tournament\"; URL = \"https://example.com\"; } ];");
			try
			{
				Assert.True(await _game.Run(() => NewsChecker.CheckForNews(new Uri(file).AbsoluteUri)));
				var news = _game.Run(() => Title.RootWidget.Descendants.OfType<ImageButton>().Single(b => b.Text.StartsWith("News")));
				Assert.Equal("News (2 new)", _game.Run(() => news.Text));
				// A download that fails (here a missing file) leaves the news as it was.
				Assert.False(await _game.Run(() => NewsChecker.CheckForNews(new Uri(file + ".missing").AbsoluteUri)));
				Assert.Equal(2, NewsChecker.Articles.Count);

				// The news button shows the unread articles; each one shown is read.
				Assert.True(_game.Run(() => news.PerformClick()));
				_game.WaitFor(() => App.Director.PeekState() is NewsDialog);
				Assert.Contains("a1", Settings.ReadNewsArticles);
				Assert.True(_game.Run(() => Top.Descendants.OfType<ListItem>().Single(i => i.Text == "Mods").PerformClick()));
				Assert.Contains("a2", Settings.ReadNewsArticles);
				Assert.True(Click("Misc/Close"));
				_game.WaitFor(() => App.Director.PeekState() is TitleScreen);

				// An alert is hidden for good once the player confirms.
				Assert.True(_game.Run(() => Title.RootWidget.Descendants.OfType<Button>().Single(b => b.Text == "A tournament")
					.ParentWidget!.Descendants.OfType<ImageButton>().Single().PerformClick()));
				Assert.Equal(Localization.Strings.GetText("TitleScreen/ConfirmHideAlert"), Answer<TwoButtonDialog>(first: true));
				Assert.Contains("al1", Settings.HiddenNewsAlerts);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void FeedbackTakesTextAndKeepsTheEmailAndF11OpensIt()
		{
			Open<FeedbackDialog>("TitleScreen/Feedback");
			// Send waits for a message.
			Assert.False(Click("Feedback/Submit"));
			var fields = _game.Run(() => Top.Descendants.OfType<TextEditField>().ToList());
			_game.Run(() => fields[0].TypeText("The game froze."));
			Assert.Equal("The game froze.", _game.Run(() => fields[0].Text));
			Assert.True(_game.Run(() => TestWidgets.FindButton(Top, "Feedback/Submit").CanTakeClick));
			// Nothing is sent here (that needs the network); the e-mail given is kept however the dialog closes.
			_game.Run(() => fields[1].Text = "player@example.com");
			Assert.True(Click("Misc/Cancel"));
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			Assert.Equal("player@example.com", Settings.FeedbackEmail);

			Press(ViKey.F11);
			_game.WaitFor(() => App.Director.PeekState() is FeedbackDialog);
			Press(ViKey.Escape);
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}

		[Fact]
		public void ThePanKeysCycleTheTitleScreensBackgrounds()
		{
			int count = GameApp.Rules.Menus.MainMenuBackgrounds.Length;
			Assert.Equal(2, count);
			int index = Settings.MainMenuBackgroundIndex;
			// Each key press makes a new title screen over the next background (which tells again
			// that Steam is missing); both ends wrap around.
			foreach (var (key, step) in new[] { (ViKey.Right, 1), (ViKey.Left, -1), (ViKey.Left, -1) })
			{
				var before = _game.Run(() => Title);
				Press(key);
				_game.WaitFor(() => Title != before);
				index = (index + step + count) % count;
				Assert.Equal(index, Settings.MainMenuBackgroundIndex);
				Answer<OneButtonDialog>(first: true);
			}
			Assert.True(Click("TitleScreen/Settings"));
			_game.WaitFor(() => App.Director.PeekState() is SettingsDialog);
			Assert.True(Click("Misc/Cancel"));
		}
	}
}
