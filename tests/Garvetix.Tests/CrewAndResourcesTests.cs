using System;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui.Crew;
using Garvetix.Game.Gui.Resources;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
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
	/// A creative game started from the title screen, in which the player has built two ships side by
	/// side with the build toolbox, each a cockpit, crew quarters, a cargo hold and an airlock, and given
	/// them their crew with the creative ship menu; the second ship then got more crew quarters.
	/// </summary>
	public sealed class CrewGameFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture();
		internal Ship Ship1 { get; }
		internal Ship Ship2 { get; }

		public CrewGameFixture()
		{
			var game = Game;
			CreativeTests.StartNewGame(game);
			for (int i = 0; i < 10; i++)
			{
				game.Run(() => App.Input.Mouse.Scroll(1));
				game.Frames(1);
			}
			game.Frames(30);
			Ship1 = Build(new Vector2(600, 450));
			Ship2 = Build(new Vector2(700, 450));
			ShipJobs.Select(game, Ship2);
			game.Run(() => ShipJobs.Root.Gui.ShipGui.BuildButton.IsSelected = true);
			ShipJobs.Place(game, Ship2, "Systems", "Parts/CrewQuarters", new IntVector2(2, 2));
			game.Run(() => ShipJobs.Root.Gui.ShipGui.BuildButton.IsSelected = false);
			game.WaitFor(() => Ship2.Crew.RemainingCrewCapacity == 2);
			// The game runs at double speed, for the crew's walks.
			game.Run(() => ShipJobs.ByTip<Button>("Hud/IncreaseSpeedTip").PerformClick());
			game.WaitFor(() => ShipJobs.Root.Sim.ClockScale.Confirmed == 2f);
		}

		Ship Build(Vector2 at)
		{
			var ship = ShipJobs.NewShip(Game, at);
			ShipJobs.Place(Game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			ShipJobs.Place(Game, ship, "Systems", "Parts/CrewQuarters", new IntVector2(2, 0));
			ShipJobs.Place(Game, ship, "Systems", "Parts/CargoHold", new IntVector2(0, 2));
			ShipJobs.Place(Game, ship, "Systems", "Parts/Airlock", new IntVector2(0, -1));
			Game.Run(() => ShipJobs.Root.Gui.ShipGui.BuildButton.IsSelected = false);
			Game.Frames(5);
			// The creative ship menu's reset gives the new ship its full crew.
			ShipJobs.Select(Game, ship);
			Game.Run(() =>
			{
				var menu = ShipJobs.Root.Gui.ShipGui.ShipsCard.Menu;
				menu.PerformClick();
				TestWidgets.FindButton(menu.MenuBox, "CreativeMode/ResetCrew").PerformClick();
			});
			Game.WaitFor(() => ship.Crew.Assigned.Count == 2);
			return ship;
		}

		public void Dispose() => Game.Dispose();
	}

	/// <summary>The crew and resources of ships: squads, crew moving between ships, cargo, transfers, salvage.</summary>
	public class CrewAndResourcesTests : IClassFixture<CrewGameFixture>
	{
		readonly GameFixture _game;
		readonly Ship _ship1, _ship2;

		public CrewAndResourcesTests(CrewGameFixture fixture)
		{
			_game = fixture.Game;
			_ship1 = fixture.Ship1;
			_ship2 = fixture.Ship2;
		}

		static GameRoot Root => ShipJobs.Root;

		static Data.ID<Resources.ResourceRules> Metal => GameApp.Rules.Resources.Single(r => r.ID.ToString() == "garvetix.metal").ID;

		static string Describe(Ship ship) => $"paused {Root.Sim.IsPaused.Confirmed} scale {Root.Sim.ClockScale.Confirmed} tick {Root.Sim.Tick} nuggets {Root.Sim.Nuggets.Count} metal {ship.Resources.GetResourceTotal(Metal)} transfers {ship.Resources.GetTransferJobs(false, true).Count()} salvages {ship.Resources.GetSalvageJobs(Game.Multiplayer.MPValueType.Displayed).Count()} crew "
			+ string.Join(", ", ship.Crew.Assigned.Select(c => c.Job?.GetType().Name + "@" + c.Form?.GetType().Name + " carries " + c.CarriedResource.Quantity + " dest " + c.Destination.Part?.Rules.ID + c.Destination.SpacePoint));

		void Wait(string step, Func<bool> condition, int seconds = 30)
		{
			try
			{
				_game.WaitFor(condition, TimeSpan.FromSeconds(seconds));
			}
			catch (TimeoutException)
			{
				throw new TimeoutException(step + ": " + _game.Run(() => Describe(_ship1) + " | " + Describe(_ship2)));
			}
		}

		/// <summary>Selects the ship alone and opens one of its toolboxes with its button.</summary>
		void OpenToolbox(Ship ship, Func<ToggledImageButton> button)
		{
			ShipJobs.Select(_game, ship);
			_game.Run(() => button().PerformClick());
			Wait("toolbox open", () => Root.Gui.ShipGui.CurOpenToolbox != null);
		}

		/// <summary>Places a metal nugget a few cells off the ship's airlock, and has the ship's crew collect it with the salvage tool.</summary>
		void CollectNugget(Ship ship)
		{
			int before = _game.Run(() => ship.Resources.GetResourceTotal(Metal));
			var at = ShipJobs.AtCell(_game, ship, new Vector2(0.5f, -4));
			_game.Run(() => ShipJobs.ByTip<Button>("CreativeMode/DoodadsTip").PerformClick());
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Doodads/Metal").IsSelected = true);
			ShipJobs.Click(_game, at);
			_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			ShipJobs.Select(_game, ship);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Hud/SalvageTip").IsSelected = true);
			ShipJobs.Click(_game, at);
			Wait("nugget collected", () => ship.Resources.GetResourceTotal(Metal) == before + 10, 90);
		}

		[Fact]
		public void TheCrewToolboxAddsAndRenamesSquads()
		{
			OpenToolbox(_ship1, () => Root.Gui.ShipGui.CrewButton);
			Assert.True(_game.Run(() => Root.Gui.ShipGui.CrewToolbox.SelfActive));
			int before = _game.Run(() => _ship1.Roles.Count);
			_game.Run(() => ShipJobs.ByTip<ImageButton>("CrewBox/AddSquadTip").PerformClick());
			Wait("squad added", () => _ship1.Roles.Count == before + 1);
			_game.Frames(2);
			// The new squad's name is typed into its row.
			_game.Run(() =>
			{
				var field = Root.Gui.ShipGui.CrewToolbox.Descendants.OfType<TextEditField>().Last();
				field.FocusController.Focus();
				field.Text = "";
				field.TypeText("Gunners");
				field.FocusController.RelinquishFocus();
			});
			Wait("squad renamed", () => _ship1.Roles.Last().Name == "Gunners");
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
		}

		[Fact]
		public void TheAssignToolPutsTheClickedCrewQuartersInTheSelectedSquad()
		{
			OpenToolbox(_ship2, () => Root.Gui.ShipGui.CrewButton);
			int before = _game.Run(() => _ship2.Roles.Count);
			_game.Run(() => ShipJobs.ByTip<ImageButton>("CrewBox/AddSquadTip").PerformClick());
			Wait("squad added", () => _ship2.Roles.Count == before + 1);
			var squad = _game.Run(() => _ship2.Roles.Last());
			_game.Frames(2);
			// The new squad's row picked, then the assign tool and a click on the crew quarters at (2, 0).
			_game.Run(() => Root.Gui.ShipGui.CrewToolbox.Descendants.OfType<ListItem>().Last().PerformClick());
			_game.Run(() => ShipJobs.ByTip<ToggledImageButton>("CrewBox/AssignSquadsTip").PerformClick());
			var quarters = _game.Run(() => Ships.Parts.Crew.CrewSource.GetOnPart(_ship2.Parts.Single(p => p.Location == new IntVector2(2, 0)))!);
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, _ship2, new Vector2(3, 1)));
			Wait("quarters assigned", () => quarters.Role.ID == squad.ID);
			// The picked quarters, which man no part, stay drawn as the tool's source.
			_game.Frames(5);
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
		}

		[Fact]
		public void CrewMoveToAnotherShipThroughTheTransferWindow()
		{
			OpenToolbox(_ship1, () => Root.Gui.ShipGui.CrewButton);
			var crew1 = _game.Run(() => _ship1.Crew.Assigned.ToArray());
			// The transfer button of the crew toolbox opens the crew transfer window, from this ship to the nearest one.
			_game.Run(() => ShipJobs.ByTip<ToggledImageButton>("CrewBox/TransferCrewTip").PerformClick());
			var window = _game.Run(() => Root.Gui.FloatingWindows.Children.OfType<CrewTransferWindow>().Single());
			_game.Frames(2);
			_game.Run(() => window.Descendants.OfType<Button>().Single(b => b.Text == ">").PerformClick());
			_game.Run(() => TestWidgets.FindButton(window, "CrewTransfer/InitiateTransfer").PerformClick());
			Wait("crew member moved", () => _ship2.Crew.Assigned.Count == 3 && _ship1.Crew.Assigned.Count == 1);
			// The crew member goes out of its airlock and over to its new ship (whose own crew may be out helping a construction).
			var moved = _game.Run(() => _ship2.Crew.Assigned.Single(c => crew1.Contains(c) && (c.Form is not Ships.Crew.ShipCrew s || s.Ship != _ship2)));
			Wait("crew member aboard", () => moved.Form is Ships.Crew.ShipCrew s && s.Ship == _ship2, 90);

			// With the crew member left on this ship picked (Ctrl+A), two clicks of "<" turn the move the other way: one of
			// the other ship's crew comes over, and the picked one stays where it is.
			Hud.Press(_game, ViKey.LeftControl, ViKey.A);
			var picked = _game.Run(() => _ship1.Crew.Assigned.Single());
			var transfer = _game.Run(() => window.Descendants.OfType<TransferWidget<object>>().Single());
			Assert.Equal(1, _game.Run(() => transfer.Delta));
			for (int i = 0; i < 2; i++)
			{
				_game.Run(() => transfer.Descendants.OfType<Button>().Single(b => b.Text == "<").PerformClick());
				_game.Frames(1);
			}
			Assert.Equal(-1, _game.Run(() => transfer.Delta));
			_game.Run(() => TestWidgets.FindButton(window, "CrewTransfer/InitiateTransfer").PerformClick());
			Wait("crew member moved back", () => _ship1.Crew.Assigned.Count == 2 && _ship2.Crew.Assigned.Count == 2);
			var back = _game.Run(() => _ship1.Crew.Assigned.Single(c => c != picked));
			Wait("crew member back aboard", () => back.Form is Ships.Crew.ShipCrew s && s.Ship == _ship1, 90);
			_game.Run(() => window.CloseButton.PerformClick());
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
		}

		[Fact]
		public void CrewCollectANuggetIntoTheCargoHold()
		{
			CollectNugget(_ship1);
			Assert.Equal(10, _game.Run(() => _ship1.Resources.GetResourceTotal(Metal)));
		}

		[Fact]
		public void CrewManningCockpitsLeaveThemForTheNuggetThePlayerAsksFor()
		{
			// Two more cockpits on the second ship: each of its crew goes to man one.
			ShipJobs.Select(_game, _ship2);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			ShipJobs.Place(_game, _ship2, "Systems", "Parts/Cockpit", new IntVector2(-2, 0));
			ShipJobs.Place(_game, _ship2, "Systems", "Parts/Cockpit", new IntVector2(-2, 2));
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = false);
			Wait("all crew manning", () => _ship2.Crew.Assigned.All(c => c.Job is Ships.Crew.Jobs.PartCrewJob job && job.ArrivedCrew.Contains(c)), 60);
			CollectNugget(_ship2);
		}

		[Fact]
		public void TheResourcesToolboxBansAResourceTypeAndTheShipCardsMenuAllowsItAgain()
		{
			OpenToolbox(_ship2, () => Root.Gui.ShipGui.ResourcesButton);
			_game.Frames(2);
			Assert.False(_game.Run(() => _ship2.Metadata.IsResourceTypeBanned(Metal)));
			_game.Run(() => ShipJobs.ByTip<ToggleButton>("ResourcesBox/AllowResourceTip").PerformClick());
			Wait("metal banned", () => _ship2.Metadata.IsResourceTypeBanned(Metal));
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
			// The salvage button's menu (its alternate click) lets every stackable resource in again.
			ShipJobs.Select(_game, _ship2);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Hud/SalvageTip").PerformAltClick());
			_game.Run(() => Root.Gui.DropTargets.OfType<ContextMenu>().Single(m => m.IsShown).Descendants.OfType<MenuItem>().Single(m => m.TextProvider is Localization.KeyString k && k.Key == "Hud/EnableAll").PerformClick());
			Wait("metal allowed", () => !_ship2.Metadata.IsResourceTypeBanned(Metal));
			_game.Run(() => Root.Gui.DropTargets.OfType<ContextMenu>().Single(m => m.IsShown).Close());
		}

		[Fact]
		public void TheShipCardsTransferMovesResourcesToTheOtherShipOrCancelsTheMove()
		{
			CollectNugget(_ship1);
			int held1 = _game.Run(() => _ship1.Resources.GetResourceTotal(Metal)), held2 = _game.Run(() => _ship2.Resources.GetResourceTotal(Metal));
			// Both ships selected: the first is the sender, the second the receiver.
			ShipJobs.Select(_game, _ship1);
			_game.Run(() => Root.Sim.PlayerInput.SelectShips(new[] { _ship1, _ship2 }));
			_game.Run(() =>
			{
				var menu = Root.Gui.ShipGui.ShipsCard.Menu;
				menu.PerformClick();
				Assert.True(Root.Gui.ShipGui.ShipsCard.TransferCrewOrResourcesButton.PerformClick());
			});
			var window = _game.Run(() => Root.Gui.FloatingWindows.Children.OfType<ResourceTransferWindow>().Single());
			_game.Frames(2);
			var metalRow = _game.Run(() => window.Descendants.OfType<TransferWidget<Data.ID<Resources.ResourceRules>>>().Single(w => w.ResourceType == Metal));
			_game.Run(() => metalRow.Descendants.OfType<Button>().Single(b => b.Text == ">").PerformClick());
			Assert.True(_game.Run(() => TestWidgets.FindButton(window, "ResourceTransfer/InitiateTransfer").PerformClick()));
			Wait("transfer begun", () => _ship1.Resources.GetTransferJobs(false, true).Any() || _ship2.Resources.GetTransferJobs(false, true).Any());
			Wait("transfer done", () => _ship2.Resources.GetResourceTotal(Metal) == held2 + 1 && _ship1.Resources.GetResourceTotal(Metal) == held1 - 1, 90);

			// A move of five more, one click with Shift held, cancelled in the window before the crew are done.
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.LeftShift, true));
			_game.Frames(2);
			_game.Run(() => metalRow.Descendants.OfType<Button>().Single(b => b.Text == ">").PerformClick());
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.LeftShift, false));
			Assert.Equal(5, _game.Run(() => metalRow.Delta));
			Assert.True(_game.Run(() => TestWidgets.FindButton(window, "ResourceTransfer/InitiateTransfer").PerformClick()));
			Wait("second transfer begun", () => _ship1.Resources.GetTransferJobs(false, true).Any() || _ship2.Resources.GetTransferJobs(false, true).Any());
			_game.Frames(2);
			Assert.True(_game.Run(() => TestWidgets.FindButton(window, "ResourceTransfer/CancelTransfer").PerformClick()));
			Wait("transfer cancelled", () => !_ship1.Resources.GetTransferJobs(false, true).Any() && !_ship2.Resources.GetTransferJobs(false, true).Any());
			_game.Run(() => window.CloseButton.PerformClick());
		}

		[Fact]
		public void CrewSalvageAPartOfTheirShip()
		{
			// Creative games drop no resources from what is taken apart until the creative menu says so.
			_game.Run(() =>
			{
				var menu = Root.Gui.MenuBar.Children.OfType<MenuCategory>().Single(m => m.MenuBox.Children.OfType<Modes.Creative.Gui.PlayAsMenu>().Any());
				menu.PerformClick();
				Assert.True(menu.MenuBox.Children.OfType<MenuToggleItem>().Single(i => i.TextProvider is Localization.KeyString k && k.Key == "CreativeMode/DestructionDropsResources").PerformClick());
				menu.CloseMenu();
			});
			Wait("drops", () => ((Modes.Creative.CreativeGameModeManager)Root.Mode).DestructionDropsResources);
			// A fuel tank built onto the ship, then salvaged with the salvage tool.
			ShipJobs.Select(_game, _ship2);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			ShipJobs.Place(_game, _ship2, "Systems", "Parts/FuelTank", new IntVector2(4, 0));
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = false);
			var tank = _game.Run(() => _ship2.Parts.Single(p => p.Rules.ID.ToString() == "garvetix.fuel_tank"));
			int before = _game.Run(() => Root.Sim.Nuggets.Count);
			ShipJobs.Select(_game, _ship2);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Hud/SalvageTip").IsSelected = true);
			// Salvaging a part of one's own ship takes the key that allows it, held.
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Control, true));
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, _ship2, new Vector2(5f, 1f)));
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Control, false));
			Wait("salvage ordered", () => _ship2.Resources.HasSalvageJobs(Game.Multiplayer.MPValueType.Displayed));
			Wait("part salvaged", () => !_ship2.Parts.Contains(tank), 90);
			// The tank's metal, less what salvage loses, drops as nuggets.
			Assert.True(_game.Run(() => Root.Sim.Nuggets.Count) > before);
		}

		/// <summary>The draw calls of the game's next frame.</summary>
		internal static long DrawsOfAFrame(GameFixture game)
		{
			long before = game.Run(() => App.Graphics.DrawCalls);
			game.Frames(1);
			return game.Run(() => App.Graphics.DrawCalls) - before;
		}

		long DrawsOfAFrame() => DrawsOfAFrame(_game);

		[Fact]
		public void TheCrewToolboxKeysTakeUpTheTargetToolRemoveTheChosenSquadAndPickTheWholeCrew()
		{
			OpenToolbox(_ship2, () => Root.Gui.ShipGui.CrewButton);
			// T takes up the target tool: the crew quarters at (2, 0) clicked, then the cockpit, the part their crew are to man.
			Hud.Press(_game, ViKey.T);
			Assert.True(_game.Run(() => Root.Gui.ShipGui.CrewToolbox.IsInTargetMode));
			var (quarters, cockpit) = _game.Run(() => (new PartSaveData(_ship2.Parts[new IntVector2(2, 0)]), new PartSaveData(_ship2.Parts[new IntVector2(0, 0)])));
			InGameDevToolsTests.PressOver(_game, _ship2, new IntVector2(3, 1), MouseButton.Left);
			InGameDevToolsTests.PressOver(_game, _ship2, new IntVector2(1, 1), MouseButton.Left);
			Wait("cockpit targeted", () => _ship2.Metadata.CrewSourceTargets.Contains(quarters, cockpit));

			// Delete removes the chosen squad.
			int squads = _game.Run(() => _ship2.Roles.Count);
			_game.Run(() => ShipJobs.ByTip<ImageButton>("CrewBox/AddSquadTip").PerformClick());
			Wait("squad added", () => _ship2.Roles.Count == squads + 1);
			_game.Frames(2);
			_game.Run(() => Root.Gui.ShipGui.CrewToolbox.Descendants.OfType<ListItem>().Last().PerformClick());
			Hud.Press(_game, ViKey.Delete);
			Wait("squad removed", () => _ship2.Roles.Count == squads);

			// Ctrl+A while picking crew picks the whole crew; Ctrl and a click on one of them takes it out again.
			_game.Run(() => ShipJobs.ByTip<ToggledImageButton>("CrewBox/TransferCrewTip").PerformClick());
			Hud.Press(_game, ViKey.LeftControl, ViKey.A);
			var picking = _game.Run(() => (SelectCrewState)Root.Gui.GetSelectionState(false));
			int crew = _game.Run(() => _ship2.Crew.Assigned.Count);
			Assert.Equal(crew, _game.Run(() => picking.SelectedCrew.Count));
			// The game paused, and its clock run down to a stop, so that the crew member stays in its cell.
			_game.Run(() => ShipJobs.ByTip<Button>("Hud/PauseTip").PerformClick());
			_game.WaitFor(() => Root.Sim.IsPaused.Confirmed && Root.Sim.Clock.Paused);
			var cell = _game.Run(() => Ship.GetCellFromShipLoc(_ship2.TransformPointFromWorld(picking.SelectedCrew[0].Form!.WorldVisualLocation)));
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.LeftControl, true));
			InGameDevToolsTests.PressOver(_game, _ship2, cell, MouseButton.Left);
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.LeftControl, false));
			Assert.Equal(crew - 1, _game.Run(() => picking.SelectedCrew.Count));
			_game.Run(() => ShipJobs.ByTip<Button>("Hud/PauseTip").PerformClick());
			_game.WaitFor(() => !Root.Sim.IsPaused.Confirmed);
			_game.Run(() => Root.Gui.FloatingWindows.Children.OfType<CrewTransferWindow>().Single().CloseButton.PerformClick());
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
		}

		[Fact]
		public void TheTargetToolSetsAndTakesOffWhatTheQuartersCrewManDrawsItAndRefusesTheCargoHold()
		{
			// A cannon built on the second ship, above its first crew quarters.
			ShipJobs.Select(_game, _ship2);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			ShipJobs.Place(_game, _ship2, "Weapons", "Parts/Cannon", new IntVector2(3, -2));
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = false);
			OpenToolbox(_ship2, () => Root.Gui.ShipGui.CrewButton);
			var (quarters, cannon, hold) = _game.Run(() => (Ships.Parts.Crew.CrewSource.GetOnPart(_ship2.Parts[new IntVector2(2, 2)])!, _ship2.Parts[new IntVector2(3, -2)], _ship2.Parts[new IntVector2(0, 2)]));
			// T, the crew quarters at (2, 2) picked, then the cannon clicked: the quarters' crew are to man it, and that is drawn.
			Hud.Press(_game, ViKey.T);
			InGameDevToolsTests.PressOver(_game, _ship2, new IntVector2(3, 3), MouseButton.Left);
			long untargeted = DrawsOfAFrame();
			InGameDevToolsTests.PressOver(_game, _ship2, new IntVector2(3, -1), MouseButton.Left);
			Wait("cannon targeted", () => quarters.TargetedParts?.SequenceEqual(new[] { cannon }) == true);
			long targeted = DrawsOfAFrame();
			Assert.True(targeted > untargeted);
			// A second click on the cannon takes it off again.
			InGameDevToolsTests.PressOver(_game, _ship2, new IntVector2(3, -1), MouseButton.Left);
			Wait("cannon taken off", () => quarters.TargetedParts == null);
			Assert.True(DrawsOfAFrame() < targeted);

			// The cargo hold, which crew do not man, is refused with the error sound.
			var heard = new System.Collections.Generic.List<Halfling.Audio.Sound>();
			EventHandler record = (_, _) => heard.AddRange(App.Audio.Playing.OfType<Halfling.Audio.PlayingSoundInstance>().Select(i => i.Sound));
			_game.Run(() => App.Director.FrameEnded += record);
			InGameDevToolsTests.PressOver(_game, _ship2, new IntVector2(0, 2), MouseButton.Left);
			_game.Frames(2);
			_game.Run(() => App.Director.FrameEnded -= record);
			Assert.Contains(_game.Run(() => GameApp.Rules.Game.GameGui.ErrorSound.Sounds[0]), _game.Run(() => heard.ToArray()));
			Assert.False(_game.Run(() => _ship2.Metadata.CrewSourceTargets.Contains(new PartSaveData(quarters.Part), new PartSaveData(hold))));
			Assert.Null(_game.Run(() => quarters.TargetedParts));
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
		}

		[Fact]
		public void TheMoveToolMovesFiveMetalToAnotherTileEjectsTheRestThroughTheAirlockAndMovesNoMoreThanATileHasRoomFor()
		{
			CollectNugget(_ship1);
			OpenToolbox(_ship1, () => Root.Gui.ShipGui.ResourcesButton);
			var tiles = _game.Run(() => FlexResourceGrid.GetAllOnShip(_ship1).SelectMany(g => g).ToArray());
			var full = _game.Run(() => tiles.OrderBy(t => t.Resources).Last());
			var empty = _game.Run(() => tiles.First(t => !t.HasResources && t.PreferredResourceType.Confirmed == null));
			int rest = _game.Run(() => full.Resources) - 5, total = _game.Run(() => _ship1.Resources.GetResourceTotal(Metal)), nuggets = _game.Run(() => Root.Sim.Nuggets.Count);
			// G takes up the move tool: a click picks the fullest tile up, and Shift and a click on an empty tile moves five there.
			Hud.Press(_game, ViKey.G);
			InGameDevToolsTests.PressOver(_game, _ship1, _game.Run(() => full.ShipCell), MouseButton.Left);
			InGameDevToolsTests.PressOver(_game, _ship1, _game.Run(() => empty.ShipCell), MouseButton.Left, ViKey.LeftShift);
			// Picked up again, Delete has the rest carried out of the airlock.
			InGameDevToolsTests.PressOver(_game, _ship1, _game.Run(() => full.ShipCell), MouseButton.Left);
			Hud.Press(_game, ViKey.Delete);
			Wait("five moved and the rest ejected", () => empty.Resources == 5 && full.Resources == 0
				&& _ship1.Resources.GetResourceTotal(Metal) == total - rest && Root.Sim.Nuggets.Count > nuggets, 90);

			// The hold set to metal with the metal row's tool (Shift: the whole hold) and filled up with Ctrl+Shift+V (the
			// creative restock); one tile emptied out of the airlock, five of another moved there, and all of a third moved
			// onto the tile with room for five: the crew carry five, and the rest stays where it was.
			var third = _game.Run(() => tiles.First(t => t != full && t != empty));
			_game.Run(() => Root.Gui.ShipGui.ResourcesToolbox.Descendants.OfType<Label>().Single(l => (l.TextProvider as Localization.KeyString)?.Key == "Resources/Metal")
				.ParentWidget!.Descendants.OfType<ListItem>().Single().PerformClick());
			InGameDevToolsTests.PressOver(_game, _ship1, _game.Run(() => full.ShipCell), MouseButton.Left, ViKey.LeftShift);
			Hud.Press(_game, ViKey.LeftControl, ViKey.LeftShift, ViKey.V);
			Wait("filled up", () => tiles.All(t => t.Resources == 20));
			Hud.Press(_game, ViKey.G);
			InGameDevToolsTests.PressOver(_game, _ship1, _game.Run(() => full.ShipCell), MouseButton.Left);
			Hud.Press(_game, ViKey.Delete);
			Wait("emptied", () => full.Resources == 0 && !_ship1.Resources.GetTransferJobs(false, true).Any(), 60);
			InGameDevToolsTests.PressOver(_game, _ship1, _game.Run(() => empty.ShipCell), MouseButton.Left);
			InGameDevToolsTests.PressOver(_game, _ship1, _game.Run(() => full.ShipCell), MouseButton.Left, ViKey.LeftShift);
			Wait("room for five", () => empty.Resources == 15 && full.Resources == 5 && !_ship1.Resources.GetTransferJobs(false, true).Any(), 60);
			InGameDevToolsTests.PressOver(_game, _ship1, _game.Run(() => third.ShipCell), MouseButton.Left);
			InGameDevToolsTests.PressOver(_game, _ship1, _game.Run(() => empty.ShipCell), MouseButton.Left);
			Wait("five moved onto the tile with room for five", () => empty.Resources == 20 && third.Resources == 15
				&& !_ship1.Resources.GetTransferJobs(false, true).Any() && _ship1.Crew.Assigned.All(c => c.CarriedResource.Quantity == 0), 60);
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
		}

		[Fact]
		public void AnEjectedNuggetThatDriftedIntoAnotherWorldCellIsPickedUpAgainForAConstruction()
		{
			CollectNugget(_ship1);
			OpenToolbox(_ship1, () => Root.Gui.ShipGui.ResourcesButton);
			var full = _game.Run(() => FlexResourceGrid.GetAllOnShip(_ship1).SelectMany(g => g).OrderBy(t => t.Resources).Last());
			int nuggets = _game.Run(() => Root.Sim.Nuggets.Count);
			// G picks the tile up, and Delete has its metal carried out of the airlock and thrown out.
			Hud.Press(_game, ViKey.G);
			InGameDevToolsTests.PressOver(_game, _ship1, _game.Run(() => full.ShipCell), MouseButton.Left);
			Hud.Press(_game, ViKey.Delete);
			Wait("ejected", () => Root.Sim.Nuggets.Count > nuggets, 90);
			var nugget = _game.Run(() => Root.Sim.Nuggets.Last());
			// Made at the ship's centre and thrown out of the airlock below it, it has left the world cell it was made in (y = 0 is a cells' edge).
			Wait("drifted", () => nugget.IsStatic);
			Assert.True(_game.Run(() => _ship1.WorldCenter.Y >= 0 && nugget.DetWorldLocation.Y < 0));
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
			try
			{
				// Armor laid beside the airlock without free build: the crew fetch the metal floating by.
				ShipJobs.SetFreeBuild(_game, false);
				ShipJobs.Select(_game, _ship1);
				_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
				ShipJobs.Place(_game, _ship1, "Hull", "Parts/Armor", new IntVector2(1, -1));
				_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = false);
				Wait("nugget picked up", () => nugget.Sim == null, 120);
				// The armor and the doors laid with it to the airlock and the cockpit, so that no construction goes on into the next test.
				Wait("armor built", () => !_ship1.ConstructionManager.HasAnyQueued, 120);
			}
			finally
			{
				ShipJobs.SetFreeBuild(_game, true);
			}
		}

		[Fact]
		public void TheSupplyToolSwitchesAFuelTanksSupplyOffAndCtrlZSwitchesItBackOn()
		{
			ShipJobs.Select(_game, _ship1);
			_game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			ShipJobs.Place(_game, _ship1, "Systems", "Parts/FuelTank", new IntVector2(2, 2));
			var tank = _game.Run(() => _ship1.Parts.Single(p => p.Rules.ID.ToString() == "garvetix.fuel_tank").Components.OfType<BaseResourceStorage>().Single());
			OpenToolbox(_ship1, () => Root.Gui.ShipGui.ResourcesButton);
			// T takes up the supply tool; a click on the tank switches its supply off, into the ship's metadata.
			Hud.Press(_game, ViKey.T);
			InGameDevToolsTests.PressOver(_game, _ship1, new IntVector2(3, 3), MouseButton.Left);
			Wait("supply off", () => !tank.SuppliesResources && _ship1.Metadata.ResourceSupplyToggles[(new PartSaveData(tank.Part), tank.Rules.ID)] == false);
			Hud.Press(_game, ViKey.LeftControl, ViKey.Z);
			Wait("supply on", () => tank.SuppliesResources);
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
		}

		[Fact]
		public void TheInterfaceSettingsShowTheOtherQuartersSquadsAndTheResourceCounts()
		{
			try
			{
				// The target tool, with no quarters picked, draws the squads of the ship's quarters only while the setting asks.
				OpenToolbox(_ship2, () => Root.Gui.ShipGui.CrewButton);
				Hud.Press(_game, ViKey.T);
				long shown = DrawsOfAFrame();
				_game.Run(() => Settings.ShowUnselectedCrewAssignment = false);
				Assert.True(DrawsOfAFrame() < shown);

				// The resources toolbox's rows show their counts only while the setting asks.
				OpenToolbox(_ship2, () => Root.Gui.ShipGui.ResourcesButton);
				Func<bool> countsShown = () => Root.Gui.ShipGui.ResourcesToolbox.Descendants.OfType<Label>().Any(l => l.Text.Contains(" / ") && l.SelfActive);
				Wait("counts shown", countsShown);
				_game.Run(() => Settings.ShowResourceCounts = false);
				Wait("counts hidden", () => !countsShown());
			}
			finally
			{
				_game.Run(() => Settings.ShowUnselectedCrewAssignment = Settings.ShowResourceCounts = true);
				_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
			}
		}
	}
}
