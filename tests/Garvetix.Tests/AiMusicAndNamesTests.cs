using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>
	/// The data's ship AI in the creative battle helper, the music's track for each screen (seen in the music debugger) and the
	/// names of a new creative galaxy's nodes: one program in developer mode, from its title screen.
	/// </summary>
	public class AiMusicAndNamesTests : IClassFixture<DevGameFixture>
	{
		readonly GameFixture _game;

		public AiMusicAndNamesTests(DevGameFixture fixture) => _game = fixture.Game;

		static GameRoot Root => (GameRoot)App.Director.States.Last(s => s is GameRoot);

		/// <summary>A new creative game from the title screen, unless one is up.</summary>
		void InCreativeGame()
		{
			if (!_game.Run(() => App.Director.States.Any(s => s is GameRoot)))
				CreativeTests.StartNewGame(_game);
		}

		/// <summary>Back to the title screen through the pause menu's Quit, Quit to Menu, if a game is up.</summary>
		void ToTitle()
		{
			if (!_game.Run(() => App.Director.States.Any(s => s is GameRoot)))
				return;
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Escape, true));
			_game.Frames(2);
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Escape, false));
			_game.WaitFor(() => App.Director.PeekState() is Game.Gui.GameMenu);
			_game.Run(() => TestWidgets.FindButton(((GuiRoot)App.Director.PeekState()!).RootWidget, "GameMenu/Quit").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is ThreeButtonDialog);
			_game.Run(() => ((ThreeButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}

		/// <summary>Clicks the button of the window with this text (the n-th one) and lets a pass report it.</summary>
		void ClickButton(Widget window, string text, int index = 0)
		{
			_game.Run(() => Assert.True(window.Descendants.OfType<Button>().Where(b => b.IsActive && b.Text == text).ElementAt(index).PerformClick()));
			_game.Frames(2);
		}

		/// <summary>
		/// The creative menu's battle helper, with the AI it opens with (the data's creative default) and the sides this far
		/// apart; each side gets the built-in ship of this name from the library. The sim waits, paused, for Go.
		/// </summary>
		Modes.Creative.Gui.BattleHelper LineUp(float playerDistance, string ship0, string ship1)
		{
			_game.Run(() => Root.NetManager.EnqueueInput(new Modes.Creative.MPInputs.MPClearObjectsInput(Modes.Creative.MPInputs.MPClearObjectsInput.ObjectTypes.All)));
			_game.WaitFor(() => !Root.Sim.Ships.Any());
			_game.Run(() =>
			{
				var menu = Root.Gui.MenuBar.Children.OfType<MenuCategory>().Single(m => m.MenuBox.Children.OfType<Modes.Creative.Gui.PlayAsMenu>().Any());
				if (!menu.MenuBox.SelfActive)
					menu.PerformClick();
				TestWidgets.FindButton(menu.MenuBox, "CreativeMode/BattleHelper/Title").PerformClick();
			});
			var helper = _game.Run(() => Root.Gui.FloatingWindows.Children.OfType<Modes.Creative.Gui.BattleHelper>().Single());
			_game.WaitFor(() => helper.IsActive);
			_game.Frames(2);
			var settings = _game.Run(() => helper.TitleBox.DockedChildren.OfType<MenuCategory>().Single());
			if (!_game.Run(() => settings.MenuBox.SelfActive))
				_game.Run(() => settings.PerformClick());
			_game.Frames(2);
			_game.Run(() =>
			{
				var ai = settings.MenuBox.Children.OfType<MenuSubCategory>().Single();
				if (!ai.MenuBox.SelfActive)
					ai.PerformClick();
				Assert.True(ai.MenuBox.Children.OfType<MenuToggleItem>().Single(i => i.Text == "Fighter").IsSelected);
				// The first of the two distances: the players'.
				settings.MenuBox.Descendants.OfType<TextEditField>().First().Text = playerDistance.ToString(CultureInfo.InvariantCulture);
			});
			_game.Frames(2);

			void AddShip(int side, string name)
			{
				ClickButton(helper, "Add ship", side);
				ShipJobs.LoadBuiltInShip(_game, name);
			}
			AddShip(0, ship0);
			AddShip(1, ship1);
			_game.WaitFor(() => Root.Sim.Ships.Count() == 2);
			Assert.Equal(playerDistance, _game.Run(() => Root.Sim.Ships.Single(s => s.Metadata.PlayerIndex == 1).WorldCenter.X));
			return helper;
		}

		/// <summary>Whether a ship of the player is still significant (not destroyed, nor disabled: it has its command parts and crew).</summary>
		static bool SideStands(int player) => Root.Sim.Ships.Any(s => s.Metadata.PlayerIndex == player && s.IsSignificant);

		[Fact]
		public void TheBattleHelpersGoGivesAFightThatEndsWithOneSideDestroyedOrDisabled()
		{
			InCreativeGame();
			// A gunboat (four cannons ahead) and a scout, facing each other at the battle helper's default distance.
			var helper = LineUp(1000, "Gunboat", "Scout");
			ClickButton(helper, "Go");
			_game.WaitFor(() => !Root.Sim.IsPaused.Displayed);
			// Each ship's AI takes the other for its target, and their cannons fire until a side is out of the fight.
			_game.WaitFor(() => Root.Sim.Ships.All(s => s.Commands.CurConfirmedCommand is Ships.Commands.AttackCommand a && a.Target.Metadata.PlayerIndex != s.Metadata.PlayerIndex));
			_game.WaitFor(() => !SideStands(0) || !SideStands(1), TimeSpan.FromSeconds(300));
			_game.Run(() => helper.SelfActive = false);
		}

		/// <summary>The music debugger, opened from the developer menu.</summary>
		Widget MusicDebugger()
		{
			_game.Run(() => DevToolsTests.ClickMenu(App.Dev.MenuBar, "Music", "Music Debugger"));
			var debugger = _game.Run(() => App.Dev.Children.OfType<Music.MusicDebugger>().Single());
			_game.WaitFor(() => debugger.SelfActive);
			return debugger;
		}

		/// <summary>
		/// Which layer of the root track the debugger shows playing (the only one with a volume): 0 the title screen's, 1 a
		/// calm game's, 2 a battle's; -1 for none or more than one.
		/// </summary>
		static int PlayingLayer(Widget debugger)
		{
			var volumes = debugger.Descendants.OfType<Label>().Select(l => l.Text)
				.Where(t => t.StartsWith("   ") && !t.StartsWith("    "))
				.Select(t => float.Parse(Regex.Match(t, @"volume <good>([-\d.]+)</good>").Groups[1].Value, CultureInfo.InvariantCulture))
				.ToList();
			return volumes.Count == 3 && volumes.Count(v => v > 0) == 1 ? volumes.FindIndex(v => v > 0) : -1;
		}

		[Fact]
		public void TheMusicPlaysTheTitleTrackOnTheTitleScreenTheCalmTrackInAGameAndTheBattleTrackInAFight()
		{
			ToTitle();
			var debugger = MusicDebugger();
			_game.WaitFor(() => PlayingLayer(debugger) == 0);
			CreativeTests.StartNewGame(_game);
			_game.WaitFor(() => PlayingLayer(debugger) == 1);
			var helper = LineUp(60, "Scout", "Scout");
			ClickButton(helper, "Go");
			_game.WaitFor(() => PlayingLayer(debugger) == 2, TimeSpan.FromSeconds(60));
			_game.Run(() => { helper.SelfActive = false; debugger.SelfActive = false; });
		}

		[Fact]
		public void ANewCreativeGalaxysNodesHaveNames()
		{
			ToTitle();
			CreativeTests.StartNewGame(_game);
			var names = _game.Run(() => Root.Map.Nodes.Select(n => n.Name).ToList());
			Assert.Equal(5, names.Count);
			Assert.All(names, n => Assert.False(string.IsNullOrEmpty(n)));
		}
	}

	/// <summary>A PvP game hosted on the LAN with an AI player, in a program of its own.</summary>
	public class AiPvpTests
	{
		static Button Find(string key) => MultiplayerTests.Find(key);

		[Fact]
		public void InAPvpGameTheAIPlayersShipsAttack()
		{
			using var game = new GameFixture();
			var setup = MultiplayerTests.HostLanGame(game);
			var players = (Modes.MPModeConfigGui.IGameInfo)setup;
			game.Run(() => MultiplayerTests.SelectItem("GameSetupScreen/GameMode", "EliminationModeConfig/Name"));
			game.WaitFor(() => App.Director.PeekState() == setup);
			game.Run(() => Assert.True(Find("GameSetupScreen/AddAI").PerformClick()));
			game.WaitFor(() => players.Players.Any(p => p.IsAIPlayer));
			// Without the fog of war, each side sees the other from the start.
			game.Run(() =>
			{
				ToggleButton Toggle(string k) => setup.RootWidget.Descendants.OfType<ToggleButton>().Single(t => t.TextProvider is Localization.KeyString ks && ks.Key == k);
				if (!Toggle("GameSetupScreen/AdvancedRules").IsSelected)
					Assert.True(Toggle("GameSetupScreen/AdvancedRules").PerformClick());
				if (Toggle("EliminationModeConfig/FogOfWar").IsSelected)
					Assert.True(Toggle("EliminationModeConfig/FogOfWar").PerformClick());
			});
			// Each player's Add Ship button: the first ship of the library.
			while (game.Run(() => players.Players.Any(p => p.ShipCount == 0)))
			{
				int ships = game.Run(() => players.Players.Sum(p => p.ShipCount));
				game.Run(() => setup.RootWidget.Descendants.OfType<Button>()
					.First(b => b.IsActive && b.TextProvider is Localization.KeyString k && k.Key == "GameSetupScreen/AddShip").PerformClick());
				game.WaitFor(() => App.Director.PeekState() is ShipLibraryDialog dialog && dialog.RootWidget.Descendants.OfType<ImageListItem>().Any());
				game.Run(() => ((ShipLibraryDialog)App.Director.PeekState()!).RootWidget.Descendants.OfType<ImageListItem>().First().PerformClick());
				game.Run(() => Assert.True(Find("ShipLibrary/OkaySelect").PerformClick()));
				game.WaitFor(() => players.Players.Sum(p => p.ShipCount) == ships + 1);
			}
			game.WaitFor(() => Find("GameSetupScreen/Start").SelfInputActive);
			game.Run(() => Find("GameSetupScreen/Start").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameRoot, TimeSpan.FromSeconds(120));

			// The AI's ship takes the host's for its target and flies at it.
			var root = game.Run(() => (GameRoot)App.Director.PeekState()!);
			game.WaitFor(() => root.Sim.Ships.Count() == 2);
			var ours = game.Run(() => root.Sim.Ships.Single(s => s.Metadata.PlayerIndex == root.LocalPlayerIndex));
			var ai = game.Run(() => root.Sim.Ships.Single(s => s != ours));
			float start = game.Run(() => ai.WorldCenter.DistanceTo(ours.WorldCenter));
			game.WaitFor(() => ai.Commands.CurConfirmedCommand is Ships.Commands.AttackCommand a && a.Target == ours, TimeSpan.FromSeconds(60));
			game.WaitFor(() => ai.WorldCenter.DistanceTo(ours.WorldCenter) < start - 100, TimeSpan.FromSeconds(180));
		}
	}
}
