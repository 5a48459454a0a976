using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>A creative game started from the title screen, zoomed in so that a ship's cells are some pixels wide.</summary>
	public sealed class RepairsGameFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture();

		public RepairsGameFixture()
		{
			CreativeTests.StartNewGame(Game);
			for (int i = 0; i < 10; i++)
			{
				Game.Run(() => App.Input.Mouse.Scroll(1));
				Game.Frames(1);
			}
			Game.Frames(30);
		}

		/// <summary>No ship and no toolbox open, as each test of the fixture starts.</summary>
		public void Clear()
		{
			Game.Run(() =>
			{
				ShipJobs.Root.Gui.StateSelectionManager.ClearSelected();
				ShipJobs.Root.Gui.ShipGui.CloseOpenToolboxes();
				ShipJobs.Root.NetManager.EnqueueInput(new Modes.Creative.MPInputs.MPDeleteObjectsInput(ShipJobs.Root.Sim.Ships.ToList()));
			});
			Game.WaitFor(() => !ShipJobs.Root.Sim.Ships.Any());
		}

		public void Dispose() => Game.Dispose();
	}

	/// <summary>The build toolbox's repair tool, and undo and redo in the paint and resources toolboxes.</summary>
	public class RepairsAndUndoTests : IClassFixture<RepairsGameFixture>
	{
		readonly GameFixture _game;

		/// <summary>Each test starts with no ship and no toolbox open.</summary>
		public RepairsAndUndoTests(RepairsGameFixture fixture)
		{
			_game = fixture.Game;
			fixture.Clear();
		}

		static GameRoot Root => ShipJobs.Root;

		/// <summary>The saved Scout placed in the middle of the screen with the ships toolbox, then selected.</summary>
		Ship PlaceScout()
		{
			_game.Run(() => ShipJobs.ByTip<Button>("CreativeMode/ShipLibraryTip").PerformClick());
			_game.WaitFor(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.UserData is ShipFile f && f.ShipName == "Scout"));
			_game.Run(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().First(i => i.UserData is ShipFile f && f.ShipName == "Scout").IsSelected = true);
			ShipJobs.Click(_game, new Vector2(800, 450));
			_game.WaitFor(() => Root.Sim.Ships.Count() == 1);
			_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			var ship = _game.Run(() => Root.Sim.Ships.Single());
			ShipJobs.Select(_game, ship);
			return ship;
		}

		/// <summary>A cargo hold (2 by 2 tiles) built on the ship with the build toolbox, in free build; the toolbox closed again.</summary>
		Part PlaceCargoHold(Ship ship)
		{
			ShipJobs.SetFreeBuild(_game, true);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
			ShipJobs.Place(_game, ship, "Systems", "Parts/CargoHold", new IntVector2(-2, 0));
			var hold = _game.Run(() => ship.Parts.SingleOrDefault(p => p.Rules.ID.ToString() == "garvetix.cargo_hold"));
			Assert.NotNull(hold);
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
			return hold!;
		}

		/// <summary>A click on the screen with the key held.</summary>
		void ClickHolding(ViKey key, Vector2 at)
		{
			_game.Run(() => App.Keyboard.SetKeyDown(key, true));
			ShipJobs.Click(_game, at);
			_game.Run(() => App.Keyboard.SetKeyDown(key, false));
		}

		/// <summary>The resources toolbox of the selected ship opened, and the tool of the resource row of this name key picked.</summary>
		void PickResourceTool(string nameKey)
		{
			_game.Run(() => Root.Gui.ShipGui.ResourcesButton.PerformClick());
			_game.WaitFor(() => Root.Gui.ShipGui.ResourcesToolbox.Descendants.OfType<Label>().Any(l => (l.TextProvider as Localization.KeyString)?.Key == nameKey));
			_game.Run(() => Root.Gui.ShipGui.ResourcesToolbox.Descendants.OfType<Label>().Single(l => (l.TextProvider as Localization.KeyString)?.Key == nameKey)
				.ParentWidget!.Descendants.OfType<ListItem>().Single().PerformClick());
		}

		/// <summary>A hit on the part, as weapons deal it, of this share of its full health.</summary>
		void Hit(Ship ship, Part part, float share) => _game.Run(() => ship.Parts.DamagePartByFractionOfMaxHealth(part, share));

		/// <summary>Whether the build button shows the repair icon in place of its own.</summary>
		static bool ShowsRepairIcon()
		{
			var button = Root.Gui.ShipGui.BuildButton;
			return !button.ImageSprite.SelfActive && button.Components.OfType<WidgetSingleSprite>().Single(s => s.Sprite == Root.Rules.GameGui.Build.RepairToolSprite).SelfActive;
		}

		/// <summary>The build toolbox opened with the build button, and its repair tool taken with its hotkey.</summary>
		void TakeRepairTool()
		{
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
			Hud.Press(_game, ViKey.Y);
			Assert.IsType<Game.Gui.Build.RepairState>(_game.Run(() => Root.Gui.GetSelectionState(false)));
		}

		static Vector2 Middle(Part part) => (Vector2)part.Location + (Vector2)part.Size / 2;

		[Fact]
		public void WithoutFreeBuildTheRepairToolQueuesADamagedPartAndTheCrewRepairIt()
		{
			// The Scout has no airlock: the crew aboard walk to the parts they repair.
			ShipJobs.SetFreeBuild(_game, false);
			var ship = PlaceScout();
			Assert.DoesNotContain(_game.Run(() => ShipJobs.Parts(ship)), p => p.StartsWith("garvetix.airlock"));
			// The cockpit and the FTL drive, through doors from the crew quarters.
			var parts = _game.Run(() => new[] { "garvetix.cockpit", "garvetix.ftl_drive" }.Select(id => ship.Parts.Single(p => p.Rules.ID.ToString() == id)).ToArray());
			Assert.False(_game.Run(() => ShowsRepairIcon()));
			Hit(ship, parts[0], 0.5f);
			Hit(ship, parts[1], 0.25f);
			_game.WaitFor(() => ShowsRepairIcon());

			// A click on a damaged part queues its repair alone; a click on a sound part, the rest of the ship's.
			TakeRepairTool();
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, Middle(parts[0])));
			_game.WaitFor(() => ship.ConstructionManager.IsRepairQueued(parts[0]));
			Assert.False(_game.Run(() => ship.ConstructionManager.IsRepairQueued(parts[1])));
			var sound = _game.Run(() => ship.Parts.First(p => p.Health == p.Rules.MaxHealth && p.Size == new IntVector2(1, 1)));
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, Middle(sound)));
			_game.WaitFor(() => ship.ConstructionManager.IsRepairQueued(parts[1]));

			// The crew repair them to full health, and the repair icon goes.
			_game.WaitFor(() => parts.All(p => p.Health == p.Rules.MaxHealth) && !ship.ConstructionManager.HasAnyQueued, TimeSpan.FromSeconds(120));
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
			_game.WaitFor(() => !ShowsRepairIcon());
		}

		/// <summary>
		/// The Scout with an airlock, and armor along its first row out to the cell (rowEnd, 0), laid in free build; without
		/// free build, that armor, which the crew can reach only from outside through the airlock, hit and clicked with the
		/// repair tool.
		/// </summary>
		(Ship ship, Part armor) RepairArmorOutside(int rowEnd)
		{
			ShipJobs.SetFreeBuild(_game, true);
			var ship = PlaceScout();
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
			ShipJobs.Place(_game, ship, "Systems", "Parts/Airlock", new IntVector2(2, -1));
			for (int x = 5; x <= rowEnd; x++)
				ShipJobs.Place(_game, ship, "Hull", "Parts/Armor", new IntVector2(x, 0));
			_game.WaitFor(() => ShipJobs.Parts(ship).Contains("garvetix.airlock@(2, -1)") && ShipJobs.Parts(ship).Contains($"garvetix.armor@({rowEnd}, 0)"));
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
			ShipJobs.SetFreeBuild(_game, false);
			var armor = _game.Run(() => ship.Parts.Single(p => p.Location == new IntVector2(rowEnd, 0)));
			Hit(ship, armor, 0.5f);
			_game.WaitFor(() => ShowsRepairIcon());

			TakeRepairTool();
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, Middle(armor)));
			return (ship, armor);
		}

		[Fact]
		public void WithoutFreeBuildArmorTheCrewCannotWalkOntoIsRepairedFromOutsideThroughAnAirlock()
		{
			var (ship, armor) = RepairArmorOutside(4);
			_game.WaitFor(() => ship.ConstructionManager.IsRepairQueued(armor));
			_game.WaitFor(() => armor.Health == armor.Rules.MaxHealth && !ship.ConstructionManager.HasAnyQueued, TimeSpan.FromSeconds(120));
		}

		[Fact]
		public void ACrewMemberRepairingFarOutsideHeadsBackForTheAirlockWhenItsOxygenRunsLowAndDiesOutThereOnceItsShipIsDeleted()
		{
			// A tank of a tenth of the rules' duration, so that the armor lies farther from the airlock than half a tank of
			// oxygen flies (a full tank reaches farther than any job sends the crew). At double speed, the crew fly out to
			// repair it and, at the warning level, leave it for the oxygen at the airlock.
			var tank = _game.Run(() => GameApp.Rules.Crew.OxygenDuration);
			_game.Run(() => GameApp.Rules.Crew.OxygenDuration = (float)tank / 10);
			try
			{
				var (ship, _) = RepairArmorOutside(20);
				_game.Run(() => ShipJobs.ByTip<Button>("Hud/IncreaseSpeedTip").PerformClick());
				_game.WaitFor(() => ship.Crew.Assigned.Any(c => c.Job is Ships.Crew.Jobs.RefillO2Job), TimeSpan.FromSeconds(60));

				// The ship deleted meanwhile, the crew outside run out of oxygen and die, and the game goes on.
				Assert.True(_game.Run(() =>
				{
					Root.NetManager.EnqueueInput(new Modes.Creative.MPInputs.MPDeleteObjectsInput(new[] { ship }));
					return ship.Crew.Assigned.Where(c => c.Job is Ships.Crew.Jobs.RefillO2Job).All(c =>
						c.SpaceCrew!.Oxygen <= c.Rules.OxygenWarningLevel && c.Destination.Part is { } part && part.Ship == ship && part.Rules.ID.ToString() == "garvetix.airlock");
				}));
				_game.WaitFor(() => !Root.Sim.Ships.Any());
				_game.WaitFor(() => Root.Sim.Crew.InSpace.Count == 0);
			}
			finally
			{
				_game.Run(() => GameApp.Rules.Crew.OxygenDuration = tank);
			}
		}

		[Fact]
		public void InFreeBuildTheRepairToolRepairsTheWholeShipAtOnceWithItsDestroyedPartAndDoors()
		{
			ShipJobs.SetFreeBuild(_game, true);
			var ship = PlaceScout();
			string[] parts = _game.Run(() => ShipJobs.Parts(ship));
			int doors = _game.Run(() => ship.Doors.Count());
			// A part with doors destroyed, another damaged.
			var destroyed = _game.Run(() => ship.Parts.First(p => p.Rules.ID.ToString() != "garvetix.cockpit" && ship.Doors.Any(d => p.Rect.Contains(d.Location.Cell) || p.Rect.Contains(d.Location.OppositeCell))));
			var damaged = _game.Run(() => ship.Parts.First(p => p != destroyed && p.Rules.ID.ToString() == "garvetix.armor"));
			Hit(ship, destroyed, 1f);
			Hit(ship, damaged, 0.5f);
			_game.WaitFor(() => ship.DestroyedParts.Count == 1 && ship.Doors.Count() < doors && ShowsRepairIcon());

			TakeRepairTool();
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, Middle(_game.Run(() => ship.Parts.First(p => p.Health == p.Rules.MaxHealth)))));
			_game.WaitFor(() => damaged.Health == damaged.Rules.MaxHealth && ship.DestroyedParts.Count == 0);
			Assert.Equal(parts, _game.Run(() => ShipJobs.Parts(ship)));
			Assert.Equal(doors, _game.Run(() => ship.Doors.Count()));
			Assert.False(_game.Run(() => ship.NeedsRepairs || ship.ConstructionManager.HasAnyQueued));
		}

		[Fact]
		public void CtrlZAndCtrlYUndoAndRedoAPaintEdit()
		{
			var ship = PlaceScout();
			Hud.PaintRoof(_game, ship, "FF0000");
			var red = _game.Run(() => ship.Metadata.RoofBaseColor);
			Hud.PaintRoof(_game, ship, "0000FF");
			Hud.Press(_game, ViKey.LeftControl, ViKey.Z);
			_game.WaitFor(() => ship.Metadata.RoofBaseColor == red);
			Hud.Press(_game, ViKey.LeftControl, ViKey.Y);
			_game.WaitFor(() => ship.Metadata.RoofBaseColor == Halfling.Graphics.Color.FromHex("0000FFFF"));
		}

		[Fact]
		public void CtrlZAndCtrlYInTheResourcesToolboxUndoAndRedoAResourcesEdit()
		{
			var ship = PlaceScout();
			var hold = PlaceCargoHold(ship);

			// In the resources toolbox, the metal row's tool sets the hold's first tile to metal: the edit goes into the
			// ship's resources history.
			var metal = new Data.ID<Resources.ResourceRules>("garvetix.metal");
			var cell = _game.Run(() => hold!.Location);
			PickResourceTool("Resources/Metal");
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, (Vector2)cell + new Vector2(0.5f, 0.5f)));
			_game.WaitFor(() => ship.Metadata.GetFlexResourceGridType(cell) == metal && ship.ResourcesHistory.HasUndo);
			Assert.Null(_game.Run(() => ship.Metadata.GetFlexResourceGridType(cell + new IntVector2(1, 0))));

			// Ctrl+Z takes the edit back and Ctrl+Y makes it again.
			Hud.Press(_game, ViKey.LeftControl, ViKey.Z);
			_game.WaitFor(() => ship.Metadata.GetFlexResourceGridType(cell) == null);
			Hud.Press(_game, ViKey.LeftControl, ViKey.Y);
			_game.WaitFor(() => ship.Metadata.GetFlexResourceGridType(cell) == metal);
		}

		[Fact]
		public void TheResourceToolSetsAWholeHoldWithShiftAndTheClearToolClearsEveryTileOfATypeWithCtrl()
		{
			var ship = PlaceScout();
			var hold = PlaceCargoHold(ship);
			var metal = new Data.ID<Resources.ResourceRules>("garvetix.metal");
			var cells = _game.Run(() => new[] { 0, 1 }.SelectMany(x => new[] { 0, 1 }.Select(y => hold.Location + new IntVector2(x, y))).ToArray());
			var at = ShipJobs.AtCell(_game, ship, (Vector2)cells[0] + new Vector2(0.5f, 0.5f));

			// Shift: every tile of the clicked hold.
			PickResourceTool("Resources/Metal");
			ClickHolding(ViKey.LeftShift, at);
			_game.WaitFor(() => cells.All(c => ship.Metadata.GetFlexResourceGridType(c) == metal));

			// R takes up the clear tool; Ctrl: every tile of the clicked tile's type.
			Hud.Press(_game, ViKey.R);
			ClickHolding(ViKey.LeftControl, at);
			_game.WaitFor(() => cells.All(c => ship.Metadata.GetFlexResourceGridType(c) == null));
		}
	}
}
