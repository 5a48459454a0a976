using System;
using System.Linq;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Modes;
using Garvetix.Modes.Creative;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>A program in which a creative game was started from the title screen, shared by the tests of the game's jobs.</summary>
	public sealed class CreativeGameFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture();

		public CreativeGameFixture() => CreativeTests.StartNewGame(Game);

		public void Dispose() => Game.Dispose();
	}

	public class CreativeTests : IClassFixture<CreativeGameFixture>
	{
		readonly GameFixture _game;

		public CreativeTests(CreativeGameFixture fixture) => _game = fixture.Game;

		/// <summary>From the title screen: New Game, the creative mode, its config (map size, planets, gates), Start.</summary>
		internal static void StartNewGame(GameFixture game, bool planets = false)
		{
			// The mouse rests mid-screen, away from the edges that pan the camera.
			game.Run(() => App.Input.Mouse.MoveTo(new IntVector2(800, 450)));
			// The notice that Steam is not there is closed first, if it is still up.
			game.Run(() => (App.Director.PeekState() as OneButtonDialog)?.Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			game.Run(() => TestWidgets.FindButton(((TitleScreen)App.Director.PeekState()!).RootWidget, "TitleScreen/NewGame").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is NewGameDialog);
			game.Run(() => TestWidgets.FindButton(((NewGameDialog)App.Director.PeekState()!).RootWidget, "CreativeModeConfig/Name").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is NewGameConfigDialog);
			game.Run(() =>
			{
				var root = ((NewGameConfigDialog)App.Director.PeekState()!).RootWidget;
				var box = root.Descendants.OfType<ToggleButton>().Single(t => t.TextProvider is Localization.KeyString k && k.Key == "CreativeModeConfig/GeneratePlanets");
				box.IsSelected = planets;
				root.Descendants.OfType<ToggleButton>().Single(t => t.TextProvider is Localization.KeyString k && k.Key == "CreativeModeConfig/GenerateFtlGates").IsSelected = planets;
				TestWidgets.FindButton(root, "NewGame/Start").PerformClick();
			});
			game.WaitFor(() => App.Director.PeekState() is GameRoot);
			game.Frames(5);
		}

		static GameRoot Root => (GameRoot)App.Director.States.Last(s => s is GameRoot);

		/// <summary>The widget of the game's GUI whose tooltip has this key.</summary>
		static T ByTip<T>(string key) where T : Widget
			=> Root.Gui.RootWidget.Descendants.OfType<T>().First(w => w.ToolTips.TextProvider is Localization.KeyString k && k.Key == key);

		/// <summary>Presses the left mouse button at a screen point and releases it at another (the same for a click), as a player does.</summary>
		void Drag(Vector2 from, Vector2 to)
		{
			_game.Run(() => App.Input.Mouse.MoveTo((IntVector2)from));
			_game.Frames(2);
			_game.Run(() => App.Input.Mouse.SetButtonDown(MouseButton.Left, true));
			_game.Frames(2);
			_game.Run(() => App.Input.Mouse.MoveTo((IntVector2)to));
			_game.Frames(2);
			_game.Run(() => App.Input.Mouse.SetButtonDown(MouseButton.Left, false));
			_game.Frames(2);
		}

		void ClickAt(Vector2 point) => Drag(point, point);

		static Vector2 ToScreen(Vector2 world) => Root.Sim.Viewport.TransformScreenPointFromWorld(world);

		/// <summary>Places a planet with the doodads toolbox where the player clicks.</summary>
		PlanetDoodad PlacePlanet(Vector2 screenPoint)
		{
			_game.Run(() => ByTip<Button>("CreativeMode/DoodadsTip").PerformClick());
			_game.Run(() => ByTip<ImageListItem>("Doodads/Planet").IsSelected = true);
			int before = _game.Run(() => Root.Sim.Doodads.OfType<PlanetDoodad>().Count());
			ClickAt(screenPoint);
			Assert.Equal(before + 1, _game.Run(() => Root.Sim.Doodads.OfType<PlanetDoodad>().Count()));
			return _game.Run(() => Root.Sim.Doodads.OfType<PlanetDoodad>().Last());
		}

		[Fact]
		public void TheDoodadsToolboxPlacesAPlanet()
		{
			var planet = PlacePlanet(new Vector2(800, 450));
			Assert.True(_game.Run(() => ToScreen(planet.WorldLocation).DistanceTo(new Vector2(800, 450))) < 2);
		}

		[Fact]
		public void TheDoodadsToolboxPlacesAResourceNugget()
		{
			_game.Run(() => ByTip<Button>("CreativeMode/DoodadsTip").PerformClick());
			_game.Run(() => ByTip<ImageListItem>("Doodads/Metal").IsSelected = true);
			int before = _game.Run(() => Root.Sim.Nuggets.Count);
			ClickAt(new Vector2(600, 700));
			var nugget = _game.Run(() => Root.Sim.Nuggets.Last());
			Assert.Equal(before + 1, _game.Run(() => Root.Sim.Nuggets.Count));
			Assert.Equal("garvetix.metal", nugget.ResourceType.ToString());
			Assert.Equal(10, nugget.Quantity);
			Assert.True(_game.Run(() => ToScreen(nugget.WorldLocation).DistanceTo(new Vector2(600, 700))) < 2);
		}

		[Fact]
		public void TheShipsToolboxPlacesASavedShip()
		{
			// The library opens on the saved ships, where a new player finds the initial ships.
			_game.Run(() => ByTip<Button>("CreativeMode/ShipLibraryTip").PerformClick());
			_game.WaitFor(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.UserData is Ships.ShipFile f && f.ShipName == "Scout"));
			_game.Run(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().First(i => i.UserData is Ships.ShipFile f && f.ShipName == "Scout").IsSelected = true);
			int before = _game.Run(() => Root.Sim.Ships.Count());
			ClickAt(new Vector2(1000, 300));
			_game.WaitFor(() => Root.Sim.Ships.Count() == before + 1);
			var ship = _game.Run(() => Root.Sim.Ships.Last());
			Assert.Equal("Scout", ship.Metadata.PlainShipName);
			Assert.True(_game.Run(() => ToScreen(ship.WorldCenter).DistanceTo(new Vector2(1000, 300))) < 20);
			// Its bounding circle, under which the game finds it, holds every corner of its parts.
			var circle = _game.Run(() => ship.DetWorldBoundingCircle.Inflate(0.001f));
			foreach (var rect in _game.Run(() => ship.Parts.Select(p => (Rect)p.PhysicalRect).ToArray()))
				foreach (var corner in new[] { rect.TopLeft, rect.TopRight, rect.BottomLeft, rect.BottomRight })
					Assert.True(_game.Run(() => circle.Contains(ship.DetTransformPointToWorld(corner))), $"{corner} lies out of {circle}");
			var leftmost = _game.Run(() => ship.DetTransformPointToWorld(ship.Parts.Select(p => ((Rect)p.PhysicalRect).Center).OrderBy(c => c.X).First()));
			Assert.Same(ship, _game.Run(() => Root.Sim.Ships.DetFindUnderPoint(leftmost)));
		}

		[Fact]
		public void TheGalaxyMapOpensAndAClickOnANodeJumpsThere()
		{
			var from = _game.Run(() => Root.CurrentMapNode);
			_game.Run(() => Root.Gui.ToggleMapButton.PerformClick());
			_game.WaitFor(() => Root.ShowMap && Root.MapDisplayFactor == 1);
			// The map of the small size has five nodes, joined; a click on another one jumps there.
			Assert.Equal(5, _game.Run(() => Root.Map.Nodes.NodeCount));
			var to = _game.Run(() => Root.Map.Nodes.First(n => n != from && n.Connections.Contains(from)));
			ClickAt(_game.Run(() => Root.Map.Viewport.TransformScreenPointFromWorld(to.Location)));
			_game.WaitFor(() => Root.CurrentMapNode == to && !Root.ShowMap && !Root.IsDoingNodeJump);
			Assert.Same(to, _game.Run(() => Root.Sim.MapNode));
			// The node left keeps its sim in the archive, for a jump back.
			Assert.True(_game.Run(() => Root.SimArchive.ContainsSim(from)));
		}

		[Fact]
		public void TheSpeedBarPausesAndStepsThroughTheSpeeds()
		{
			// Pause slows the sim's clock down to a stop; a second click lets it run again.
			_game.Run(() => ByTip<Button>("Hud/PauseTip").PerformClick());
			_game.WaitFor(() => Root.Sim.IsPaused.Confirmed && Root.Sim.Clock.Paused);
			long tick = _game.Run(() => Root.Sim.Tick);
			_game.Frames(10);
			Assert.Equal(tick, _game.Run(() => Root.Sim.Tick));
			_game.Run(() => ByTip<Button>("Hud/PauseTip").PerformClick());
			_game.WaitFor(() => !Root.Sim.IsPaused.Confirmed);
			_game.Frames(10);
			Assert.True(_game.Run(() => Root.Sim.Tick) > tick);

			// From 1x, faster goes to the last speed and stops there; slower goes down to the first.
			_game.Run(() => ByTip<Button>("Hud/IncreaseSpeedTip").PerformClick());
			_game.WaitFor(() => Root.Sim.ClockScale.Confirmed == 2f);
			_game.Frames(2);
			Assert.False(_game.Run(() => ByTip<Button>("Hud/IncreaseSpeedTip").SelfInputActive));
			_game.Run(() => ByTip<Button>("Hud/DecreaseSpeedTip").PerformClick());
			_game.WaitFor(() => Root.Sim.ClockScale.Confirmed == 1f);
			_game.Run(() => ByTip<Button>("Hud/DecreaseSpeedTip").PerformClick());
			_game.WaitFor(() => Root.Sim.ClockScale.Confirmed == 0.5f);
			_game.Frames(2);
			Assert.False(_game.Run(() => ByTip<Button>("Hud/DecreaseSpeedTip").SelfInputActive));
			_game.Run(() => ByTip<Button>("Hud/IncreaseSpeedTip").PerformClick());
			_game.WaitFor(() => Root.Sim.ClockScale.Confirmed == 1f);
		}

		[Fact]
		public void TheMenuTogglesTheCreativeOptionsAndClearsEverything()
		{
			var mode = _game.Run(() => (CreativeGameModeManager)Root.Mode);
			// The menu opens from its button in the menu bar.
			var menu = _game.Run(() => Root.Gui.MenuBar.Children.OfType<MenuCategory>().Single());
			Button Item(string key)
			{
				if (!menu.MenuBox.SelfActive)
					menu.PerformClick();
				return TestWidgets.FindButton(menu.MenuBox, "CreativeMode/" + key);
			}

			// Each toggle sends its input; the checkbox follows the option once it is applied.
			_game.Run(() => Item("FogOfWar").PerformClick());
			_game.WaitFor(() => mode.FogOfWar && ((MenuToggleItem)Item("FogOfWar")).IsSelected);
			Assert.False(_game.Run(() => mode.SimMode.TeamHasUnlimitedSight(0)));
			_game.Run(() => Item("FogOfWar").PerformClick());
			_game.WaitFor(() => !mode.FogOfWar && !((MenuToggleItem)Item("FogOfWar")).IsSelected);

			_game.Run(() => Item("FriendlyFire").PerformClick());
			_game.WaitFor(() => mode.FriendlyFire);
			_game.Run(() => Item("DestructionDropsResources").PerformClick());
			_game.WaitFor(() => mode.DestructionDropsResources);
			// Free build (instant, for credits) is on at first; off, the crew build with resources.
			Assert.True(_game.Run(() => ((MenuToggleItem)Item("FreeBuild")).IsSelected));
			_game.Run(() => Item("FreeBuild").PerformClick());
			_game.WaitFor(() => mode.ConstructionMode == ConstructionMode.CrewResources && !((MenuToggleItem)Item("FreeBuild")).IsSelected);
			_game.Run(() => Item("FreeBuild").PerformClick());
			_game.WaitFor(() => mode.ConstructionMode == ConstructionMode.InstantCredits);
			_game.Run(() => { Item("FriendlyFire").PerformClick(); Item("DestructionDropsResources").PerformClick(); });
			_game.WaitFor(() => !mode.FriendlyFire && !mode.DestructionDropsResources);

			// Clear everything asks first, then empties the sim of its objects.
			PlacePlanet(new Vector2(700, 400));
			_game.Run(() => Item("ClearEverything").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => !Root.Sim.Doodads.Any() && Root.Sim.Nuggets.Count == 0 && !Root.Sim.Ships.Any());
		}

		[Fact]
		public void TheSelectToolSelectsAndMovesAnObject()
		{
			var planet = PlacePlanet(new Vector2(800, 450));
			var state = _game.Run(() => ((CreativeGameModeManager)Root.Mode).SelectObjectsState);
			// A click on empty space clears the selection, a click on the planet selects it.
			ClickAt(new Vector2(1500, 100));
			Assert.Empty(_game.Run(() => state.SelectedObjects.ToList()));
			var center = _game.Run(() => ToScreen(planet.WorldLocation));
			ClickAt(center + new Vector2(40, 40));
			Assert.Equal(new object[] { planet }, _game.Run(() => state.SelectedObjects.ToArray()));
			// Its mover, dragged 100 pixels to the right, moves it there.
			Drag(center, center + new Vector2(100, 0));
			var moved = _game.Run(() => ToScreen(planet.WorldLocation));
			Assert.True(moved.DistanceTo(center + new Vector2(100, 0)) < 2, $"The planet is at {moved}, from {center}.");
		}
	}
}
