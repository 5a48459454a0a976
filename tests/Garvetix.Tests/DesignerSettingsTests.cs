using System;
using System.IO;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>
	/// The settings of the Settings dialog's Designer tab and the design keys, in the creative game of
	/// <see cref="ShipGameFixture"/>: each changes what it names in the ship's toolboxes.
	/// </summary>
	public class DesignerSettingsTests : IClassFixture<ShipGameFixture>
	{
		readonly GameFixture _game;
		readonly Ship _ship;

		public DesignerSettingsTests(ShipGameFixture fixture)
		{
			_game = fixture.Game;
			_ship = fixture.Ship;
			// Each test starts in free build, with no toolbox open and the fixture's ship selected alone, whatever a test that
			// failed before it left (with another ship left selected, the view may be elsewhere and the fixture's ship off the screen).
			_game.Run(() => { Root.Gui.ShipGui.CloseOpenToolboxes(); Root.Sim.PlayerInput.SelectSingleShip(_ship); });
			ShipJobs.SetFreeBuild(_game, true);
		}

		static GameRoot Root => ShipJobs.Root;

		static Widget Top => ((Halfling.Gui.GuiRoot)App.Director.PeekState()!).RootWidget;

		void Press(params ViKey[] keys)
		{
			_game.Run(() => { foreach (var key in keys) App.Input.Keyboard.SetKeyDown(key, true); });
			_game.Frames(2);
			_game.Run(() => { foreach (var key in keys) App.Input.Keyboard.SetKeyDown(key, false); });
			_game.Frames(2);
		}

		/// <summary>Esc, Settings, the Designer tab: these toggles there are clicked, then Okay and Resume.</summary>
		void FlipInDesignerTab(params string[] toggles) => InDesignerTab(() =>
		{
			foreach (var toggle in toggles)
				Assert.True(TestWidgets.FindButton(Top, "Settings/Designer/" + toggle).PerformClick());
		});

		/// <summary>Esc, Settings, the Designer tab: what is done there (on the game's thread), then Okay and Resume.</summary>
		void InDesignerTab(Action inTab) => SettingsEffectsTests.ChangeInGame(_game, "Designer", inTab);

		/// <summary>The ship selected alone and its build toolbox opened.</summary>
		void OpenBuild()
		{
			ShipJobs.Select(_game, _ship);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
		}

		/// <summary>Opens each toolbox of the ship with the view over it: the view turns with the ship or not, as asked.</summary>
		void CheckToolboxes(bool on)
		{
			var gui = _game.Run(() => Root.Gui.ShipGui);
			foreach (var (button, toolbox) in new (ToggledImageButton, Widget)[] { (gui.BuildButton, gui.BuildToolbox),
				(gui.PaintButton, gui.PaintToolbox), (gui.CrewButton, gui.CrewToolbox), (gui.ResourcesButton, gui.ResourcesToolbox) })
			{
				ShipJobs.Select(_game, _ship);
				// A middle click on the ship brings the view over it.
				ShipJobs.Click(_game, _game.Run(() => ShipJobs.ToScreen(_ship.WorldCenter)), MouseButton.Middle);
				// The reset rotation key, with no toolbox open, lets the view leave the ship's turning.
				Press(ViKey.Backslash);
				_game.WaitFor(() => Root.Sim.Camera.ViewController.IsFocusedOnShipOrParts(_ship, true) && Root.Sim.Camera.ViewController.FrameOfRotation == null);
				_game.Run(() => button.IsSelected = true);
				_game.WaitFor(() => toolbox.SelfActive);
				Assert.Equal(on, _game.Run(() => Root.Sim.Camera.ViewController.FrameOfRotation == _ship));
				// The build toolbox takes the roof off the ship while it is open.
				Assert.Equal(on && toolbox == gui.BuildToolbox, _game.Run(() => !Root.Sim.Rendering.ShowRoofs));
			}
			_game.Run(() => gui.CloseOpenToolboxes());
			_game.WaitFor(() => !gui.HasOpenToolbox && Root.Sim.Rendering.ShowRoofs);
		}

		[Fact]
		public void ToolboxesTurnTheViewWithTheShipAndBuildShowsItsInteriorUnlessTheDesignerTabTurnsThatOff()
		{
			string[] toggles = { "BuildAutoRotate", "PaintAutoRotate", "CrewAutoRotate", "ResourcesAutoRotate", "BuildAutoInterior" };
			CheckToolboxes(true);
			FlipInDesignerTab(toggles);
			Assert.False(Settings.BuildAutoRotate || Settings.PaintAutoRotate || Settings.CrewAutoRotate || Settings.ResourcesAutoRotate || Settings.BuildAutoInteriors);
			CheckToolboxes(false);
			FlipInDesignerTab(toggles);
		}

		[Fact]
		public void WithAutomaticDoorsOffAPlacedRoomGetsNoDoor()
		{
			FlipInDesignerTab("BuildAutoDoors");
			OpenBuild();
			int doors = _game.Run(() => _ship.Doors.Count());
			ShipJobs.Place(_game, _ship, "Systems", "Parts/Airlock", new IntVector2(4, 0));
			_game.WaitFor(() => ShipJobs.Parts(_ship).Contains("garvetix.airlock@(4, 0)"));
			Assert.Equal(doors, _game.Run(() => _ship.Doors.Count()));

			FlipInDesignerTab("BuildAutoDoors");
			OpenBuild();
			ShipJobs.Place(_game, _ship, "Systems", "Parts/Airlock", new IntVector2(-1, 0));
			_game.WaitFor(() => ShipJobs.Parts(_ship).Contains("garvetix.airlock@(-1, 0)"));
			Assert.True(_game.Run(() => _ship.Doors.Count()) > doors);
		}

		[Fact]
		public void TheBuildToolboxOpensWithTheGrabToolThatMovesAPartLeavingCorridorsUnlessTheDesignerTabTurnsThatOff()
		{
			_game.Run(() => { Root.Gui.StateSelectionManager.ClearSelected(); Root.Gui.ShipGui.CloseOpenToolboxes(); Root.Sim.PlayerInput.ClearSelectedShips(); });
			var ship = ShipJobs.NewShip(_game, new Vector2(300, 300));
			var grab = _game.Run(() => ShipJobs.ByTip<ImageListItem>("BuildBox/GrabTip"));
			Assert.True(_game.Run(() => grab.IsSelected));
			ShipJobs.Place(_game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			ShipJobs.Place(_game, ship, "Systems", "Parts/CrewQuarters", new IntVector2(2, 0));
			string[] structure = { "garvetix.structure@(2, 0)", "garvetix.structure@(2, 1)", "garvetix.structure@(3, 0)", "garvetix.structure@(3, 1)" };

			// G takes the grab tool; a click picks the crew quarters up, leaving corridors, and the next lays them above.
			Press(ViKey.G);
			_game.WaitFor(() => grab.IsSelected);
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, new Vector2(2.5f, 0.5f)));
			_game.WaitFor(() => !ShipJobs.Parts(ship).Contains("garvetix.crew_quarters@(2, 0)"));
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, new Vector2(2.5f, -1.5f)));
			_game.WaitFor(() => ShipJobs.Parts(ship).Contains("garvetix.crew_quarters@(2, -2)"));
			Assert.Equal(structure.Append("garvetix.cockpit@(0, 0)").Append("garvetix.crew_quarters@(2, -2)").OrderBy(s => s), _game.Run(() => ShipJobs.Parts(ship)));

			// Without corridors, the part picked up leaves nothing behind.
			FlipInDesignerTab("GrabLeavesCorridors");
			ShipJobs.Select(_game, ship);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			_game.WaitFor(() => grab.IsSelected);
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, new Vector2(2.5f, -1.5f)));
			_game.WaitFor(() => !ShipJobs.Parts(ship).Contains("garvetix.crew_quarters@(2, -2)"));
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, new Vector2(4.5f, 0.5f)));
			_game.WaitFor(() => ShipJobs.Parts(ship).Contains("garvetix.crew_quarters@(4, 0)"));
			Assert.Equal(structure.Append("garvetix.cockpit@(0, 0)").Append("garvetix.crew_quarters@(4, 0)").OrderBy(s => s), _game.Run(() => ShipJobs.Parts(ship)));
			FlipInDesignerTab("GrabLeavesCorridors");
		}

		[Fact]
		public void HeldCtrlQueuesAPartTheShipHasNoResourcesFor()
		{
			ShipJobs.SetFreeBuild(_game, false);
			OpenBuild();
			// With no metal at hand, the armor is refused; with Ctrl held, it is queued for the crew all the same.
			ShipJobs.Place(_game, _ship, "Hull", "Parts/Armor", new IntVector2(2, 4));
			_game.Frames(5);
			Assert.DoesNotContain("garvetix.armor@(2, 4)", _game.Run(() => ShipJobs.Blueprints(_ship)));
			_game.Run(() => App.Input.Keyboard.SetKeyDown(ViKey.LeftControl, true));
			ShipJobs.Place(_game, _ship, "Hull", "Parts/Armor", new IntVector2(2, 4));
			_game.Run(() => App.Input.Keyboard.SetKeyDown(ViKey.LeftControl, false));
			_game.WaitFor(() => _ship.ConstructionManager.QueuedPartConstructions.Count == 1);
			Assert.True(_game.Run(() => _ship.Parts.Single(p => p.Location == new IntVector2(2, 4)).IsUnderConstruction));

			// Undone, for the other tests of the ship.
			Press(ViKey.LeftControl, ViKey.Z);
			_game.WaitFor(() => _ship.ConstructionManager.QueuedPartConstructions.Count == 0 && !ShipJobs.Parts(_ship).Contains("garvetix.armor@(2, 4)"));
		}

		[Fact]
		public void CtrlPeriodTurnsThePartHeldUpsideDown()
		{
			OpenBuild();
			// The parts of a group shown anew are held as they are drawn in the palette.
			foreach (var group in new[] { "EditorGroups/Hull", "EditorGroups/Systems" })
				_game.Run(() => Root.Gui.ShipGui.BuildToolbox.Descendants.OfType<ListItem>().First(l => (l.TextProvider as Localization.KeyString)?.Key == group).IsSelected = true);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Parts/Thruster").IsSelected = true);
			Press(ViKey.LeftControl, ViKey.Period);
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, _ship, new Vector2(4.5f, 5)));
			_game.WaitFor(() => _ship.Parts.Any(p => p.Location == new IntVector2(4, 4)));
			Assert.Equal(2, _game.Run(() => _ship.Parts.Single(p => p.Location == new IntVector2(4, 4)).Rotation));
		}

		/// <summary>The draw calls of a frame with a cannon held, in the build toolbox, left of the ship's fuel tank.</summary>
		long DrawsWithACannonHeld()
		{
			OpenBuild();
			_game.Run(() => Root.Gui.ShipGui.BuildToolbox.Descendants.OfType<ListItem>().First(l => (l.TextProvider as Localization.KeyString)?.Key == "EditorGroups/Weapons").IsSelected = true);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Parts/Cannon").IsSelected = true);
			// The ship may be under way (earlier tests' clicks order it about): the mouse is kept over its cell each frame.
			EventHandler follow = (_, _) => App.Input.Mouse.MoveTo((IntVector2)ShipJobs.ToScreen(_ship.TransformPointToWorld(new Vector2(-0.5f, 3))));
			_game.Run(() => { follow(null, EventArgs.Empty); App.Director.FrameEnded += follow; });
			_game.Frames(2);
			long draws = CrewAndResourcesTests.DrawsOfAFrame(_game);
			_game.Run(() => { App.Director.FrameEnded -= follow; Root.Gui.StateSelectionManager.ClearSelected(); });
			return draws;
		}

		[Fact]
		public void AHeldCannonShowsThePathToTheNearestCrewQuartersUnlessTheDesignerTabTurnsThatOff()
		{
			long shown = DrawsWithACannonHeld();
			FlipInDesignerTab("BuildShowNearestPaths");
			Assert.False(Settings.BuildShowNearestPaths);
			long hidden = DrawsWithACannonHeld();
			FlipInDesignerTab("BuildShowNearestPaths");
			Assert.True(shown > hidden);
		}

		[Fact]
		public void CtrlVTakesUpAgainTheDesignLoadedToPaste()
		{
			OpenBuild();
			// A ship picked in the ship library while building is loaded to be pasted.
			_game.Run(() => ShipJobs.ByTip<Button>("CreativeMode/ShipLibraryTip").PerformClick());
			_game.WaitFor(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.IsActive && i.UserData is ShipFile f && f.ShipName == "Scout"));
			_game.Run(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().First(i => i.IsActive && i.UserData is ShipFile f && f.ShipName == "Scout").IsSelected = true);
			var paste = _game.Run(() => ShipJobs.ByTip<ImageListItem>("BuildBox/PasteTip"));
			_game.WaitFor(() => paste.IsSelected);
			// The eraser's key takes the eraser; the paste key takes the loaded design up again.
			Press(ViKey.R);
			_game.WaitFor(() => !paste.IsSelected);
			Press(ViKey.LeftControl, ViKey.V);
			_game.WaitFor(() => paste.IsSelected);
			_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			// Esc closes the ship library.
			Press(ViKey.Escape);
		}

		/// <summary>
		/// A new ship is started with free build off, its cockpit queued for the crew (Ctrl held: no metal is at hand).
		/// Its blueprints are edited: the game pauses, a blueprint joining nothing stays as an invalid one, and Cancel All
		/// cancels the construction and discards the blueprints not built; or none of that, as the Designer tab asks.
		/// </summary>
		void EditBlueprintsAndCancelAll(bool on, Vector2 at)
		{
			_game.Run(() => { Root.Gui.StateSelectionManager.ClearSelected(); Root.Gui.ShipGui.CloseOpenToolboxes(); Root.Sim.PlayerInput.ClearSelectedShips(); });
			var ship = ShipJobs.NewShip(_game, at);
			_game.Run(() => App.Input.Keyboard.SetKeyDown(ViKey.LeftControl, true));
			ShipJobs.Place(_game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			_game.Run(() => App.Input.Keyboard.SetKeyDown(ViKey.LeftControl, false));
			_game.WaitFor(() => ship.ConstructionManager.QueuedPartConstructions.Count == 1);
			var blueprints = _game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/BlueprintsTip"));
			_game.Run(() => blueprints.IsSelected = true);
			_game.Frames(2);
			Assert.Equal(on, _game.Run(() => Root.Sim.IsPaused.Displayed));
			ShipJobs.Place(_game, ship, "Hull", "Parts/Armor", new IntVector2(-1, 0));
			ShipJobs.Place(_game, ship, "Hull", "Parts/Armor", new IntVector2(4, 0));
			_game.WaitFor(() => ShipJobs.Blueprints(ship).Contains("garvetix.armor@(-1, 0)"));
			_game.Frames(2);
			Assert.Equal(on, _game.Run(() => ShipJobs.Blueprints(ship)).Contains("garvetix.armor@(4, 0)"));
			Assert.Equal(on, !_game.Run(() => ship.AreBlueprintsValid));

			_game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/CancelAllTip").PerformClick());
			_game.WaitFor(() => ship.ConstructionManager.QueuedPartConstructions.Count == 0);
			_game.Frames(2);
			Assert.Equal(!on, _game.Run(() => ShipJobs.Blueprints(ship)).Contains("garvetix.armor@(-1, 0)"));
			_game.Run(() => blueprints.IsSelected = false);
			_game.WaitFor(() => !Root.Sim.IsPaused.Displayed);
		}

		[Fact]
		public void EditingBlueprintsPausesKeepsInvalidOnesAndCancelAllDiscardsTheUnbuiltOnesUnlessTheDesignerTabTurnsThatOff()
		{
			ShipJobs.SetFreeBuild(_game, false);
			EditBlueprintsAndCancelAll(true, new Vector2(250, 750));
			string[] toggles = { "BlueprintAutoPause", "ShowInvalidBlueprints", "DiscardWhenCanceling" };
			FlipInDesignerTab(toggles);
			EditBlueprintsAndCancelAll(false, new Vector2(1350, 750));
			FlipInDesignerTab(toggles);
		}

		/// <summary>The Designer tab's rows of parts set to this choice.</summary>
		void SetRowsOfParts(string rows) => InDesignerTab(() => SettingsEffectsTests.Pick("Settings/Designer/RowsOfPartsTip", rows));

		[Fact]
		public void TheBuildToolboxIsAsTallAsTheRowsOfPartsTheDesignerTabAsksFor()
		{
			OpenBuild();
			float oneRow = _game.Run(() => Root.Gui.ShipGui.BuildToolbox.Height);
			SetRowsOfParts("3");
			Assert.Equal(3, Settings.RowsOfParts);
			OpenBuild();
			// Two more rows of the palette's 50-pixel parts, each with the 6 pixels between rows.
			Assert.Equal(oneRow + 2 * 56, _game.Run(() => Root.Gui.ShipGui.BuildToolbox.Height));
			SetRowsOfParts("1");
		}

		[Fact]
		public void TheConstructTipListsTheBillOfSaleOfTheBlueprints()
		{
			OpenBuild();
			var blueprints = _game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/BlueprintsTip"));
			_game.Run(() => blueprints.IsSelected = true);
			ShipJobs.Place(_game, _ship, "Hull", "Parts/Armor", new IntVector2(-1, 0));
			ShipJobs.Place(_game, _ship, "Hull", "Parts/Armor", new IntVector2(-1, 1));
			var construct = _game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/ConstructTip"));
			_game.Frames(2);
			// The tip lists each kind of part to build, how many and what they cost, and the total.
			string tip = _game.Run(() => construct.ToolTips.CurrentTextProvider!.Text);
			var armor = _game.Run(() => _ship.Rules.Parts.Single(p => p.ID.ToString() == "garvetix.armor"));
			Assert.StartsWith(_game.Run(() => Localization.Strings.FormatText("BuildBox/ConstructTip", "") + "\n\n" + Localization.Strings.GetText("BillOfSale/ConstructionExpenses")), tip);
			string armorItem = _game.Run(() => Localization.Strings.FormatText("BillOfSale/ItemCostFmt", 2, armor.NameKey.Text, ""));
			Assert.Contains(">" + 2 * armor.Cost + "<", tip.Split('\n').Single(line => line.StartsWith(armorItem)));
			Assert.Contains(_game.Run(() => Localization.Strings.FormatText("BillOfSale/TotalCostFmt", "")), tip);

			_game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/CancelAllTip").PerformClick());
			_game.WaitFor(() => ShipJobs.Blueprints(_ship).SequenceEqual(ShipJobs.Parts(_ship)));
			_game.Run(() => blueprints.IsSelected = false);
		}

		[Fact]
		public void TheConstructTipShowsBlueprintsTakenOffAsRefundsNetOfTheCosts()
		{
			_game.Run(() => { Root.Gui.StateSelectionManager.ClearSelected(); Root.Gui.ShipGui.CloseOpenToolboxes(); Root.Sim.PlayerInput.ClearSelectedShips(); });
			var ship = ShipJobs.NewShip(_game, new Vector2(550, 750));
			// Laid with ` held (Design.NoAutoDoors), so that no door comes into the bill.
			_game.Run(() => App.Input.Keyboard.SetKeyDown(ViKey.Grave, true));
			ShipJobs.Place(_game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			ShipJobs.Place(_game, ship, "Systems", "Parts/Thruster", new IntVector2(0, 2));
			_game.WaitFor(() => ShipJobs.Parts(ship).Contains("garvetix.thruster@(0, 2)"));
			// An armor laid and the thruster erased, as blueprints.
			var blueprints = _game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/BlueprintsTip"));
			_game.Run(() => blueprints.IsSelected = true);
			ShipJobs.Place(_game, ship, "Hull", "Parts/Armor", new IntVector2(-1, 0));
			_game.Run(() => App.Input.Keyboard.SetKeyDown(ViKey.Grave, false));
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("BuildBox/EraseTip").IsSelected = true);
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, new Vector2(0.5f, 3)));
			_game.WaitFor(() => ShipJobs.Blueprints(ship).SequenceEqual(new[] { "garvetix.armor@(-1, 0)", "garvetix.cockpit@(0, 0)" }));
			_game.Frames(2);

			// The thruster's value is a refund, which the total takes the armor's cost from.
			string tip = _game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/ConstructTip").ToolTips.CurrentTextProvider!.Text);
			int armor = _game.Run(() => ship.Rules.Parts.Single(p => p.ID.ToString() == "garvetix.armor").Cost);
			int thruster = _game.Run(() => ship.Rules.Parts.Single(p => p.ID.ToString() == "garvetix.thruster").Cost);
			string Line(string key, int credits) => _game.Run(() => Localization.Strings.FormatText(key, credits.ToXmlCostString()));
			Assert.Contains(Line("BillOfSale/ExpensesSubtotalFmt", armor), tip);
			Assert.Contains(Line("BillOfSale/RefundsSubtotalFmt", -thruster), tip);
			Assert.EndsWith(Line("BillOfSale/TotalRefundFmt", armor - thruster), tip);

			// With free build off, the bill is in metal: the thruster's salvage, a refund, reads with a "+" as credits do.
			ShipJobs.SetFreeBuild(_game, false);
			_game.Frames(2);
			tip = _game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/ConstructTip").ToolTips.CurrentTextProvider!.Text);
			var metal = _game.Run(() => GameApp.Rules.Resources.Single(r => r.ID.ToString() == "garvetix.metal"));
			int armorMetal = _game.Run(() => ship.Rules.Parts.Single(p => p.ID.ToString() == "garvetix.armor").Resources.Single().amount);
			int thrusterMetal = _game.Run(() => Root.Sim.Nuggets.GetExpectedResourceDrop(metal.ID, ship.Parts.Single(p => p.Rules.ID.ToString() == "garvetix.thruster"), true));
			string MetalLine(string key, string amount) => _game.Run(() => Localization.Strings.FormatText(key, metal.TextIconXml + amount));
			Assert.Contains(MetalLine("BillOfSale/ExpensesSubtotalFmt", armorMetal.ToString()), tip);
			Assert.Contains(MetalLine("BillOfSale/RefundsSubtotalFmt", "+" + thrusterMetal), tip);
			Assert.EndsWith(MetalLine("BillOfSale/TotalRefundFmt", "+" + (thrusterMetal - armorMetal)), tip);
			ShipJobs.SetFreeBuild(_game, true);

			_game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/CancelAllTip").PerformClick());
			_game.WaitFor(() => ShipJobs.Blueprints(ship).SequenceEqual(ShipJobs.Parts(ship)));
			_game.Run(() => blueprints.IsSelected = false);
			_game.WaitFor(() => !Root.Sim.IsPaused.Displayed);
		}

		/// <summary>The built-in scout, changed as asked and saved in the player's library under this name; its file.</summary>
		string SaveScoutAs(string name, Action<Ship> change) => _game.Run(() =>
		{
			string path = Path.Combine(Paths.SavedShipsFolder, name + ".ship.png");
			var design = Ship.Load(Path.Combine(TestApp.Root, "Data", "BuiltInShips", "Scout.ship.png"));
			change(design);
			design.Metadata.PlainShipName = name;
			design.SaveDesignAs(path, false, out _);
			return path;
		});

		/// <summary>
		/// A new ship started in space clear of the ships that earlier tests left (the view follows the ships and turns as
		/// they move, so a fixed point of the screen may fall on one), and the design of this name picked in the ship
		/// library while building it and laid with a click (on the cell given, else at the ship's place).
		/// </summary>
		Ship PasteOnNewShip(string name, IntVector2? cell = null)
		{
			_game.Run(() => { Root.Gui.StateSelectionManager.ClearSelected(); Root.Gui.ShipGui.CloseOpenToolboxes(); Root.Sim.PlayerInput.ClearSelectedShips(); });
			var at = _game.Run(() => (from x in new[] { 300, 550, 800, 1050, 1300 } from y in new[] { 150, 450, 750 } select new Vector2(x, y))
				.OrderByDescending(p => Root.Sim.Ships.Min(s => s.Location.DistanceTo(Root.Sim.Viewport.TransformScreenPointToWorld(p)))).First());
			var ship = ShipJobs.NewShip(_game, at);
			_game.Run(() => ShipJobs.ByTip<Button>("CreativeMode/ShipLibraryTip").PerformClick());
			_game.WaitFor(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.IsActive && i.UserData is ShipFile f && f.ShipName == name));
			_game.Run(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().First(i => i.IsActive && i.UserData is ShipFile f && f.ShipName == name).IsSelected = true);
			_game.WaitFor(() => ShipJobs.ByTip<ImageListItem>("BuildBox/PasteTip").IsSelected);
			ShipJobs.Click(_game, cell is IntVector2 c ? ShipJobs.AtCell(_game, ship, (Vector2)c + new Vector2(0.5f, 0.5f)) : _game.Run(() => ShipJobs.ToScreen(ship.Location)));
			_game.WaitFor(() => ship.Parts.Count == 33);
			// Esc closes the ship library.
			Press(ViKey.Escape);
			return ship;
		}

		[Fact]
		public void APastedDesignBringsItsFlightSettingsWhenTheSettingsAsk()
		{
			// A design in the player's library: the scout, flying to the right and attacking from 500.
			string path = SaveScoutAs("Fitted Scout", design =>
			{
				design.Metadata.FlightDirection = new Game.Multiplayer.MPValue<ShipFlightDirection>(ShipFlightDirection.Right);
				design.Metadata.DefaultAttackRadius = new Game.Multiplayer.MPValue<float?>(500);
			});
			_game.Run(() => Settings.LoadBlueprintsFlightInfo = true);
			var ship = PasteOnNewShip("Fitted Scout");
			_game.WaitFor(() => ship.Metadata.FlightDirection.Confirmed == ShipFlightDirection.Right);
			Assert.Equal(500, _game.Run(() => ship.Metadata.DefaultAttackRadius.Confirmed));
			_game.Run(() => Settings.LoadBlueprintsFlightInfo = false);
			File.Delete(path);
		}

		[Fact]
		public void APastedDesignsDecalsLieOnItsPartsWhereverItIsLaid()
		{
			// A design in the player's library: the scout with a decal on its cockpit, laid three cells to the right of a new ship's centre.
			string path = SaveScoutAs("Painted Scout", design => design.DecalLayers[1].AddDecal(new Decal("blank", design.BlueprintParts[new IntVector2(1, 0)]!.Location, 0, false)));
			_game.Run(() => Settings.LoadBlueprintPaint = true);
			var ship = PasteOnNewShip("Painted Scout", new IntVector2(3, 0));
			_game.WaitFor(() => ship.DecalLayers[1].Count == 1);
			Assert.Equal(_game.Run(() => ship.Parts.Single(p => p.Rules.ID.ToString() == "garvetix.cockpit").Location), _game.Run(() => ship.DecalLayers[1].Single().Location));
			_game.Run(() => Settings.LoadBlueprintPaint = false);
			File.Delete(path);
		}

		[Fact]
		public void APastedDesignBringsItsCrewAndResourceAssignmentsWhenTheSettingsAsk()
		{
			// A design in the player's library: the scout, the crew of its quarters to man its cockpit and its fuel tank's supply off.
			string path = SaveScoutAs("Manned Scout", design =>
			{
				var tank = design.BlueprintParts[new IntVector2(2, 3)]!;
				design.Metadata.CrewSourceTargets.Add(new PartSaveData(design.BlueprintParts[new IntVector2(0, 3)]!), new PartSaveData(design.BlueprintParts[new IntVector2(1, 0)]!));
				design.Metadata.ResourceSupplyToggles.Add((new PartSaveData(tank), tank.Rules.GetComponentsRecursive().OfType<BaseResourceStorageRules>().Single().ID), false);
			});
			// Pasted with the crew assignments asked for and not the resource ones, then the other way round.
			foreach (bool crew in new[] { true, false })
			{
				_game.Run(() => { Settings.LoadBlueprintCrew = crew; Settings.LoadBlueprintResources = !crew; });
				var ship = PasteOnNewShip("Manned Scout");
				Part Of(string id) => ship.Parts.Single(p => p.Rules.ID.ToString() == id);
				Assert.Equal(crew, _game.Run(() => ship.Metadata.CrewSourceTargets.Contains(new PartSaveData(Of("garvetix.crew_quarters")), new PartSaveData(Of("garvetix.cockpit")))));
				Assert.Equal(crew, _game.Run(() => Of("garvetix.fuel_tank").Components.OfType<BaseResourceStorage>().Single().SuppliesResources));
			}
			_game.Run(() => Settings.LoadBlueprintCrew = Settings.LoadBlueprintResources = false);
			File.Delete(path);
		}
	}
}
