using System;
using System.IO;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>A creative game started from the title screen.</summary>
	public sealed class FtlGameFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture();

		public FtlGameFixture() => CreativeTests.StartNewGame(Game);

		public void Dispose() => Game.Dispose();
	}

	public class FtlAndConstructionTests : IClassFixture<FtlGameFixture>
	{
		readonly GameFixture _game;

		/// <summary>
		/// Each test starts in an empty system (the menu's clear everything), its view zoomed in so that a
		/// ship is some pixels wide.
		/// </summary>
		public FtlAndConstructionTests(FtlGameFixture fixture)
		{
			_game = fixture.Game;
			ShowSim();
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
			var menu = _game.Run(() => Root.Gui.MenuBar.Children.OfType<MenuCategory>().Single(m => m.MenuBox.Children.OfType<Modes.Creative.Gui.PlayAsMenu>().Any()));
			_game.Run(() => { if (!menu.MenuBox.SelfActive) menu.PerformClick(); TestWidgets.FindButton(menu.MenuBox, "CreativeMode/ClearEverything").PerformClick(); });
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => !Root.Sim.Ships.Any() && Root.Sim.Nuggets.Count == 0);
			ShipJobs.SetFreeBuild(_game, true);
			_game.Run(() => App.Input.Mouse.MoveTo(new IntVector2(800, 450)));
			while (_game.Run(() => ShipJobs.ToScreen(new Vector2(1, 0)).X - ShipJobs.ToScreen(Vector2.Zero).X) < 3)
			{
				_game.Run(() => App.Input.Mouse.Scroll(1));
				_game.Frames(2);
			}
			_game.Frames(30);
		}

		static GameRoot Root => ShipJobs.Root;

		/// <summary>Picks an item of the doodads toolbox by its tooltip and clicks where it goes; the ship it places.</summary>
		Ship PlaceDoodad(string tip, Vector2 at)
		{
			_game.Run(() => ShipJobs.ByTip<Button>("CreativeMode/DoodadsTip").PerformClick());
			var item = _game.Run(() => ShipJobs.ByTip<ImageListItem>(tip));
			_game.Run(() => item.IsSelected = true);
			_game.WaitFor(() => !(Root.Gui.SelectionStates[item] is Modes.Creative.SelectionStates.PlaceShipState p) || p.ShipPrototype != null);
			int before = _game.Run(() => Root.Sim.Ships.Count());
			ShipJobs.Click(_game, at);
			_game.WaitFor(() => Root.Sim.Ships.Count() == before + 1);
			_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			return _game.Run(() => Root.Sim.Ships.Last());
		}

		Ship PlaceScout(Vector2 at)
		{
			_game.Run(() => ShipJobs.ByTip<Button>("CreativeMode/ShipLibraryTip").PerformClick());
			_game.WaitFor(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.UserData is ShipFile f && f.ShipName == "Scout"));
			_game.Run(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().First(i => i.UserData is ShipFile f && f.ShipName == "Scout").IsSelected = true);
			int before = _game.Run(() => Root.Sim.Ships.Count());
			ShipJobs.Click(_game, at);
			_game.WaitFor(() => Root.Sim.Ships.Count() == before + 1);
			_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			return _game.Run(() => Root.Sim.Ships.Last());
		}

		/// <summary>A click on the ship's middle, with no tool in hand, selects it alone.</summary>
		void Select(Ship ship)
		{
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
			var at = _game.Run(() => ShipJobs.ToScreen(ship.WorldCenter));
			ShipJobs.RightClick(_game, at);
			ShipJobs.Click(_game, at);
			_game.WaitFor(() => Root.Sim.PlayerInput.GetSingleSelectedShip() == ship);
		}

		/// <summary>Opens the galaxy map, if it is not up.</summary>
		void ShowMap()
		{
			if (!_game.Run(() => Root.ShowMap))
				_game.Run(() => Root.Gui.ToggleMapButton.PerformClick());
			_game.WaitFor(() => Root.ShowMap && Root.MapDisplayFactor == 1);
		}

		/// <summary>Closes the galaxy map, if it is up.</summary>
		void ShowSim()
		{
			if (_game.Run(() => Root.ShowMap))
				_game.Run(() => Root.Gui.ToggleMapButton.PerformClick());
			_game.WaitFor(() => !Root.ShowMap && Root.MapDisplayFactor == 0);
		}

		/// <summary>The Scout from the library and, 12 units ahead of it, an FTL gate (a Scout too: their circles, of about 5.7, do not overlap).</summary>
		(Ship scout, Ship gate) PlaceScoutBeforeGate(Vector2 at)
		{
			ShowSim();
			var scout = PlaceScout(at);
			var gate = PlaceDoodad("Doodads/FtlGate", _game.Run(() => ShipJobs.ToScreen(scout.WorldCenter + new Vector2(0, -12))));
			return (scout, gate);
		}

		[Fact]
		public void ACoursePlottedOnTheMapIsJumpedThroughAGateOnceTheFleetIsReady()
		{
			var (scout, gate) = PlaceScoutBeforeGate(new Vector2(800, 650));
			var from = _game.Run(() => Root.CurrentMapNode);
			var to = _game.Run(() => gate.TryGetSpecialComponent<Ships.Special.FtlGate>(out var g) ? g.DestinationNode! : null!);

			// Plot course, then a click on the node: it is the destination of every player.
			ShowMap();
			// The map's camera may still be settling when it opens: a click that missed the node is made again where the node is then.
			for (int i = 0; i < 5 && _game.Run(() => Root.DestinationMapNode.Displayed != to); i++)
			{
				_game.Run(() => ShipJobs.ByTip<ImageListItem>("GalaxyMap/PlotCourseTip").IsSelected = true);
				ShipJobs.Click(_game, _game.Run(() => Root.Map.Viewport.TransformScreenPointFromWorld(to.Location)));
				_game.Frames(5);
			}
			_game.WaitFor(() => Root.DestinationMapNode.Confirmed == to && Root.ShowMap);
			ShowSim();

			// The scout sent onto the gate readies its drive there; the jump panel shows the cost.
			Select(scout);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Hud/MoveTip").IsSelected = true);
			ShipJobs.Click(_game, _game.Run(() => ShipJobs.ToScreen(gate.WorldCenter)));
			Assert.IsType<Ships.Commands.FtlGateJumpCommand>(_game.Run(() => scout.Commands.CurDisplayedCommand));
			var jump = _game.Run(() => ShipJobs.ByTip<Button>("Hud/FtlDoJumpTip"));
			_game.WaitFor(() => Root.Gui.FtlJumpGui.SelfActive && jump.SelfInputActive, TimeSpan.FromSeconds(60));
			int fuel = _game.Run(() => scout.Ftl.GetTotalFuel());
			int cost = _game.Run(() => scout.Ftl.GetFtlMapJumpFuelCost(from.Location.DistanceTo(to.Location)));
			Assert.True(cost > 0 && cost <= fuel, $"{cost} of {fuel}");

			int autoSaves = Directory.Exists(Paths.AutoSavesFolder) ? Directory.GetFiles(Paths.AutoSavesFolder, "*.savedgame").Length : 0;
			// Ready: the game is saved first, then the scout jumps, paying its fuel, and the destination is cleared.
			_game.Run(() => jump.PerformClick());
			// The gate (whose body is a ship with a drive) is the players' too in creative, and not ready: the game asks first.
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => Root.CurrentMapNode == to && !Root.IsDoingNodeJump && Root.Sim.Ships.Contains(scout), TimeSpan.FromSeconds(60));
			Assert.Equal(fuel - cost, _game.Run(() => scout.Ftl.GetTotalFuel()));
			Assert.Null(_game.Run(() => Root.DestinationMapNode.Confirmed));
			Assert.Equal(1, _game.Run(() => Root.Stats.NumFtlJumps));
			Assert.Equal(autoSaves + 1, Directory.GetFiles(Paths.AutoSavesFolder, "*.savedgame").Length);
		}

		[Fact]
		public void AShipJumpsToAnFtlPointInTheSystemForFuel()
		{
			var scout = PlaceScout(new Vector2(800, 750));
			var gate = PlaceDoodad("Doodads/FtlGate", _game.Run(() => ShipJobs.ToScreen(scout.WorldCenter + new Vector2(0, -80))));
			int fuel = _game.Run(() => scout.Ftl.GetTotalFuel());
			int cost = _game.Run(() => scout.Ftl.GetFtlLocalJumpFuelCost(gate, out _));

			// The FTL jump button of the ship card, then a click on the gate.
			Select(scout);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Hud/FtlJumpTip").IsSelected = true);
			ShipJobs.Click(_game, _game.Run(() => ShipJobs.ToScreen(gate.WorldCenter)));
			Assert.IsType<Ships.Commands.FtlLocalJumpCommand>(_game.Run(() => scout.Commands.CurDisplayedCommand));

			// The drive spins up, the ship leaves and comes out beside the gate, less the fuel of the jump.
			_game.WaitFor(() => Root.Sim.Ships.Contains(scout) && scout.WorldCenter.DistanceTo(gate.WorldCenter) < 30, TimeSpan.FromSeconds(60));
			Assert.Equal(fuel - cost, _game.Run(() => scout.Ftl.GetTotalFuel()));
		}

		/// <summary>Presses the keys together and lets them go, as a player does for a shortcut.</summary>
		void PressKeys(params ViKey[] keys)
		{
			_game.Run(() => { foreach (var key in keys) App.Input.Keyboard.SetKeyDown(key, true); });
			_game.Frames(2);
			_game.Run(() => { foreach (var key in keys) App.Input.Keyboard.SetKeyDown(key, false); });
			_game.Frames(2);
		}

		[Fact]
		public void WithoutFreeBuildAPartIsQueuedForTheCrewAndUndoRedoTakeItBackAndAgain()
		{
			ShipJobs.SetFreeBuild(_game, false);
			var scout = PlaceScout(new Vector2(800, 300));
			// Metal floating beside the ship is what its crew may build with.
			PlaceMetalBeside(scout, new Vector2(-3, 1), new Vector2(-3, 3));
			Select(scout);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);

			// The part placed is not built at once: it stands under construction, queued for the crew.
			ShipJobs.Place(_game, scout, "Hull", "Parts/Armor", new IntVector2(5, 0));
			Ships.Parts.Part? Armor() => scout.Parts.FirstOrDefault(p => p.Rules.ID.ToString() == "garvetix.armor" && p.Location == new IntVector2(5, 0));
			_game.WaitFor(() => Armor() != null);
			Assert.True(_game.Run(() => Armor()!.IsUnderConstruction));
			Assert.Equal(new IntVector2(5, 0), _game.Run(() => scout.ConstructionManager.QueuedPartConstructions.Single().Part.Location));

			// Undo takes it away, redo queues it again.
			PressKeys(ViKey.LeftControl, ViKey.Z);
			_game.WaitFor(() => Armor() == null && scout.ConstructionManager.QueuedPartConstructions.Count == 0 && !ShipJobs.Blueprints(scout).Contains("garvetix.armor@(5, 0)"));
			PressKeys(ViKey.LeftControl, ViKey.Y);
			_game.WaitFor(() => Armor() != null && scout.ConstructionManager.QueuedPartConstructions.Count == 1);

		}

		/// <summary>The metal floating in the system and carried by crew.</summary>
		static int LooseMetal() => Root.Sim.Nuggets.Where(n => n.ResourceType.ToString() == "garvetix.metal").Sum(n => n.Quantity)
			+ Root.Sim.Ships.SelectMany(s => s.Crew.Assigned).Sum(c => c.CarriedResource.Quantity);

		[Fact]
		public void WithoutFreeBuildTheCrewBuildAQueuedPartWithFloatingMetal()
		{
			// An airlock by the cockpit, laid in free build, lets the scout's crew out to the metal.
			var scout = PlaceScout(new Vector2(800, 300));
			Select(scout);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
			ShipJobs.Place(_game, scout, "Systems", "Parts/Airlock", new IntVector2(2, -1));
			_game.WaitFor(() => ShipJobs.Parts(scout).Contains("garvetix.airlock@(2, -1)"));
			ShipJobs.SetFreeBuild(_game, false);
			PlaceMetalBeside(scout, new Vector2(3, -3), new Vector2(4, -3));
			int metal = _game.Run(() => LooseMetal());

			// The armor queued beside the airlock is built by the crew with the metal they fetch.
			Select(scout);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
			ShipJobs.Place(_game, scout, "Hull", "Parts/Armor", new IntVector2(3, -1));
			Ships.Parts.Part? Armor() => scout.Parts.FirstOrDefault(p => p.Rules.ID.ToString() == "garvetix.armor" && p.Location == new IntVector2(3, -1));
			_game.WaitFor(() => Armor() is { IsUnderConstruction: false } && scout.ConstructionManager.QueuedPartConstructions.Count == 0, TimeSpan.FromSeconds(180));
			Assert.True(_game.Run(() => LooseMetal()) <= metal - 10);
			// Their work done, the crew come back aboard.
			_game.WaitFor(() => scout.Crew.Assigned.All(c => c.IsOnShip), TimeSpan.FromSeconds(120));
		}

		[Fact]
		public void WithoutFreeBuildConstructIsOfferedOnlyForBlueprintsTheFloatingMetalPaysFor()
		{
			// The scout placed is selected; its build toolbox is opened without a click on it, which would order it to move.
			var scout = PlaceScout(new Vector2(800, 300));
			void OpenBuildToolbox(bool blueprints)
			{
				_game.WaitFor(() => Root.Sim.PlayerInput.GetSingleSelectedShip() == scout);
				_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
				_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
				_game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/BlueprintsTip").IsSelected = blueprints);
			}
			OpenBuildToolbox(false);
			ShipJobs.Place(_game, scout, "Systems", "Parts/Airlock", new IntVector2(2, -1));
			_game.WaitFor(() => ShipJobs.Parts(scout).Contains("garvetix.airlock@(2, -1)"));
			ShipJobs.SetFreeBuild(_game, false);
			PlaceMetalBeside(scout, new Vector2(4, -3), new Vector2(5, -3), new Vector2(6, -3));

			// Armor beside the airlock and structure over it as blueprints: with their doors they cost 35 metal, 30 float by.
			OpenBuildToolbox(true);
			var construct = _game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/ConstructTip"));
			ShipJobs.Place(_game, scout, "Hull", "Parts/Armor", new IntVector2(3, -1));
			// The structure is clicked near its cell's lower edge: the view moves as the blueprint is laid, and the held click lays on.
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Parts/Structure").IsSelected = true);
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, scout, new Vector2(2.5f, -1.1f)));
			_game.WaitFor(() => ShipJobs.Blueprints(scout).Except(ShipJobs.Parts(scout)).SequenceEqual(new[] { "garvetix.armor@(3, -1)", "garvetix.structure@(2, -2)" }));
			_game.Frames(2);
			Assert.True(_game.Run(() => scout.AreBlueprintsValid));
			Assert.False(_game.Run(() => construct.SelfInputActive));
			Assert.Equal(_game.Run(() => Localization.Strings.FormatText("BuildBox/InsufficientResourcesFmt", "METAL")), _game.Run(() => construct.ToolTips.CurrentTextProvider?.Text));

			// Ten more metal: Construct is offered, and queues both parts for the crew.
			PlaceMetalBeside(scout, new Vector2(5, -4));
			OpenBuildToolbox(true);
			_game.WaitFor(() => construct.SelfInputActive);
			_game.Run(() => construct.PerformClick());
			_game.WaitFor(() => scout.ConstructionManager.QueuedPartConstructions.Select(q => q.Part.Location).OrderBy(l => l.X).SequenceEqual(new[] { new IntVector2(2, -2), new IntVector2(3, -1) }));
		}

		/// <summary>Places metal nuggets with the doodads toolbox at these points of the ship, in cells.</summary>
		void PlaceMetalBeside(Ship ship, params Vector2[] cells)
		{
			foreach (var cell in cells)
			{
				_game.Run(() => ShipJobs.ByTip<Button>("CreativeMode/DoodadsTip").PerformClick());
				_game.Run(() => ShipJobs.ByTip<ImageListItem>("Doodads/Metal").IsSelected = true);
				ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, cell));
			}
			_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
		}

		[Fact]
		public void TheNewShipButtonStartsAShipWhoseFirstPartTheCrewModeQueues()
		{
			ShipJobs.SetFreeBuild(_game, false);
			var at = new Vector2(600, 500);
			var ship = ShipJobs.NewShip(_game, at);
			Assert.True(_game.Run(() => ShipJobs.ToScreen(ship.Location).DistanceTo(at)) < 2);
			Assert.True(_game.Run(() => ship.IsLocalPlayerShip));

			// Free build off, the cockpit is laid under construction, paid with the metal beside the ship.
			PlaceMetalBeside(ship, new Vector2(-3, 0), new Vector2(-3, 2), new Vector2(-3, 4), new Vector2(-3, 6));
			Select(ship);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
			ShipJobs.Place(_game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			_game.WaitFor(() => ShipJobs.Parts(ship).SequenceEqual(new[] { "garvetix.cockpit@(0, 0)" }));
			Assert.True(_game.Run(() => ship.Parts.Single().IsUnderConstruction));
			Assert.Single(_game.Run(() => ship.ConstructionManager.QueuedPartConstructions.ToList()));

		}

		[Fact]
		public void BlueprintsThatLeaveAPartApartAreInvalidAndCannotBeBuilt()
		{
			var scout = PlaceScout(new Vector2(800, 300));
			Select(scout);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
			_game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/BlueprintsTip").IsSelected = true);
			var construct = _game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/ConstructTip"));

			// An armor blueprint two cells off the hull joins nothing: the blueprints are invalid and the build button is off.
			ShipJobs.Place(_game, scout, "Hull", "Parts/Armor", new IntVector2(7, 0));
			_game.WaitFor(() => ShipJobs.Blueprints(scout).Contains("garvetix.armor@(7, 0)"));
			_game.Frames(2);
			Assert.False(_game.Run(() => scout.AreBlueprintsValid));
			Assert.False(_game.Run(() => construct.SelfInputActive));

			// One between joins it: valid again, and built at once in free build.
			ShipJobs.Place(_game, scout, "Hull", "Parts/Armor", new IntVector2(5, 0));
			ShipJobs.Place(_game, scout, "Hull", "Parts/Armor", new IntVector2(6, 0));
			_game.WaitFor(() => scout.AreBlueprintsValid && construct.SelfInputActive);
			_game.Run(() => construct.PerformClick());
			_game.WaitFor(() => ShipJobs.Parts(scout).Contains("garvetix.armor@(7, 0)"));
		}

		[Fact]
		public void WithoutFreeBuildTheEraserQueuesAPartToBeTakenApartByTheCrew()
		{
			ShipJobs.SetFreeBuild(_game, false);
			var scout = PlaceScout(new Vector2(800, 300));
			Select(scout);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("BuildBox/EraseTip").IsSelected = true);
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, scout, new Vector2(4.5f, 6.5f)));

			// The armor leaves the blueprints, but stays on the ship until the crew have taken it apart.
			_game.WaitFor(() => scout.ConstructionManager.QueuedPartDeconstructions.Count == 1);
			Assert.Equal(new IntVector2(4, 6), _game.Run(() => scout.ConstructionManager.QueuedPartDeconstructions.Single().Part.Location));
			Assert.DoesNotContain("garvetix.armor@(4, 6)", _game.Run(() => ShipJobs.Blueprints(scout)));
			Assert.Contains("garvetix.armor@(4, 6)", _game.Run(() => ShipJobs.Parts(scout)));
		}
	}
}
