using System;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui.Build;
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
	/// <summary>
	/// A creative game started from the title screen, in which the player has built a ship with the
	/// build toolbox: a cockpit, crew quarters, a fuel tank, an FTL drive, two thrusters and a cannon.
	/// </summary>
	public sealed class ShipGameFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture();
		internal Ship Ship { get; }

		public ShipGameFixture()
		{
			var game = Game;
			game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			game.Run(() => TestWidgets.FindButton(((TitleScreen)App.Director.PeekState()!).RootWidget, "TitleScreen/NewGame").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is NewGameDialog);
			game.Run(() => TestWidgets.FindButton(((NewGameDialog)App.Director.PeekState()!).RootWidget, "CreativeModeConfig/Name").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is NewGameConfigDialog);
			game.Run(() => TestWidgets.FindButton(((NewGameConfigDialog)App.Director.PeekState()!).RootWidget, "NewGame/Start").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameRoot);
			// Zoomed in, so that a cell of a ship is some pixels wide.
			for (int i = 0; i < 10; i++)
			{
				game.Run(() => App.Input.Mouse.Scroll(1));
				game.Frames(1);
			}
			game.Frames(30);
			Ship = ShipJobs.NewShip(game, new Vector2(800, 450));
			ShipJobs.Place(game, Ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			ShipJobs.Place(game, Ship, "Systems", "Parts/CrewQuarters", new IntVector2(2, 0));
			ShipJobs.Place(game, Ship, "Systems", "Parts/FuelTank", new IntVector2(0, 2));
			ShipJobs.Place(game, Ship, "Systems", "Parts/FtlDrive", new IntVector2(2, 2));
			ShipJobs.Place(game, Ship, "Systems", "Parts/Thruster", new IntVector2(0, 4));
			ShipJobs.Place(game, Ship, "Systems", "Parts/Thruster", new IntVector2(3, 4));
			ShipJobs.Place(game, Ship, "Weapons", "Parts/Cannon", new IntVector2(1, -2));
			// Thrusters turned round, to brake (the part held keeps its turn for the second).
			ShipJobs.Place(game, Ship, "Systems", "Parts/Thruster", new IntVector2(0, -2), 2);
			ShipJobs.Place(game, Ship, "Systems", "Parts/Thruster", new IntVector2(3, -2));
			game.Run(() => ShipJobs.Root.Gui.ShipGui.BuildButton.IsSelected = false);
			game.Frames(5);
		}

		public void Dispose() => Game.Dispose();
	}

	/// <summary>What a player does with ships: the mouse on the game's screen and the widgets of its GUI.</summary>
	static class ShipJobs
	{
		public static GameRoot Root => (GameRoot)App.Director.States.Last(s => s is GameRoot);

		/// <summary>The widget of the game's GUI whose tooltip has this key.</summary>
		public static T ByTip<T>(string key) where T : Widget
			=> Root.Gui.RootWidget.Descendants.OfType<T>().First(w => w.ToolTips.TextProvider is Localization.KeyString k && k.Key == key
				|| w.ToolTips.TextProvider is Localization.FormattedKeyString f && f.Key == key);

		public static Vector2 ToScreen(Vector2 world) => Root.Sim.Viewport.TransformScreenPointFromWorld(world);

		/// <summary>The point of the screen at a point of a ship, in cells.</summary>
		public static Vector2 AtCell(GameFixture game, Ship ship, Vector2 cell) => game.Run(() => ToScreen(ship.TransformPointToWorld(cell)));

		public static void Click(GameFixture game, Vector2 at, MouseButton button = MouseButton.Left)
		{
			game.Run(() => App.Input.Mouse.MoveTo((IntVector2)at));
			game.Frames(2);
			game.Run(() => App.Input.Mouse.SetButtonDown(button, true));
			game.Frames(2);
			game.Run(() => App.Input.Mouse.SetButtonDown(button, false));
			game.Frames(2);
		}

		/// <summary>The new ship button, then a click in space: the ship started there, with its build toolbox open.</summary>
		public static Ship NewShip(GameFixture game, Vector2 at)
		{
			int before = game.Run(() => Root.Sim.Ships.Count());
			game.Run(() => ByTip<ImageListItem>("Hud/NewShipTip").IsSelected = true);
			Click(game, at);
			game.WaitFor(() => Root.Sim.Ships.Count() == before + 1 && Root.Gui.ShipGui.BuildToolbox.SelfActive);
			return game.Run(() => Root.Sim.Ships.Last());
		}

		public static void RightClick(GameFixture game, Vector2 at) => Click(game, at, MouseButton.Right);

		/// <summary>In the open ship library dialog, the built-in ship of this name, loaded.</summary>
		public static void LoadBuiltInShip(GameFixture game, string name)
		{
			game.WaitFor(() => App.Director.PeekState() is ShipLibraryDialog);
			game.Run(() => ((ShipLibraryDialog)App.Director.PeekState()!).RootWidget.Descendants.OfType<ShipFolderItem>().Single(f => f.LibraryParams == ShipLibrary.BuiltIn).PerformClick());
			game.WaitFor(() => ((ShipLibraryDialog)App.Director.PeekState()!).RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.Text == name));
			game.Run(() =>
			{
				var dialog = (ShipLibraryDialog)App.Director.PeekState()!;
				dialog.RootWidget.Descendants.OfType<ImageListItem>().Single(i => i.Text == name).PerformClick();
				TestWidgets.FindButton(dialog.RootWidget, "ShipLibrary/OkayLoad").PerformClick();
			});
			game.WaitFor(() => App.Director.PeekState() is GameRoot);
			game.Frames(2);
		}

		/// <summary>Sets the creative menu's free-build toggle, with a click if it is not as asked.</summary>
		public static void SetFreeBuild(GameFixture game, bool on)
		{
			var mode = game.Run(() => (Modes.Creative.CreativeGameModeManager)Root.Mode);
			if (game.Run(() => mode.ConstructionMode == Modes.ConstructionMode.InstantCredits) == on)
				return;
			var menu = game.Run(() => Root.Gui.MenuBar.Children.OfType<MenuCategory>().Single(m => m.MenuBox.Children.OfType<Modes.Creative.Gui.PlayAsMenu>().Any()));
			game.Run(() => { if (!menu.MenuBox.SelfActive) menu.PerformClick(); TestWidgets.FindButton(menu.MenuBox, "CreativeMode/FreeBuild").PerformClick(); });
			game.WaitFor(() => (mode.ConstructionMode == Modes.ConstructionMode.InstantCredits) == on);
		}

		/// <summary>A click on the ship, with no tool in hand, selects it alone.</summary>
		public static void Select(GameFixture game, Ship ship)
		{
			game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
			// The middle of a part: the ship's location is a corner of its cells, which may be on its edge.
			var at = game.Run(() => ToScreen(ship.TransformPointToWorld(((Rect)ship.Parts[0].PhysicalRect).Center)));
			RightClick(game, at);
			Click(game, at);
			game.WaitFor(() => Root.Sim.PlayerInput.GetSingleSelectedShip() == ship);
		}

		public static string[] Parts(Ship ship) => ship.Parts.Select(p => p.Rules.ID + "@" + p.Location).OrderBy(s => s).ToArray();

		public static string[] Blueprints(Ship ship) => ship.BlueprintParts.Select(p => p.Rules.ID + "@" + p.Location).OrderBy(s => s).ToArray();

		/// <summary>Picks a part of a group of the build toolbox's palette and clicks where its top left cell goes.</summary>
		public static void Place(GameFixture game, Ship ship, string group, string part, IntVector2 cell, int quarterTurns = 0)
		{
			game.Run(() => Root.Gui.ShipGui.BuildToolbox.Descendants.OfType<ListItem>().First(l => (l.TextProvider as Localization.KeyString)?.Key == "EditorGroups/" + group).IsSelected = true);
			var item = game.Run(() => ByTip<ImageListItem>(part));
			game.Run(() => item.IsSelected = true);
			for (int i = 0; i < quarterTurns; i++)
			{
				// The rotate key turns the part held.
				game.Run(() => App.Input.Keyboard.SetKeyDown(ViKey.Period, true));
				game.Frames(2);
				game.Run(() => App.Input.Keyboard.SetKeyDown(ViKey.Period, false));
				game.Frames(2);
			}
			var size = game.Run(() => ((Ships.Parts.PartRules)item.UserData!).Size);
			if (quarterTurns % 2 == 1)
				size = new IntVector2(size.Y, size.X);
			// The part is laid centred on the cursor.
			Click(game, AtCell(game, ship, (Vector2)cell + (Vector2)size / 2));
		}
	}

	public class ShipJobsTests : IClassFixture<ShipGameFixture>
	{
		readonly GameFixture _game;
		readonly Ship _ship;

		public ShipJobsTests(ShipGameFixture fixture)
		{
			_game = fixture.Game;
			_ship = fixture.Ship;
		}

		[Fact]
		public void TheBuildToolboxBuildsTheNewShipAtOnceInFreeBuild()
		{
			Assert.Equal(new[] { "garvetix.cannon@(1, -2)", "garvetix.cockpit@(0, 0)", "garvetix.crew_quarters@(2, 0)", "garvetix.ftl_drive@(2, 2)",
				"garvetix.fuel_tank@(0, 2)", "garvetix.thruster@(0, -2)", "garvetix.thruster@(0, 4)", "garvetix.thruster@(3, -2)", "garvetix.thruster@(3, 4)" }, _game.Run(() => ShipJobs.Parts(_ship)));
			Assert.Equal(ShipJobs.Parts(_ship), _game.Run(() => ShipJobs.Blueprints(_ship)));
			// Doors were laid by themselves between the walled rooms.
			Assert.True(_game.Run(() => _ship.Doors.Count()) > 0);
		}

		[Fact]
		public void BlueprintsAreBuiltAllAtOnceOrCancelled()
		{
			var ship = ShipJobs.NewShip(_game, new Vector2(250, 350));
			ShipJobs.Place(_game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			_game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/BlueprintsTip").PerformClick());
			ShipJobs.Place(_game, ship, "Hull", "Parts/Armor", new IntVector2(-1, 0));
			Assert.Equal(new[] { "garvetix.cockpit@(0, 0)" }, _game.Run(() => ShipJobs.Parts(ship)));
			Assert.Equal(new[] { "garvetix.armor@(-1, 0)", "garvetix.cockpit@(0, 0)" }, _game.Run(() => ShipJobs.Blueprints(ship)));

			// Build all: the blueprints become parts.
			_game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/ConstructTip").PerformClick());
			_game.WaitFor(() => ShipJobs.Parts(ship).Length == 2);

			// Cancel: the blueprints go back to what is built.
			ShipJobs.Place(_game, ship, "Hull", "Parts/Armor", new IntVector2(-1, 1));
			Assert.Equal(3, _game.Run(() => ship.BlueprintParts.Count()));
			_game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/CancelAllTip").PerformClick());
			_game.WaitFor(() => ShipJobs.Blueprints(ship).SequenceEqual(ShipJobs.Parts(ship)));
			_game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/BlueprintsTip").PerformClick());
		}

		[Fact]
		public void MirrorLaysTheMirroredPartAndTheEraserTakesAPartAway()
		{
			var ship = ShipJobs.NewShip(_game, new Vector2(1350, 350));
			ShipJobs.Place(_game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			_game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/MirrorTip").PerformClick());
			ShipJobs.Place(_game, ship, "Hull", "Parts/Armor", new IntVector2(-1, 0));
			_game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/MirrorTip").PerformClick());
			Assert.Equal(new[] { "garvetix.armor@(-1, 0)", "garvetix.armor@(2, 0)", "garvetix.cockpit@(0, 0)" }, _game.Run(() => ShipJobs.Parts(ship)));

			_game.Run(() => ShipJobs.ByTip<ImageListItem>("BuildBox/EraseTip").IsSelected = true);
			ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, new Vector2(2.5f, 0.5f)));
			_game.WaitFor(() => ShipJobs.Parts(ship).Length == 2);
			Assert.Equal(new[] { "garvetix.armor@(-1, 0)", "garvetix.cockpit@(0, 0)" }, _game.Run(() => ShipJobs.Parts(ship)));
		}

		[Fact]
		public void AScoutsCrewManItsCockpitAndCannonAndStayThere()
		{
			// A Scout placed with the creative ships toolbox: its two crew go to its cockpit and its cannon and stand there.
			var scout = CombatTests.PlaceShip(_game, "Scout", _game.Run(() => ShipJobs.Root.Sim.Viewport.TransformScreenPointToWorld(new Vector2(1300, 750))));
			var posts = _game.Run(() => scout.Parts.Where(p => p.Rules.ID.ToString() is "garvetix.cockpit" or "garvetix.cannon").Select(p => p.Components.OfType<Ships.Parts.Crew.PartCrew>().Single()).ToArray());
			Assert.Equal(2, posts.Length);
			Func<bool> manned = () => posts.All(post => post.IsToggleOn && scout.Crew.Assigned.Any(c => c.Job?.Part == post.Part && c.ShipCrew?.CurrentPart == post.Part));
			_game.WaitFor(manned);
			_game.Frames(120);
			Assert.True(_game.Run(manned));
		}

		[Fact]
		public void ACannonCutOffFromAScoutBecomesAShipWithTheCrewMemberManningIt()
		{
			// A Scout whose crew member stands at its cannon; the cockpit, which joins the cannon to the rest, picked with
			// Ctrl and destroyed with the creative part menu.
			var scout = CombatTests.PlaceShip(_game, "Scout", _game.Run(() => ShipJobs.Root.Sim.Viewport.TransformScreenPointToWorld(new Vector2(800, 750))));
			var cannon = _game.Run(() => scout.Parts.Single(p => p.Rules.ID.ToString() == "garvetix.cannon"));
			_game.WaitFor(() => cannon.CrewPresent?.Count == 1);
			var crew = _game.Run(() => cannon.CrewPresent![0]);
			ShipJobs.Select(_game, scout);
			var at = ShipJobs.AtCell(_game, scout, new Vector2(2, 1));
			CreativeToolsTests.Drag(_game, at, at, MouseButton.Left, ViKey.Control);
			_game.Run(() =>
			{
				var menu = ShipJobs.Root.Gui.ShipGui.PartsCard.Menu;
				menu.PerformClick();
				TestWidgets.FindButton(menu.MenuBox, "CreativeMode/PartDestruct").PerformClick();
			});
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());

			// The cannon goes off as a ship of its own, with its crew member on board and standing on it, and the game runs on.
			_game.WaitFor(() => cannon.Ship != scout);
			_game.Frames(30);
			Assert.True(_game.Run(() => crew.Ship == cannon.Ship && crew.CurrentPart == cannon && crew.Soul.HomeShip == cannon.Ship));
		}

		[Fact]
		public void ASquadsPriorityForTheCockpitChangesWhichCrewManIt()
		{
			// A ship built with the build toolbox, a cockpit and two crew quarters, given its crew with the creative ship menu
			// (which puts them at random parts: a Scout's walled structure cells would shut some in); the second quarters put
			// in a squad of their own with the crew toolbox's target tool.
			var ship = ShipJobs.NewShip(_game, new Vector2(300, 750));
			ShipJobs.Place(_game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			ShipJobs.Place(_game, ship, "Systems", "Parts/CrewQuarters", new IntVector2(2, 0));
			ShipJobs.Place(_game, ship, "Systems", "Parts/CrewQuarters", new IntVector2(0, 2));
			ShipJobs.Select(_game, ship);
			_game.Run(() =>
			{
				var menu = ShipJobs.Root.Gui.ShipGui.ShipsCard.Menu;
				menu.PerformClick();
				TestWidgets.FindButton(menu.MenuBox, "CreativeMode/ResetCrew").PerformClick();
			});
			_game.WaitFor(() => ship.Crew.Assigned.Count > 0 && ship.Crew.RemainingCrewCapacity == 0);
			ShipJobs.Select(_game, ship);
			_game.Run(() => ShipJobs.Root.Gui.ShipGui.CrewButton.PerformClick());
			_game.WaitFor(() => ShipJobs.Root.Gui.ShipGui.CrewToolbox.SelfActive);
			_game.Run(() => ShipJobs.ByTip<ImageButton>("CrewBox/AddSquadTip").PerformClick());
			_game.WaitFor(() => ship.Roles.Count == 2);
			_game.Frames(2);
			_game.Run(() => ShipJobs.Root.Gui.ShipGui.CrewToolbox.Descendants.OfType<ListItem>().Last().PerformClick());
			Hud.Press(_game, ViKey.T);
			InGameDevToolsTests.PressOver(_game, ship, new IntVector2(0, 2), MouseButton.Left);
			_game.WaitFor(() => Ships.Parts.Crew.CrewSource.GetOnPart(ship.Parts[new IntVector2(0, 2)])!.Role == ship.Roles[1]);
			_game.Run(() => ShipJobs.Root.Gui.ShipGui.CloseOpenToolboxes());

			// The squad of the crew member at the cockpit set to priority 0 for the cockpit's job: the other squad's crew man it.
			var cockpit = _game.Run(() => ship.Parts[new IntVector2(0, 0)].Components.OfType<Ships.Parts.Crew.PartCrew>().Single());
			var job = _game.Run(() => cockpit.GetJobs().OfType<Ships.Crew.Jobs.PartCrewJob>().Single());
			_game.WaitFor(() => job.ArrivedCrew.Count == 1);
			var squad = _game.Run(() => job.ArrivedCrew[0].Role!);
			_game.Run(() =>
			{
				using var rui = Ships.Roles.RoleUpdateInfo.Alloc(ship);
				rui.SetPriority(squad, cockpit.Rules.PriorityKey, 0);
				ShipJobs.Root.NetManager.EnqueueInput(new Game.Multiplayer.MPInputs.MPUpdateRoleInput(rui));
			});
			_game.WaitFor(() => job.ArrivedCrew.Count == 1 && job.ArrivedCrew[0].Role != squad, TimeSpan.FromSeconds(60));
		}

		[Fact]
		public void AShipMovesToThePointClicked()
		{
			ShipJobs.Select(_game, _ship);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Hud/MoveTip").IsSelected = true);
			// A point ahead of the ship.
			var target = _game.Run(() => _ship.TransformPointToWorld(new Vector2(2, -6)));
			ShipJobs.Click(_game, _game.Run(() => ShipJobs.ToScreen(target)));
			Assert.IsType<Ships.Commands.MoveCommand>(_game.Run(() => _ship.Commands.CurDisplayedCommand));
			_game.WaitFor(() => _ship.DetWorldCenter.DistanceTo(target) < 2.5f, TimeSpan.FromSeconds(60));
		}
	}
}
