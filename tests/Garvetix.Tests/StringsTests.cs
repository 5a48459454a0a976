using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.IO;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>String lookup over the game's strings folder and a mod's, as the loading screen sets them up.</summary>
	[Collection(WorkingFolder.Name)]
	public class StringsTests
	{
		const string Head = "__Name = \"{0}\";\n__DebugOnly = false;\n";

		static void LoadStrings(TempFolder tmp, string language)
		{
			tmp.Write("Strings/en.rules", string.Format(Head, "English") +
				"StringsTest { Close = Close; OnlyEnglish = \"In English\"; Blank = \"Blank in English\"; Fmt = \"{0} of {1}\"; Named = \"{count:N0} ships of {name}\"; }");
			tmp.Write("Strings/de.rules", string.Format(Head, "Deutsch") + "StringsTest { Close = Schliessen; Blank = \"\"; }");
			tmp.Write("Mod/de.rules", string.Format(Head, "Deutsch") + "StringsTest { Close = Zu; }");
			Strings.AddStringsFolder(new AbsolutePath(Path.Combine(tmp.Path, "Strings")));
			Strings.AddStringsFolder(new AbsolutePath(Path.Combine(tmp.Path, "Mod")));
			Settings.Language = language;
			Strings.AfterModsApplied();
		}

		[Fact]
		public void TextFallsBackToEnglishThenToTheKey()
		{
			using var tmp = new TempFolder();
			LoadStrings(tmp, "de");

			// The mod's folder, added later, wins over the game's.
			Assert.Equal("Zu", Strings.GetText("StringsTest/Close"));
			Assert.Equal("In English", Strings.GetText("StringsTest/OnlyEnglish"));
			// An untranslated (empty) entry falls back to English too.
			Assert.Equal("Blank in English", Strings.GetText("StringsTest/Blank"));
			Assert.False(Strings.TryGetText("StringsTest/Nothing", out _));
			Assert.Equal("StringsTest/Nothing", Strings.GetText("StringsTest/Nothing"));

			// A key string follows a change of language.
			var close = Strings.KeyString("StringsTest/Close");
			Assert.Equal("Zu", close.Text);
			Strings.LoadLanguage("en");
			Assert.Equal("Close", close.Text);
			Assert.Equal("en", Settings.Language);
		}

		[Fact]
		public void FormatsFillTheTextOrLeaveItAsItIs()
		{
			using var tmp = new TempFolder();
			LoadStrings(tmp, "en");

			Assert.Equal("1 of 2", Strings.FormatText("StringsTest/Fmt", 1, 2));
			Assert.Equal("{0} of {1}", Strings.FormatText("StringsTest/Fmt", 1));
			Assert.Equal("1,200 ships of Red", Strings.NamedFormatText("StringsTest/Named",
				new Dictionary<string, object?> { ["name"] = "Red", ["count"] = 1200 }));
		}
	}

	/// <summary>
	/// The screens as a player reads them from the program's start: where an English text belongs, no string key
	/// and no placeholder that its caller left unfilled shows.
	/// </summary>
	public class ScreenTextTests
	{
		/// <summary>A string key (Section/Name) where a text should be, or a format's placeholder with no argument.</summary>
		static readonly Regex s_notEnglish = new Regex(@"\b[A-Z][A-Za-z0-9]*(/[A-Za-z][A-Za-z0-9_.]*)+|\{\d+(:[^}]*)?\}");

		static Widget Top => ((GuiRoot)App.Director.PeekState()!).RootWidget;

		/// <summary>The texts and tips of the widget and those under it that are not English.</summary>
		static void AssertEnglish(GameFixture game, Widget root) => Assert.Empty(game.Run(() => root.Descendants.Concat(new[] { root })
			.SelectMany(w => new[] { (w as Button)?.Text, (w as Label)?.Text, w.ToolTips.TextProvider?.Text, w.ToolTips.InputDisabledTextProvider?.Text })
			.Where(t => t != null && s_notEnglish.IsMatch(t)).Distinct().ToList()));

		static void Press(GameFixture game, ViKey key)
		{
			game.Run(() => App.Keyboard.SetKeyDown(key, true));
			game.Frames(2);
			game.Run(() => App.Keyboard.SetKeyDown(key, false));
			game.Frames(2);
		}

		/// <summary>Escape opens the game's menu; its Quit asks the question of the game's kind, in English.</summary>
		static void AssertQuitQuestionIsEnglish(GameFixture game)
		{
			Press(game, ViKey.Escape);
			game.WaitFor(() => App.Director.PeekState() is GameMenu);
			game.Run(() => TestWidgets.FindButton(Top, "GameMenu/Quit").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is ThreeButtonDialog);
			AssertEnglish(game, game.Run(() => Top));
		}

		[Fact]
		public void TheShipCardItsQuestionsTheLobbyTheSetupScreenAndTheQuitQuestionsReadAsEnglish()
		{
			using var game = new GameFixture();
			var ship = Hud.PlayTest(game, "Scout");

			// The ship sent off with the Move command: the HUD, with its speed and distance readouts, and the ship
			// card's menu with its sub-menus open.
			game.Run(() => Hud.ByTip<ImageListItem>("Hud/MoveTip").IsSelected = true);
			Hud.Click(game, game.Run(() => Hud.ToScreen(ship.WorldCenter)) + new Halfling.Geometry.Vector2(300, 0));
			game.WaitFor(() => ship.Commands.CurDisplayedCommand is Ships.Commands.MoveCommand);
			game.WaitFor(() => ship.Physics.Body.LinearVelocity.Length() > 1, TimeSpan.FromSeconds(60));
			game.Frames(5);
			var menu = game.Run(() => Hud.Root.Gui.ShipGui.ShipsCard.Menu);
			game.Run(() =>
			{
				Assert.True(menu.PerformClick());
				foreach (var sub in menu.MenuBox.Descendants.OfType<MenuSubCategory>().ToList())
					sub.PerformClick();
			});
			AssertEnglish(game, menu.MenuBox);
			// The paint toolbox, with the roof's colour picker and its menu.
			game.Run(() => Hud.Root.Gui.ShipGui.PaintButton.PerformClick());
			game.WaitFor(() => Hud.Root.Gui.ShipGui.PaintToolbox.SelfActive);
			game.Run(() => Hud.ByTip<Button>("PaintBox/RoofColorTip").PerformClick());
			var picker = game.Run(() => Hud.Root.Gui.FloatingWindows.Descendants.OfType<ColorPicker>().Single());
			game.Run(() =>
			{
				Assert.True(picker.OptionsMenu.PerformClick());
				foreach (var sub in picker.OptionsMenu.MenuBox.Descendants.OfType<MenuSubCategory>().ToList())
					sub.PerformClick();
			});
			AssertEnglish(game, game.Run(() => Hud.Root.Gui.RootWidget));
			AssertEnglish(game, picker.OptionsMenu.MenuBox);
			game.Run(() => Hud.Root.Gui.ShipGui.CloseOpenToolboxes());

			// Abandon and Self-Destruct ask first; answered No, the ship stays the player's.
			foreach (var key in new[] { "Hud/AbandonShip", "Hud/SelfDestruct" })
			{
				game.Run(() =>
				{
					if (!menu.IsMenuOpen)
						menu.PerformClick();
					Assert.True(TestWidgets.FindButton(menu.MenuBox, key).PerformClick());
				});
				game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
				AssertEnglish(game, game.Run(() => Top));
				game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option2Button.PerformClick());
				game.WaitFor(() => App.Director.PeekState() is GameRoot);
			}
			Assert.False(game.Run(() => ship.IsSelfDestructing || ship.IsJunk));

			// Quitting the single-player game asks; to the menu, then from the ship library back to the title screen.
			AssertQuitQuestionIsEnglish(game);
			game.Run(() => ((ThreeButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			game.WaitFor(() => !App.Director.States.Any(s => s is GameRoot));
			if (game.Run(() => App.Director.PeekState() is ShipLibraryDialog))
				Press(game, ViKey.Escape);
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);

			// The LAN lobby, a hosted creative game's setup screen, and the host's quit question.
			game.Run(() => MultiplayerTests.Find("TitleScreen/Multiplayer").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is SteamLobbyScreen);
			game.Run(() => MultiplayerTests.Find("LobbyScreen/LAN").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is LanLobbyScreen);
			AssertEnglish(game, game.Run(() => Top));
			game.Run(() => MultiplayerTests.Find("LobbyScreen/CreateGame").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameSetupScreen);
			game.Run(() => MultiplayerTests.SelectItem("GameSetupScreen/GameMode", "CreativeModeConfig/Name"));
			game.WaitFor(() => MultiplayerTests.Find("GameSetupScreen/Start").SelfInputActive, TimeSpan.FromSeconds(60));
			AssertEnglish(game, game.Run(() => Top));
			game.Run(() => MultiplayerTests.Find("GameSetupScreen/Start").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameRoot, TimeSpan.FromSeconds(120));
			AssertQuitQuestionIsEnglish(game);
		}
	}
}
