using System;
using System.Linq;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>
	/// A program in which the player play-tests the built-in Gunboat from the title screen's ship
	/// library, zoomed in so that its cells are some pixels wide.
	/// </summary>
	public sealed class CombatFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture();

		public CombatFixture()
		{
			Hud.PlayTest(Game, "Gunboat");
			for (int i = 0; i < 10; i++)
			{
				Game.Run(() => App.Input.Mouse.Scroll(1));
				Game.Frames(1);
			}
			Game.Frames(30);
		}

		public void Dispose() => Game.Dispose();
	}

	/// <summary>
	/// The ship card's commands and the weapons, given to built-in ships placed with the creative ships toolbox: attack,
	/// weapon targets, rotate, strafe, follow, direct control, halt, formations, control groups, flight direction,
	/// attack defaults.
	/// </summary>
	public class CombatTests : IClassFixture<CombatFixture>
	{
		readonly GameFixture _game;
		Vector2 _center;

		public CombatTests(CombatFixture fixture) => _game = fixture.Game;

		static GameRoot Root => Hud.Root;

		/// <summary>Removes every ship, puts no tool in hand, and notes the point of space in the middle of the screen.</summary>
		void Reset()
		{
			_game.Run(() =>
			{
				Root.Gui.StateSelectionManager.ClearSelected();
				Root.Gui.ShipGui.CloseOpenToolboxes();
				Root.Sim.PlayerInput.ClearSelectedParts();
				Root.NetManager.EnqueueInput(new Modes.Creative.MPInputs.MPDeleteObjectsInput(Root.Sim.Ships.ToList()));
			});
			_game.WaitFor(() => !Root.Sim.Ships.Any());
			_center = _game.Run(() => Root.Sim.Viewport.TransformScreenPointToWorld(new Vector2(800, 450)));
		}

		/// <summary>Selects the ship alone with a click on it.</summary>
		void Select(Ship ship) => Select(_game, ship);

		internal static void Select(GameFixture game, Ship ship)
		{
			game.Run(() => { Root.Gui.StateSelectionManager.ClearSelected(); Root.Sim.PlayerInput.ClearSelectedParts(); Root.Gui.ShipGui.CloseOpenToolboxes(); });
			Hud.Click(game, game.Run(() => Hud.ToScreen(ship.WorldCenter)));
			game.WaitFor(() => Root.Sim.PlayerInput.GetSingleSelectedShip() == ship);
		}

		Ship PlaceShip(string name, Vector2 offset, int player = 0) => PlaceShip(_game, name, _center + offset, player);

		/// <summary>
		/// Places a built-in ship with the creative ships toolbox at this point of space; one for another player gets that
		/// player with the creative ship menu's allegiance.
		/// </summary>
		internal static Ship PlaceShip(GameFixture game, string name, Vector2 at, int player = 0)
		{
			game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
			game.Run(() => Hud.ByTip<Button>("CreativeMode/ShipLibraryTip").PerformClick());
			game.Frames(2);
			game.Run(() => Root.Gui.FloatingWindows.Descendants.OfType<ShipFolderItem>().First(f => f.LibraryParams == ShipLibrary.BuiltIn).IsSelected = true);
			game.WaitFor(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.UserData is ShipFile f && f.ShipName == name));
			game.Run(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().First(i => i.UserData is ShipFile f && f.ShipName == name).IsSelected = true);
			int before = game.Run(() => Root.Sim.Ships.Count());
			Hud.Click(game, game.Run(() => Hud.ToScreen(at)));
			game.WaitFor(() => Root.Sim.Ships.Count() == before + 1);
			game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			var ship = game.Run(() => Root.Sim.Ships.Last());
			Assert.Equal(0, game.Run(() => ship.Metadata.PlayerIndex));
			if (player != 0)
			{
				Select(game, ship);
				game.Run(() =>
				{
					var menu = Root.Gui.ShipGui.ShipsCard.Menu;
					if (!menu.MenuBox.SelfActive)
						menu.PerformClick();
					var sub = menu.MenuBox.Children.OfType<MenuSubCategory>().Single(c => c.TextProvider is Localization.KeyString k && k.Key == "CreativeMode/ShipAllegiance");
					if (!sub.MenuBox.SelfActive)
						sub.PerformClick();
					Assert.True(sub.MenuBox.Children.OfType<MenuItem>().Single(i => i.Text == "Player " + (player + 1)).PerformClick());
				});
				game.WaitFor(() => ship.Metadata.PlayerIndex == player);
			}
			return ship;
		}

		Ship PlaceScout(Vector2 offset, int player = 0) => PlaceShip("Scout", offset, player);

		/// <summary>The formation button's box of formations, dropped open (once dropped it stays in the GUI root's drop targets).</summary>
		Game.Gui.FormationsBox OpenFormations()
		{
			if (!_game.Run(() => Root.Gui.DropTargets.OfType<Game.Gui.FormationsBox>().Any(b => b.IsActive)))
				_game.Run(() => Hud.ByTip<ImageButton>("Hud/FormationTip").PerformClick());
			_game.Frames(2);
			var box = _game.Run(() => Root.Gui.DropTargets.OfType<Game.Gui.FormationsBox>().Single());
			Assert.True(_game.Run(() => box.IsActive));
			return box;
		}

		/// <summary>Picks a command of the ship card by its tooltip.</summary>
		static void PickCommand(string tip) => Hud.ByTip<ImageListItem>(tip).IsSelected = true;

		/// <summary>Ctrl+click on a part of the ship (in cells) selects that part.</summary>
		Ships.Parts.Part SelectPart(Ship ship, Vector2 cell)
		{
			Select(ship);
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Control, true));
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(ship.TransformPointToWorld(cell))));
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Control, false));
			_game.WaitFor(() => Root.Sim.PlayerInput.SelectedParts.Count == 1);
			return _game.Run(() => Root.Sim.PlayerInput.SelectedParts.Single());
		}

		/// <summary>A Scout's cannon (its part at cell (1, -2), two cells long).</summary>
		static readonly Vector2 CannonCell = new Vector2(1.5f, -1);

		[Fact]
		public void AnAttackOrderFiresTheWeaponsWhoseShellsDamageAndDestroyTheEnemysParts()
		{
			Reset();
			// A Gunboat (four cannons ahead) below an enemy Scout, about as far apart as the cannons reach.
			var ship = PlaceShip("Gunboat", new Vector2(0, 37));
			var enemy = PlaceScout(new Vector2(0, -37), 2);
			int parts = _game.Run(() => enemy.Parts.Count);
			int health = _game.Run(() => enemy.Parts.Sum(p => p.Health));
			Select(ship);
			_game.Run(() => PickCommand("Hud/AttackTip"));
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(enemy.WorldCenter)));
			_game.WaitFor(() => ship.Commands.CurDisplayedCommand is Ships.Commands.AttackCommand a && a.Target == enemy);
			// The cannons fire; their shells fly and hit the enemy's parts, and the parts whose health runs out go.
			_game.WaitFor(() => Root.Sim.Bullets.Any(), TimeSpan.FromSeconds(60));
			_game.WaitFor(() => enemy.Parts.Sum(p => p.Health) < health, TimeSpan.FromSeconds(60));
			_game.WaitFor(() => enemy.Parts.Count < parts, TimeSpan.FromSeconds(60));
		}

		[Fact]
		public void AnAttackOrderFromBeyondTheCannonsReachHoldsTheShipWithinIt()
		{
			Reset();
			// A Gunboat and an enemy Scout farther apart than the cannons reach.
			var ship = PlaceShip("Gunboat", new Vector2(-70, 0));
			var enemy = PlaceScout(new Vector2(70, 0), 2);
			Select(ship);
			_game.Run(() => PickCommand("Hud/AttackTip"));
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(enemy.WorldCenter)));
			_game.WaitFor(() => ship.Commands.CurDisplayedCommand is Ships.Commands.AttackCommand a && a.Target == enemy);
			// The distance it takes from the enemy (from center to center) lets its cannons reach from its hull.
			float reach = _game.Run(() => ship.Parts.BoundingRadius + ship.Weapons.Max(w => w.GetStandardRange()));
			Assert.InRange(_game.Run(() => ((Ships.Commands.AttackCommand)ship.Commands.CurDisplayedCommand!).FollowRadius!.Value), 0, reach);
		}

		[Fact]
		public void AMoveOrderBringsAScoutWithOnlyRearThrustersToItsPointWhereItStops()
		{
			Reset();
			var ship = PlaceScout(new Vector2(0, 20));
			Select(ship);
			var point = _game.Run(() => ship.WorldCenter + ship.WorldFlightDirection.Vector * 40);
			_game.Run(() => PickCommand("Hud/MoveTip"));
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(point)));
			_game.WaitFor(() => ship.Commands.CurDisplayedCommand is Ships.Commands.MoveCommand);
			// It turns round to brake (it has no thrust ahead), and comes to rest within its size of the point.
			bool Stopped() => ship.WorldCenter.DistanceTo(point) < ship.WorldBoundingRadius * 2 && ship.Physics.Body.LinearVelocity.Length() < 0.5f;
			_game.WaitFor(Stopped, TimeSpan.FromSeconds(120));
			var at = _game.Run(() => Root.Sim.LogicalTime);
			_game.WaitFor(() => Root.Sim.LogicalTime > at + 5);
			Assert.True(_game.Run(Stopped));
		}

		[Fact]
		public void QueuedMoveOrdersTakeAScoutThroughEachPointToTheLast()
		{
			Reset();
			var ship = PlaceScout(new Vector2(0, 20));
			Select(ship);
			var start = _game.Run(() => ship.WorldCenter);
			var ahead = _game.Run(() => ship.WorldFlightDirection.Vector);
			var points = new[] { start + ahead * 30, start + ahead * 30 + ahead.RotateAroundOrigin(Mathx.PI / 2) * 25, start };
			// The move tool, and a click at each point with Shift held, which queues each after the last.
			_game.Run(() => PickCommand("Hud/MoveTip"));
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.LeftShift, true));
			foreach (var point in points)
				Hud.Click(_game, _game.Run(() => Hud.ToScreen(point)));
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.LeftShift, false));
			_game.WaitFor(() => ship.Commands.ConfirmedCount == 3);
			// Each order ends as the ship reaches its point, and it comes to rest at the last.
			_game.WaitFor(() => ship.Commands.ConfirmedCount == 1, TimeSpan.FromSeconds(150));
			_game.WaitFor(() => ship.WorldCenter.DistanceTo(start) < ship.WorldBoundingRadius && ship.Physics.Body.LinearVelocity.Length() < 0.5f, TimeSpan.FromSeconds(150));
		}

		[Fact]
		public void TheTargetToolAimsTheSelectedWeaponsAtAPartAndHaltClearsTheTargets()
		{
			Reset();
			var ship = PlaceScout(new Vector2(0, 20));
			var enemy = PlaceScout(new Vector2(0, -20), 2);
			var cannon = SelectPart(ship, CannonCell);
			var weapon = _game.Run(() => Ships.Parts.Weapons.Weapon.GetAllOnPart(cannon).Single());
			var target = _game.Run(() => enemy.Parts.OrderBy(p => p.WorldCenter.DistanceTo(enemy.WorldCenter)).First());
			// The parts card's target tool, by its hotkey, then a click on the part.
			Hud.Press(_game, ViKey.T);
			Assert.IsType<Game.SelectionStates.TargetWeaponsState>(_game.Run(() => Root.Gui.GetSelectionState(false)));
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(target.WorldCenter)));
			_game.WaitFor(() => weapon.ExplicitTargets.CurDisplayedTarget?.Target == target);

			// Halt (its hotkey) with the ship selected clears the weapons' targets.
			Select(ship);
			Hud.Press(_game, ViKey.H);
			_game.WaitFor(() => weapon.ExplicitTargets.CurDisplayedTarget == null);
		}

		[Fact]
		public void WithTheirAutoTargetOffTheCannonsFireOnlyAtTheirTargetPart()
		{
			Reset();
			var ship = PlaceShip("Gunboat", new Vector2(0, 15));
			var cannons = _game.Run(() => ship.Parts.Where(p => p.Rules.ID.ToString() == "garvetix.cannon").ToList());
			var fired = new System.Collections.Generic.HashSet<Ships.Parts.Part>();
			_game.Run(() => { foreach (var c in cannons) Ships.Parts.Weapons.Weapon.GetAllOnPart(c).Single().Triggered += (s, e) => fired.Add(c); });
			// All its parts selected (Ctrl+Shift+A): the parts card's auto-target switch turns the four cannons' off.
			Select(ship);
			Hud.Press(_game, ViKey.Control, ViKey.Shift, ViKey.A);
			_game.WaitFor(() => Root.Sim.PlayerInput.SelectedParts.Count == ship.Parts.Count);
			_game.Run(() => Hud.ByTip<Button>("PartCommands/CannonAutoTargetOnTip").PerformClick());
			_game.WaitFor(() => cannons.All(c => !c.GetComponent<Ships.Parts.IPartComponentToggle>(new Data.ID<Ships.Parts.PartComponentRules>("AutoTarget")).IsToggleOn));

			// An enemy Scout ahead, in the cannons' line: with no target they hold fire.
			var enemy = PlaceScout(new Vector2(0, -15), 2);
			var at = _game.Run(() => Root.Sim.LogicalTime);
			_game.WaitFor(() => Root.Sim.LogicalTime > at + 3);
			Assert.Empty(_game.Run(() => fired.ToList()));

			// Its FTL drive (two cells wide), set as their target with the target tool (T): they fire and hit it.
			var drive = _game.Run(() => enemy.Parts.Single(p => p.Rules.ID.ToString() == "garvetix.ftl_drive"));
			int health = _game.Run(() => drive.Health);
			Select(ship);
			Hud.Press(_game, ViKey.Control, ViKey.Shift, ViKey.A);
			Hud.Press(_game, ViKey.T);
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(drive.WorldCenter)));
			_game.WaitFor(() => drive.Health < health, TimeSpan.FromSeconds(60));
			// Only the two middle cannons, whose line meets the drive first; the outer two's meets the Scout's thrusters.
			_game.Run(() => Assert.Equal(cannons.Where(c => Math.Abs(c.WorldCenter.X - drive.WorldCenter.X) < 1), cannons.Where(fired.Contains)));
		}

		[Fact]
		public void RotateTurnsTheShipToFaceThePointClicked()
		{
			Reset();
			var ship = PlaceScout(Vector2.Zero);
			Select(ship);
			Hud.Press(_game, ViKey.R);
			Assert.IsType<Game.SelectionStates.RotateCommandState>(_game.Run(() => Root.Gui.GetSelectionState(false)));
			// A point ahead and to the side: it turns its flight direction to it.
			var point = _game.Run(() => ship.WorldCenter + (ship.WorldFlightDirection + (float)Angle.Ninety / 2).Vector * 20);
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(point)));
			_game.WaitFor(() => ship.Commands.CurDisplayedCommand is Ships.Commands.MoveCommand);
			_game.WaitFor(() => Math.Abs(ship.WorldFlightDirection.AngleTo(ship.WorldCenter.DirectionTo(point)).Degrees) < 10, TimeSpan.FromSeconds(90));
		}

		[Fact]
		public void StrafeFliesTowardThePointKeepingTheHeading()
		{
			Reset();
			var ship = PlaceScout(Vector2.Zero);
			Select(ship);
			var heading = _game.Run(() => ship.DetRotation);
			var start = _game.Run(() => ship.WorldCenter);
			var forward = _game.Run(() => ship.WorldFlightDirection.Vector);
			_game.Run(() => PickCommand("Hud/StrafeTip"));
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(start + forward * 30)));
			_game.WaitFor(() => ship.Commands.CurDisplayedCommand is Ships.Commands.MoveCommand m && m.Rotation is Direction r && Math.Abs(r.AngleTo(heading).Degrees) < 0.1f);
			_game.WaitFor(() => Vector2.Dot(ship.WorldCenter - start, forward) > 5, TimeSpan.FromSeconds(60));
			Assert.True(_game.Run(() => Math.Abs(heading.AngleTo(ship.DetRotation).Degrees)) < 10);
		}

		[Fact]
		public void TheMoveToolOnAFriendlyShipFollowsIt()
		{
			Reset();
			var ship = PlaceScout(new Vector2(0, 30));
			var friend = PlaceScout(new Vector2(0, -30));
			float distance = _game.Run(() => ship.WorldCenter.DistanceTo(friend.WorldCenter));
			Select(ship);
			_game.Run(() => PickCommand("Hud/MoveTip"));
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(friend.WorldCenter)));
			_game.WaitFor(() => ship.Commands.CurDisplayedCommand is Ships.Commands.FollowCommand f && f.Target == friend);
			// It flies toward the ship it follows, to its follow distance.
			float radius = _game.Run(() => ((Ships.Commands.FollowCommand)ship.Commands.CurDisplayedCommand!).FollowRadius!.Value);
			Assert.True(radius < distance - 10);
			_game.WaitFor(() => ship.WorldCenter.DistanceTo(friend.WorldCenter) < distance - 5, TimeSpan.FromSeconds(60));
		}

		[Fact]
		public void DirectControlFliesTheShipWithTheKeysAndFiresTheBoundWeapons()
		{
			Reset();
			var ship = PlaceScout(Vector2.Zero);
			// The cannon bound to the first fire key (the left mouse button), from the parts card's menu.
			var cannon = SelectPart(ship, CannonCell);
			var weapon = _game.Run(() => Ships.Parts.Weapons.Weapon.GetAllOnPart(cannon).Single());
			_game.Run(() =>
			{
				var menu = Root.Gui.ShipGui.PartsCard.Menu;
				if (!menu.IsMenuOpen)
					menu.PerformClick();
				foreach (var sub in menu.MenuBox.Descendants.OfType<MenuSubCategory>())
					if (!sub.IsMenuOpen)
						sub.PerformClick();
				Assert.True(menu.MenuBox.Descendants.OfType<Button>().Single(b => b.TextProvider is Localization.FormattedKeyString f && f.Key == "Hud/WeaponBindingFmt" && f.Args[0].Equals(1)).PerformClick());
			});
			_game.WaitFor(() => weapon.DirectControlBinding == 0);
			Select(ship);
			var start = _game.Run(() => ship.WorldCenter);
			Hud.Press(_game, ViKey.Control, ViKey.D);
			_game.WaitFor(() => Root.Gui.GetSelectionState(false) is Game.SelectionStates.DirectControlState);
			_game.WaitFor(() => ship.Commands.CurDisplayedCommand is Ships.Commands.DirectControlCommand);
			var forward = _game.Run(() => ship.WorldFlightDirection.Vector);
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.W, true));
			_game.WaitFor(() => Vector2.Dot(ship.WorldCenter - start, forward) > 3, TimeSpan.FromSeconds(60));
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.W, false));
			// The left button held, over space ahead, fires the cannon.
			_game.Run(() => App.Input.Mouse.MoveTo((IntVector2)Hud.ToScreen(ship.WorldCenter + forward * 20)));
			_game.Frames(2);
			_game.Run(() => App.Input.Mouse.SetButtonDown(MouseButton.Left, true));
			_game.WaitFor(() => Root.Sim.Bullets.Any(b => b.SourceShip == ship));
			_game.Run(() => App.Input.Mouse.SetButtonDown(MouseButton.Left, false));
			// Its shells, which hit nothing in empty space, die once they have flown their range.
			_game.WaitFor(() => !Root.Sim.Bullets.Any(b => b.SourceShip == ship));
			// The button again ends it.
			_game.Run(() => Root.Gui.ShipGui.ShipsCard.DirectControlBtn.PerformClick());
			_game.WaitFor(() => !(ship.Commands.CurDisplayedCommand is Ships.Commands.DirectControlCommand));
		}

		[Fact]
		public void HaltCancelsTheShipsOrders()
		{
			Reset();
			var ship = PlaceScout(Vector2.Zero);
			Select(ship);
			_game.Run(() => PickCommand("Hud/MoveTip"));
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(ship.WorldCenter + new Vector2(0, 30))));
			_game.WaitFor(() => ship.Commands.CurDisplayedCommand is Ships.Commands.MoveCommand);
			_game.Run(() => Hud.ByTip<ImageButton>("Hud/HaltTip").PerformClick());
			_game.WaitFor(() => ship.Commands.CurDisplayedCommand == null);
		}

		[Fact]
		public void ControlGroupsAreMadeAndSelectedWithTheirKeys()
		{
			Reset();
			var ship = PlaceScout(Vector2.Zero);
			Select(ship);
			Hud.Press(_game, ViKey.Control, ViKey.F1);
			_game.Run(() => Root.Sim.PlayerInput.ClearSelectedShips());
			_game.Frames(2);
			Hud.Press(_game, ViKey.F1);
			_game.WaitFor(() => Root.Sim.PlayerInput.GetSingleSelectedShip() == ship);
			// Alt+F1 takes it out of the group again: F1 then selects nothing.
			Hud.Press(_game, ViKey.Alt, ViKey.F1);
			_game.Run(() => Root.Sim.PlayerInput.ClearSelectedShips());
			_game.Frames(2);
			Hud.Press(_game, ViKey.F1);
			Assert.Empty(_game.Run(() => Root.Sim.PlayerInput.SelectedShips.ToArray()));
		}

		[Fact]
		public void TheFlightDirectionMenuSetsTheShipsForward()
		{
			Reset();
			var ship = PlaceScout(Vector2.Zero);
			Select(ship);
			// The chooser's arrows, in the card menu's Flight Direction: the fourth is Right, the second Up.
			ListItem Arrow(int index)
			{
				var card = Root.Gui.ShipGui.ShipsCard;
				if (!card.Menu.MenuBox.SelfActive)
					card.Menu.PerformClick();
				if (!card.ShipDirectionMenu.MenuBox.SelfActive)
					card.ShipDirectionMenu.PerformClick();
				return card.ShipDirectionMenu.MenuBox.Descendants.OfType<Game.Gui.ShipDirectionChooser>().Single().Children.OfType<ListItem>().ElementAt(index);
			}
			_game.Run(() => Assert.True(Arrow(3).PerformClick()));
			_game.WaitFor(() => ship.Metadata.FlightDirection.Confirmed == ShipFlightDirection.Right);
			_game.Run(() => Assert.True(Arrow(1).PerformClick()));
			_game.WaitFor(() => ship.Metadata.FlightDirection.Confirmed == ShipFlightDirection.Up);
		}

		/// <summary>Selects the first ship with a click and adds the second with a Shift+click.</summary>
		void SelectBoth(Ship first, Ship second)
		{
			Select(first);
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Shift, true));
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(second.WorldCenter)));
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Shift, false));
			_game.WaitFor(() => Root.Sim.PlayerInput.SelectedShips.Count == 2);
		}

		/// <summary>How many of the ships follow a formation's lead.</summary>
		static int InFormation(params Ship[] ships) => ships.Count(s => s.Commands.CurDisplayedCommand is Ships.Commands.FollowCommand { IsFormation: true });

		[Fact]
		public void AFormationLinesUpTheSelectedShipsBehindTheirLead()
		{
			Reset();
			var first = PlaceScout(new Vector2(-30, 0));
			var second = PlaceScout(new Vector2(30, 0));
			SelectBoth(first, second);
			// The formation button drops the formations box; its first button makes the line.
			var box = OpenFormations();
			_game.Run(() => box.Children.OfType<ImageButton>().First().PerformClick());
			_game.WaitFor(() => InFormation(first, second) == 1);
			// Cancel in the box ends the formation.
			_game.Run(() => box.Descendants.OfType<ImageButton>().Single(b => b.ToolTips.TextProvider is Localization.KeyString k && k.Key == "Formations/CancelTip").PerformClick());
			_game.WaitFor(() => InFormation(first, second) == 0);
		}

		[Fact]
		public void ACustomFormationIsSavedAndMadeAgain()
		{
			Reset();
			// Side by side: the ships near each other are the ones lined up.
			var first = PlaceScout(new Vector2(-5, 0));
			var second = PlaceScout(new Vector2(5, 0));
			SelectBoth(first, second);
			var box = OpenFormations();
			// The expander shows the custom slots; Save keeps the ships' places in the slot and lines them up.
			_game.Run(() => Assert.True(box.Descendants.OfType<ToggleButton>().Single(b => b.ToolTips.TextProvider is Localization.KeyString k && k.Key == "Formations/CustomFormationsTip").PerformClick()));
			_game.Frames(2);
			_game.Run(() => Assert.True(TestWidgets.FindButton(box, "Formations/Save").PerformClick()));
			Assert.True(_game.Run(() => Root.LocalPlayerMemory.CustomFormations.ContainsKey(0)));
			_game.WaitFor(() => InFormation(first, second) == 1);

			// Cancelled, the ships leave the formation; the slot's letter makes it again.
			_game.Run(() => box.Descendants.OfType<ImageButton>().Single(b => b.ToolTips.TextProvider is Localization.KeyString k && k.Key == "Formations/CancelTip").PerformClick());
			_game.WaitFor(() => InFormation(first, second) == 0);
			OpenFormations();
			_game.Run(() => Assert.True(TestWidgets.FindButton(box, "Formations/A").PerformClick()));
			_game.WaitFor(() => InFormation(first, second) == 1);
		}

		[Fact]
		public void TheShipMenuSavesAndResetsTheAttackDefaults()
		{
			Reset();
			var ship = PlaceScout(new Vector2(0, 20));
			var enemy = PlaceScout(new Vector2(0, -20), 2);
			Select(ship);
			_game.Run(() => PickCommand("Hud/AttackTip"));
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(enemy.WorldCenter)));
			_game.WaitFor(() => ship.Commands.CurDisplayedCommand is Ships.Commands.AttackCommand);
			void ClickMenu(string key) => _game.Run(() =>
			{
				var menu = Root.Gui.ShipGui.ShipsCard.Menu;
				if (!menu.MenuBox.SelfActive)
					menu.PerformClick();
				Assert.True(TestWidgets.FindButton(menu.MenuBox, key).PerformClick());
			});
			// Save Defaults keeps the last attack's radius for the ship's next attacks; Reset Defaults forgets it.
			ClickMenu("Hud/SaveDefaults");
			_game.WaitFor(() => ship.Metadata.DefaultAttackRadius.Confirmed != null);
			ClickMenu("Hud/ResetDefaults");
			_game.WaitFor(() => ship.Metadata.DefaultAttackRadius.Confirmed == null);
		}

		[Fact]
		public void AForcedDefaultAttackRadiusOrRotationForAShipThatIsGoneDoesNothing()
		{
			Reset();
			var ship = PlaceScout(new Vector2(0, 20));
			// Written as a multiplayer game sends them; the ship is removed before they are read back.
			var serializer = _game.Run(() => (Halfling.Serialization.Binary.BinarySerializer)typeof(Game.Multiplayer.NetManager)
				.GetMethod("CreateSerializer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(Root.NetManager, null)!);
			var sent = _game.Run(() => new Game.Multiplayer.MPInput[] { new Game.Multiplayer.MPInputs.MPSetDefaultAttackRadiusInput(ship, 100), new Game.Multiplayer.MPInputs.MPSetDefaultAttackRotationInput(ship, null) }
				.Select(input => { var stream = new System.IO.MemoryStream(); serializer.Write(new System.IO.BinaryWriter(stream), input, typeof(Game.Multiplayer.MPInput)); return stream.ToArray(); }).ToArray());
			Reset();
			_game.Run(() =>
			{
				foreach (var bytes in sent)
				{
					using var input = serializer.Read<Game.Multiplayer.MPInput>(new System.IO.BinaryReader(new System.IO.MemoryStream(bytes)));
					Assert.Null(input.GetType().GetProperty("Ship")!.GetValue(input));
					input.Execute(Root, Root.LocalPlayerIndex, Root.NetManager.LocalPlayerID, force: true);
				}
			});
		}
	}
}
