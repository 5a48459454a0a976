using System.Linq;
using Garvetix.Game;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>The build toolbox's select and door tools, its erase cursor mode and what Cancel All leaves, in a creative game.</summary>
	public class DesignToolsTests : IClassFixture<RepairsGameFixture>
	{
		readonly GameFixture _game;

		/// <summary>Each test starts with no ship and no toolbox open.</summary>
		public DesignToolsTests(RepairsGameFixture fixture)
		{
			_game = fixture.Game;
			fixture.Clear();
		}

		static GameRoot Root => ShipJobs.Root;

		/// <summary>The point of the screen in the middle of a cell of the ship.</summary>
		Vector2 At(Ship ship, int x, int y) => ShipJobs.AtCell(_game, ship, new Vector2(x + 0.5f, y + 0.5f));

		static bool IsSelectedTool(string tip) => ShipJobs.ByTip<ImageListItem>(tip).IsSelected;

		[Fact]
		public void TheSelectToolSelectsPartsToDeleteCopyCutOrTakeTheDoorsOf()
		{
			// With the default build tool (the Designer tab's choice) Select, the toolbox opens with the select tool.
			_game.Run(() => Settings.DefaultBuildTool = DefaultBuildTool.Select);
			var ship = ShipJobs.NewShip(_game, new Vector2(800, 450));
			_game.WaitFor(() => IsSelectedTool("BuildBox/SelectTip"));
			ShipJobs.Place(_game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			foreach (var cell in new[] { new IntVector2(-1, 0), new IntVector2(-1, 1), new IntVector2(2, 0), new IntVector2(2, 1) })
				ShipJobs.Place(_game, ship, "Hull", "Parts/Armor", cell);
			string[] rooms = { "garvetix.cockpit@(0, 0)" };
			string[] Armor(params int[] xy) => Enumerable.Range(0, xy.Length / 2).Select(i => $"garvetix.armor@({xy[2 * i]}, {xy[2 * i + 1]})").ToArray();

			// T takes the select tool; Ctrl and a click select the armor touching the clicked one, which Delete takes away.
			Hud.Press(_game, ViKey.T);
			CreativeToolsTests.Drag(_game, At(ship, -1, 0), At(ship, -1, 0), MouseButton.Left, ViKey.LeftControl);
			Hud.Press(_game, ViKey.Delete);
			_game.WaitFor(() => ShipJobs.Parts(ship).SequenceEqual(rooms.Concat(Armor(2, 0, 2, 1)).OrderBy(s => s)));
			Hud.Press(_game, ViKey.LeftControl, ViKey.Z);
			_game.WaitFor(() => ShipJobs.Parts(ship).Contains("garvetix.armor@(-1, 0)"));

			// A drag selects the right column: Ctrl+C copies it, Ctrl+V takes the paste tool that lays it where clicked.
			CreativeToolsTests.Drag(_game, At(ship, 2, 0), At(ship, 2, 1));
			Hud.Press(_game, ViKey.LeftControl, ViKey.C);
			Hud.Press(_game, ViKey.LeftControl, ViKey.V);
			ShipJobs.Click(_game, At(ship, 3, 0));
			_game.WaitFor(() => ShipJobs.Parts(ship).Contains("garvetix.armor@(3, 1)"));

			// Ctrl+X cuts the new column, laid again on the left.
			Hud.Press(_game, ViKey.T);
			CreativeToolsTests.Drag(_game, At(ship, 3, 0), At(ship, 3, 1));
			Hud.Press(_game, ViKey.LeftControl, ViKey.X);
			_game.WaitFor(() => !ShipJobs.Parts(ship).Contains("garvetix.armor@(3, 0)"));
			Hud.Press(_game, ViKey.LeftControl, ViKey.V);
			ShipJobs.Click(_game, At(ship, -2, 0));
			_game.WaitFor(() => ShipJobs.Parts(ship).SequenceEqual(rooms.Concat(Armor(-2, 0, -2, 1, -1, 0, -1, 1, 2, 0, 2, 1)).OrderBy(s => s)));

			// Ctrl+A selects the whole ship, and Shift+Delete takes its doors (between the cockpit and the armor) away, as blueprints.
			Assert.True(_game.Run(() => ship.Doors.Any()));
			Hud.Press(_game, ViKey.LeftControl, ViKey.A);
			Assert.True(_game.Run(() => IsSelectedTool("BuildBox/SelectTip")));
			Hud.Press(_game, ViKey.LeftShift, ViKey.Delete);
			_game.WaitFor(() => !ship.BlueprintDoors.Any());
			// Held Shift edits the blueprints: Build all takes the doors off the ship.
			_game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/BlueprintsTip").PerformClick());
			_game.Frames(2);
			_game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/ConstructTip").PerformClick());
			_game.WaitFor(() => !ship.Doors.Any());
			Assert.Equal(7, _game.Run(() => ship.Parts.Count));
			_game.Run(() => Settings.DefaultBuildTool = DefaultBuildTool.Grab);
		}

		[Fact]
		public void TheDoorToolFillsEveryPlaceForADoorWithCtrlTakesADoorAwayAndLaysOneWhereClicked()
		{
			var ship = ShipJobs.NewShip(_game, new Vector2(800, 450));
			ShipJobs.Place(_game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			// Placed with ` held (Design.NoAutoDoors), the second room gets no door to the first.
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Grave, true));
			ShipJobs.Place(_game, ship, "Systems", "Parts/CrewQuarters", new IntVector2(2, 0));
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Grave, false));
			_game.WaitFor(() => ShipJobs.Parts(ship).Length == 2);
			int doors = _game.Run(() => ship.Doors.Count()), valid = _game.Run(() => ship.BlueprintDoors.GetAllValidDoorLocations().Count());
			Assert.True(valid > 0);

			// The hull group's door; Ctrl and a click: a door on each edge where one may go.
			_game.Run(() => Root.Gui.ShipGui.BuildToolbox.Descendants.OfType<ListItem>().First(l => (l.TextProvider as Localization.KeyString)?.Key == "EditorGroups/Hull").IsSelected = true);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Parts/Door").IsSelected = true);
			CreativeToolsTests.Drag(_game, At(ship, 0, 0), At(ship, 0, 0), MouseButton.Left, ViKey.LeftControl);
			_game.WaitFor(() => ship.Doors.Count() == doors + valid);

			// A click on the door between the rooms takes it away; a click beside that edge lays one there again.
			var between = new Ships.Doors.DoorLocation(new IntVector2(2, 1), Ships.Doors.DoorOrientation.Vertical);
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, between.Center));
			_game.WaitFor(() => ship.Doors[between] == null);
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, new Vector2(1.9f, 1.5f)));
			_game.WaitFor(() => ship.Doors[between] != null && ship.Doors.Count() == doors + valid);
		}

		[Fact]
		public void HeldAltTheEraserTakesThePartClickedAndThePartToolComesBack()
		{
			var ship = ShipJobs.NewShip(_game, new Vector2(800, 450));
			ShipJobs.Place(_game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			ShipJobs.Place(_game, ship, "Hull", "Parts/Armor", new IntVector2(-1, 0));
			Assert.True(_game.Run(() => IsSelectedTool("Parts/Armor")));
			CreativeToolsTests.Drag(_game, At(ship, -1, 0), At(ship, -1, 0), MouseButton.Left, ViKey.LeftAlt);
			_game.WaitFor(() => ShipJobs.Parts(ship).SequenceEqual(new[] { "garvetix.cockpit@(0, 0)" }));
			Assert.True(_game.Run(() => IsSelectedTool("Parts/Armor") && !IsSelectedTool("BuildBox/EraseTip")));
		}

		[Fact]
		public void CancelAllLeavesThePartBegunForTheRepairToolToFinish()
		{
			// With free build off, the cockpit is begun for the crew (Ctrl held: no metal is at hand).
			ShipJobs.SetFreeBuild(_game, false);
			var ship = ShipJobs.NewShip(_game, new Vector2(800, 450));
			_game.Run(() => App.Input.Keyboard.SetKeyDown(ViKey.LeftControl, true));
			ShipJobs.Place(_game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			_game.Run(() => App.Input.Keyboard.SetKeyDown(ViKey.LeftControl, false));
			_game.WaitFor(() => ship.ConstructionManager.QueuedPartConstructions.Count == 1 && ship.Parts.Any(p => p.IsUnderConstruction));

			// Cancel All stops the crew; the part begun stays, as a part to repair.
			var blueprints = _game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/BlueprintsTip"));
			_game.Run(() => blueprints.IsSelected = true);
			_game.Frames(2);
			_game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/CancelAllTip").PerformClick());
			_game.WaitFor(() => ship.ConstructionManager.QueuedPartConstructions.Count == 0);
			_game.Run(() => blueprints.IsSelected = false);
			Assert.True(_game.Run(() => ship.Parts.Single().IsUnderConstruction && ship.NeedsRepairs));

			// The repair tool's click on it finishes it (at once, in free build).
			ShipJobs.SetFreeBuild(_game, true);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("BuildBox/RepairTip").IsSelected = true);
			ShipJobs.Click(_game, At(ship, 0, 0));
			_game.WaitFor(() => !ship.Parts.Single().IsUnderConstruction);
		}
	}
}
