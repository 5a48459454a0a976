using System;
using System.IO;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Modes.Creative;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>Starting a creative game, saving it and loading it back from the title screen, each in a program of its own.</summary>
	public class NewAndSavedGameTests
	{
		static GameRoot Root => (GameRoot)App.Director.States.Last(s => s is GameRoot);

		static Button Find(string key) => TestWidgets.FindButton(((GuiRoot)App.Director.PeekState()!).RootWidget, key);

		/// <summary>The game's menu (the menu button of its bar), then Quit, to the title screen.</summary>
		static void QuitToTitle(GameFixture game)
		{
			OpenGameMenu(game);
			game.Run(() => Find("GameMenu/Quit").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is ThreeButtonDialog);
			game.Run(() => ((ThreeButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}

		static void OpenGameMenu(GameFixture game)
		{
			if (game.Run(() => App.Director.PeekState() is GameMenu))
				return;
			game.Run(() => Root.Gui.RootWidget.Descendants.OfType<Button>().First(b => b.ToolTips.TextProvider is Localization.KeyString k && k.Key == "Hud/MenuTip").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameMenu);
		}

		/// <summary>What a saved game must bring back: its planets, its map and where the game is on it.</summary>
		static (int Planets, int Ships, int Nodes, Halfling.Geometry.Vector2 Node, bool Fog) Snapshot()
			=> (Root.Sim.Doodads.OfType<PlanetDoodad>().Count(), Root.Sim.Ships.Count(), Root.Map.Nodes.NodeCount, Root.CurrentMapNode.Location, ((CreativeGameModeManager)Root.Mode).FogOfWar);

		[Fact]
		public void NewGameOffersTheCreativeModeAndStartsIt()
		{
			using var game = new GameFixture();
			game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			game.Run(() => TestWidgets.FindButton(((TitleScreen)App.Director.PeekState()!).RootWidget, "TitleScreen/NewGame").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is NewGameDialog);
			// One mode is offered: creative; its setup shows the map sizes and the two options, and Back returns.
			Assert.Equal(new[] { "CreativeMode" }, game.Run(() => Modes.SPModes.ModesInOrder.Select(m => m.Metadata.ID).ToArray()));
			game.Run(() => TestWidgets.FindButton(((NewGameDialog)App.Director.PeekState()!).RootWidget, "CreativeModeConfig/Name").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is NewGameConfigDialog);
			game.Run(() => TestWidgets.FindButton(((NewGameConfigDialog)App.Director.PeekState()!).RootWidget, "Misc/Back").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is NewGameDialog);
			game.Run(() => TestWidgets.FindButton(((NewGameDialog)App.Director.PeekState()!).RootWidget, "CreativeModeConfig/Name").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is NewGameConfigDialog);
			game.Run(() =>
			{
				var root = ((NewGameConfigDialog)App.Director.PeekState()!).RootWidget;
				var sizes = root.Descendants.OfType<DropList>().Single();
				Assert.Equal(new[] { "CreativeModeConfig/MapSizeSmall" }, sizes.ListBox.Children.Select(i => ((Localization.KeyString)i.TextProvider!).Key).ToArray());
				Assert.True(sizes.ListBox.Children[0].IsSelected);
				root.Descendants.OfType<ToggleButton>().Single(t => ((Localization.KeyString)t.TextProvider!).Key == "CreativeModeConfig/GeneratePlanets").IsSelected = true;
				root.Descendants.OfType<ToggleButton>().Single(t => ((Localization.KeyString)t.TextProvider!).Key == "CreativeModeConfig/GenerateFtlGates").IsSelected = true;
				TestWidgets.FindButton(root, "NewGame/Start").PerformClick();
			});
			game.WaitFor(() => App.Director.PeekState() is GameRoot);

			// The game: a map of the chosen size, the sim of its first node with the generated planets, the GUI; its frames run.
			Assert.Equal(5, game.Run(() => Root.Map.Nodes.NodeCount));
			Assert.Same(game.Run(() => Root.CurrentMapNode), game.Run(() => Root.Sim.MapNode));
			Assert.NotEmpty(game.Run(() => Root.Sim.Doodads.OfType<PlanetDoodad>().ToList()));
			// The gates option: as many gates as the first system has routes, each to a system joined to it.
			var gates = game.Run(() => Root.Sim.Ships.SelectMany(s => s.SpecialComponents.OfType<Ships.Special.FtlGate>()).Select(g => g.DestinationNode!).ToList());
			Assert.Equal(game.Run(() => Root.CurrentMapNode.Connections.Count), gates.Count);
			Assert.All(gates, n => Assert.Contains(n, game.Run(() => Root.CurrentMapNode.Connections)));
			Assert.IsType<CreativeGameModeManager>(game.Run(() => Root.Mode));
			Assert.True(game.Run(() => Root.Gui.RootWidget.IsActive));
			long tick = game.Run(() => Root.Sim.Tick);
			game.Frames(5);
			Assert.True(game.Run(() => Root.Sim.Tick) > tick);
			// The choices are kept for the next new game.
			Assert.Equal(Modes.Creative.SimGenerationFlags.Planets | Modes.Creative.SimGenerationFlags.FtlGates, game.Run(() => Settings.DefaultCreativeModeSimGenFlags));
		}

		[Fact]
		public void AGameSavedFromItsMenuLoadsFromTheTitleScreen()
		{
			using var game = new GameFixture();
			CreativeTests.StartNewGame(game, planets: true);
			game.Run(() => Root.NetManager.EnqueueInput(new Modes.Creative.MPInputs.MPSetFogOfWarInput(true)));
			game.WaitFor(() => ((CreativeGameModeManager)Root.Mode).FogOfWar);
			var saved = game.Run(Snapshot);
			Assert.True(saved.Planets > 0 && saved.Ships > 0);
			// A ship's first squad renamed, as the crew toolbox does it: the save keeps the ship's squads as they are.
			var ship = game.Run(() => Root.Sim.Ships.First(s => s.Commands.IsCommandableByLocalPlayer));
			game.Run(() =>
			{
				using var rui = Ships.Roles.RoleUpdateInfo.Alloc(ship);
				rui.SetRoleName(ship.Roles[0], "Watch");
				Root.NetManager.EnqueueInput(new Game.Multiplayer.MPInputs.MPUpdateRoleInput(rui));
			});
			game.WaitFor(() => ship.Roles[0].Name == "Watch");
			var squads = game.Run(() => ship.Roles.Select(r => r.Name).ToArray());

			// Menu, Save: the dialog takes a name; Save writes the file and returns to the menu.
			OpenGameMenu(game);
			game.Run(() => Find("GameMenu/SaveGame").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is LoadSaveGameDialog);
			game.Run(() =>
			{
				((GuiRoot)App.Director.PeekState()!).RootWidget.Descendants.OfType<TextEditField>().Single().Text = "First";
				Find("LoadSaveGame/OkaySave").PerformClick();
			});
			string file = game.Run(() => (string)(Paths.SavedGamesFolder / "First.savedgame"));
			game.WaitFor(() => File.Exists(file) && App.Director.PeekState() is GameMenu && !Root.IsGameSavingBlocked, TimeSpan.FromSeconds(60));

			// The file: its header, then the header info (the mode and a thumbnail), then the game.
			var header = game.Run(() => GameRoot.GetHeaderInfo(file));
			Assert.Equal("CreativeMode", header.Mode);
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, header.ThumbnailData.Take(4));

			// Back on the title screen, Load Game lists it; picking it and Load brings the game back.
			QuitToTitle(game);
			game.Run(() => Find("TitleScreen/LoadGame").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is LoadSaveGameDialog dialog
				&& dialog.RootWidget.Descendants.OfType<ImageListItem>().Any(i => (string)i.UserData == "First"));
			game.Run(() =>
			{
				((GuiRoot)App.Director.PeekState()!).RootWidget.Descendants.OfType<ImageListItem>().Single(i => (string)i.UserData == "First").IsSelected = true;
				Find("LoadSaveGame/OkayLoad").PerformClick();
			});
			game.WaitFor(() => App.Director.PeekState() is GameRoot, TimeSpan.FromSeconds(60));
			game.Frames(5);
			Assert.Equal(saved, game.Run(Snapshot));
			Assert.Equal(squads, game.Run(() => Root.Sim.Ships.Single(s => s.UniqueID.Equals(ship.UniqueID)).Roles.Select(r => r.Name).ToArray()));
			Assert.Equal(file, game.Run(() => (string)Root.LastSaveFile));
		}

		[Fact]
		public void AFileThatIsNoSavedGameIsRefusedWithAMessage()
		{
			using var game = new GameFixture();
			game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			game.Run(() => File.WriteAllText(Directory.CreateDirectory(Paths.SavedGamesFolder).FullName + "/Broken.savedgame", "not a saved game"));
			game.Run(() => Find("TitleScreen/LoadGame").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is LoadSaveGameDialog dialog
				&& dialog.RootWidget.Descendants.OfType<ImageListItem>().Any(i => (string)i.UserData == "Broken"));
			game.Run(() =>
			{
				((GuiRoot)App.Director.PeekState()!).RootWidget.Descendants.OfType<ImageListItem>().Single(i => (string)i.UserData == "Broken").IsSelected = true;
				Find("LoadSaveGame/OkayLoad").PerformClick();
			});
			// Its header is none the game knows: the load stops with a message, and the title screen stays.
			game.WaitFor(() => App.Director.PeekState() is OneButtonDialog, TimeSpan.FromSeconds(60));
			game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			Assert.DoesNotContain(game.Run(() => App.Director.States.ToList()), s => s is GameRoot);
		}

		/// <summary>Ctrl+S, which saves the running game to the quick saves.</summary>
		static void PressCtrlS(GameFixture game)
		{
			game.Run(() => { App.Input.Keyboard.SetKeyDown(ViKey.Control, true); App.Input.Keyboard.SetKeyDown(ViKey.S, true); });
			game.Frames(2);
			game.Run(() => { App.Input.Keyboard.SetKeyDown(ViKey.S, false); App.Input.Keyboard.SetKeyDown(ViKey.Control, false); });
		}

		[Fact]
		public void AQuickSaveIsWhatContinueLoads()
		{
			using var game = new GameFixture();
			// A new player has nothing to continue.
			game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			game.Frames(2);
			Assert.False(game.Run(() => Find("TitleScreen/Continue").SelfActive));

			CreativeTests.StartNewGame(game);
			var saved = game.Run(Snapshot);
			// Ctrl+S saves to the quick saves.
			PressCtrlS(game);
			game.WaitFor(() => Directory.Exists(Paths.QuickSavesFolder) && Directory.GetFiles(Paths.QuickSavesFolder, "*.savedgame").Length == 1
				&& App.Director.PeekState() is GameRoot && !Root.IsGameSavingBlocked, TimeSpan.FromSeconds(60));

			QuitToTitle(game);
			game.Frames(2);
			game.Run(() => Find("TitleScreen/Continue").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameRoot, TimeSpan.FromSeconds(60));
			Assert.Equal(saved, game.Run(Snapshot));
			Assert.StartsWith(game.Run(() => (string)Paths.QuickSavesFolder), game.Run(() => (string)Root.LastSaveFile));
		}

		[Fact]
		public void ASavedGamesThumbnailShowsTheBattle()
		{
			using var game = new GameFixture();
			CreativeTests.StartNewGame(game);
			// The battle's background in one colour, as the background editor sets a style's base colour, drawn at
			// the screen's own resolution (the resolution scale of 100%).
			var red = new Halfling.Graphics.Color(1f, 0f, 0f, 1f);
			game.Run(() => { Root.Sim.Rendering.Background.Rules.BaseColor = red; Settings.ResolutionScale = 1f; });
			PressCtrlS(game);
			// The file is there before its header is written: the header is read once it is whole.
			byte[]? data = null;
			game.WaitFor(() => Directory.Exists(Paths.QuickSavesFolder) && Directory.GetFiles(Paths.QuickSavesFolder, "*.savedgame").Length == 1
				&& (data = GameRoot.GetHeaderInfo(Directory.GetFiles(Paths.QuickSavesFolder, "*.savedgame")[0]).ThumbnailData) != null, TimeSpan.FromSeconds(60));
			using var thumbnail = Halfling.Graphics.TextureData.LoadFrom(new MemoryStream(data!));
			// Its middle shows the battle's background under the HUD.
			Assert.Equal((Halfling.Graphics.IntColor)red, thumbnail[thumbnail.Width / 2, thumbnail.Height / 2]);
		}
	}
}
