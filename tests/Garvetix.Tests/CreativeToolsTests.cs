using System;
using System.IO;
using System.Linq;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Modes.Creative;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>A program in developer mode in which a creative game was started from the title screen.</summary>
	public sealed class CreativeDevGameFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture(new[] { "--devmode" });

		public CreativeDevGameFixture() => CreativeTests.StartNewGame(Game);

		public void Dispose() => Game.Dispose();
	}

	/// <summary>The creative mode's other tools: the map editor, the menu's helpers, the ship and part menus, the other doodads.</summary>
	public class CreativeToolsTests : IClassFixture<CreativeDevGameFixture>
	{
		readonly GameFixture _game;

		public CreativeToolsTests(CreativeDevGameFixture fixture) => _game = fixture.Game;

		static GameRoot Root => (GameRoot)App.Director.States.Last(s => s is GameRoot);

		static T ByTip<T>(Widget root, string key) where T : Widget
			=> root.Descendants.OfType<T>().First(w => w.ToolTips.TextProvider is Localization.KeyString k && k.Key == key);

		/// <summary>Presses a mouse button at a screen point, with keys held, and releases it at another, as a player does.</summary>
		void Drag(Vector2 from, Vector2 to, MouseButton button = MouseButton.Left, params ViKey[] keys) => Drag(_game, from, to, button, keys);

		internal static void Drag(GameFixture game, Vector2 from, Vector2 to, MouseButton button = MouseButton.Left, params ViKey[] keys)
		{
			game.Run(() => App.Input.Mouse.MoveTo((IntVector2)from));
			game.Frames(2);
			game.Run(() => { foreach (var key in keys) App.Keyboard.SetKeyDown(key, true); App.Input.Mouse.SetButtonDown(button, true); });
			game.Frames(2);
			game.Run(() => App.Input.Mouse.MoveTo((IntVector2)to));
			game.Frames(2);
			game.Run(() => App.Input.Mouse.SetButtonDown(button, false));
			game.Frames(2);
			game.Run(() => { foreach (var key in keys) App.Keyboard.SetKeyDown(key, false); });
			game.Frames(2);
		}

		void ClickAt(Vector2 point, MouseButton button = MouseButton.Left, params ViKey[] keys) => Drag(point, point, button, keys);

		static Vector2 MapToScreen(Vector2 world) => Root.Map.Viewport.TransformScreenPointFromWorld(world);

		/// <summary>Centres the galaxy map's view on a node, as the map's focus on a node does.</summary>
		void CentreMapOn(GalaxyMap.MapNode node)
		{
			_game.Run(() => Root.Map.ViewController.FocusOn(node));
			_game.WaitFor(() => MapToScreen(node.Location).DistanceTo(new Vector2(800, 450)) < 1);
		}

		/// <summary>Opens the galaxy map and selects the map tool whose button has this tooltip.</summary>
		void OpenMapTool(string tip)
		{
			if (!_game.Run(() => Root.ShowMap))
				_game.Run(() => Root.Gui.ToggleMapButton.PerformClick());
			_game.WaitFor(() => Root.ShowMap && Root.MapDisplayFactor == 1);
			_game.Run(() => ByTip<ImageListItem>(Root.Gui.MapGui, tip).IsSelected = true);
			_game.Frames(2);
		}

		/// <summary>The creative menu of the menu bar, opened.</summary>
		internal static MenuCategory OpenMainMenu()
		{
			var menu = Root.Gui.MenuBar.Children.OfType<MenuCategory>().Single(m => m.MenuBox.Children.OfType<Modes.Creative.Gui.PlayAsMenu>().Any());
			if (!menu.MenuBox.SelfActive)
				menu.PerformClick();
			return menu;
		}

		/// <summary>Opens a menu's sub-menu (found by its text key) and clicks its item with this text.</summary>
		internal static void ClickSubMenuItem(MenuCategory menu, string subMenuKey, string itemText)
		{
			var sub = menu.MenuBox.Children.OfType<MenuSubCategory>().Single(c => c.TextProvider is Localization.KeyString k && k.Key == subMenuKey);
			if (!sub.MenuBox.SelfActive)
				sub.PerformClick();
			Assert.True(sub.MenuBox.Children.OfType<MenuItem>().Single(i => i.Text == itemText).PerformClick());
		}

		/// <summary>Closes the galaxy map, if it is up.</summary>
		void ShowSim()
		{
			if (_game.Run(() => Root.ShowMap))
				_game.Run(() => Root.Gui.ToggleMapButton.PerformClick());
			_game.WaitFor(() => !Root.ShowMap && Root.MapDisplayFactor == 0);
		}

		/// <summary>Lets the sim run, with the HUD's pause button if it is paused.</summary>
		void Unpause()
		{
			ShowSim();
			if (_game.Run(() => Root.Sim.IsPaused.Confirmed))
				_game.Run(() => ByTip<Button>(Root.Gui.RootWidget, "Hud/PauseTip").PerformClick());
			_game.WaitFor(() => !Root.Sim.IsPaused.Confirmed);
		}

		/// <summary>Places the saved Scout with the ships toolbox where the player clicks; it comes selected.</summary>
		Ship PlaceScout(Vector2 screenPoint)
		{
			ShowSim();
			_game.Run(() => ByTip<Button>(Root.Gui.RootWidget, "CreativeMode/ShipLibraryTip").PerformClick());
			_game.WaitFor(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.UserData is Ships.ShipFile f && f.ShipName == "Scout"));
			_game.Run(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().First(i => i.UserData is Ships.ShipFile f && f.ShipName == "Scout").IsSelected = true);
			int before = _game.Run(() => Root.Sim.Ships.Count());
			ClickAt(screenPoint);
			_game.WaitFor(() => Root.Sim.Ships.Count() == before + 1);
			_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			return _game.Run(() => Root.Sim.Ships.Last());
		}

		/// <summary>Opens the ship card's menu (of the selected ships) or the part card's menu.</summary>
		static MenuCategory OpenCardMenu(bool parts)
		{
			var menu = parts ? Root.Gui.ShipGui.PartsCard.Menu : Root.Gui.ShipGui.ShipsCard.Menu;
			if (!menu.MenuBox.SelfActive)
				menu.PerformClick();
			return menu;
		}

		static void ClearSim() => Root.NetManager.EnqueueInput(new Modes.Creative.MPInputs.MPClearObjectsInput(Modes.Creative.MPInputs.MPClearObjectsInput.ObjectTypes.All));

		[Fact]
		public void TheMenuPlaysAsAnotherPlayerAndSetsTheBackground()
		{
			ShowSim();
			Assert.Equal(-4, _game.Run(() => Root.LocalPlayerIndex));
			_game.Run(() => ClickSubMenuItem(OpenMainMenu(), "CreativeMode/PlayAs", "Player 2"));
			_game.WaitFor(() => Root.LocalPlayerIndex == 1);
			// Its item is checked once the game plays as that player, and the ships placed are that player's.
			_game.Run(() => OpenMainMenu().MenuBox.Children.OfType<Modes.Creative.Gui.PlayAsMenu>().Single().PerformClick());
			_game.Frames(2);
			Assert.True(_game.Run(() => ((MenuToggleItem)OpenMainMenu().MenuBox.Children.OfType<Modes.Creative.Gui.PlayAsMenu>().Single().MenuBox.Children[2]).IsSelected));
			Assert.Equal(1, PlaceScout(new Vector2(300, 200)).Metadata.PlayerIndex);
			_game.Run(() => ClickSubMenuItem(OpenMainMenu(), "CreativeMode/PlayAs", "All players"));
			_game.WaitFor(() => Root.LocalPlayerIndex == -4);

			// A background style, even the one shown, gives a new background of that style.
			var key = _game.Run(() => Root.Sim.Rendering.Background.Key);
			_game.Run(() => ClickSubMenuItem(OpenMainMenu(), "CreativeMode/SetBackground", "Space"));
			_game.WaitFor(() => !Root.Sim.Rendering.Background.Key.Equals(key));
			Assert.Equal(key.Style, _game.Run(() => Root.Sim.Rendering.Background.Key.Style));
		}

		[Fact]
		public void TheShipMenuSetsTheAIAllegianceAndInvulnerabilityResetsTheCrewAndRemovesTheShip()
		{
			var ship = PlaceScout(new Vector2(500, 450));
			Assert.Equal(new[] { ship }, _game.Run(() => Root.Sim.PlayerInput.SelectedShips.ToArray()));
			_game.Run(() => ClickSubMenuItem(OpenCardMenu(false), "CreativeMode/ShipAI", "Fighter"));
			_game.WaitFor(() => ship.AI?.Rules.ID.ToString() == "garvetix.fighter");
			_game.Run(() => ClickSubMenuItem(OpenCardMenu(false), "CreativeMode/ShipAI", "No AI"));
			_game.WaitFor(() => ship.AI == null);
			_game.Run(() => ClickSubMenuItem(OpenCardMenu(false), "CreativeMode/ShipAllegiance", "Player 3"));
			_game.WaitFor(() => ship.Metadata.PlayerIndex == 2);

			_game.Run(() => TestWidgets.FindButton(OpenCardMenu(false).MenuBox, "CreativeMode/Invulnerable").PerformClick());
			_game.WaitFor(() => ship.SelfInvulnerable);
			_game.Run(() => TestWidgets.FindButton(OpenCardMenu(false).MenuBox, "CreativeMode/Invulnerable").PerformClick());
			_game.WaitFor(() => !ship.SelfInvulnerable);

			// A crew member lost, reset crew fills the ship up again.
			int crew = _game.Run(() => ship.Crew.Assigned.Count);
			_game.Run(() => ship.Crew.DeleteRandomAssigned(1));
			_game.Run(() => TestWidgets.FindButton(OpenCardMenu(false).MenuBox, "CreativeMode/ResetCrew").PerformClick());
			_game.WaitFor(() => ship.Crew.Assigned.Count == crew);

			_game.Run(() => TestWidgets.FindButton(OpenCardMenu(false).MenuBox, "CreativeMode/RemoveShip").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => !ship.ExistsInSim(Root.Sim));
		}

		[Fact]
		public void ThePartMenuDestroysAPartAndTheAutoBuilderBuildsItAgain()
		{
			Unpause();
			var ship = PlaceScout(new Vector2(700, 300));
			int parts = _game.Run(() => ship.Parts.Count);
			// A ctrl-click on one of its parts selects the part: its FTL drive, as without its cockpit the ship would be debris, which the auto-builder leaves.
			var part = _game.Run(() => ship.Parts.Single(p => p.Rules.ID.ToString() == "garvetix.ftl_drive"));
			ClickAt(_game.Run(() => Root.Sim.Viewport.TransformScreenPointFromWorld(part.WorldCenter)), MouseButton.Left, ViKey.Control);
			Assert.Equal(new object[] { part }, _game.Run(() => Root.Sim.PlayerInput.SelectedParts.Cast<object>().ToArray()));
			_game.Run(() => TestWidgets.FindButton(OpenCardMenu(true).MenuBox, "CreativeMode/PartDestruct").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => ship.Parts.Count < parts);

			// The auto-builder (a developer tool) builds the selected ship to its blueprints again.
			_game.Run(() => Root.Sim.PlayerInput.SelectSingleShip(ship));
			var builder = OpenHelper<Modes.Creative.Gui.AutoBuilder>("CreativeMode/AutoBuilder/Title");
			ClickHelperButton(builder, "Build now");
			_game.WaitFor(() => ship.Parts.Count == parts);
			_game.Run(() => builder.SelfActive = false);
		}

		[Fact]
		public void TheBattleHelperLinesUpTwoSidesAndStartsResetsAndSwapsTheBattle()
		{
			_game.Run(ClearSim);
			var helper = OpenHelper<Modes.Creative.Gui.BattleHelper>("CreativeMode/BattleHelper/Title");
			// The AI the ships get is chosen in the window's menu.
			var settings = _game.Run(() => helper.TitleBox.DockedChildren.OfType<MenuCategory>().Single());
			_game.Run(() => settings.PerformClick());
			_game.Frames(2);
			_game.Run(() =>
			{
				var ai = settings.MenuBox.Children.OfType<MenuSubCategory>().Single();
				ai.PerformClick();
				Assert.True(ai.MenuBox.Children.OfType<MenuItem>().Single(i => i.Text == "Fighter").PerformClick());
			});

			// Each side adds a ship from the library.
			void AddShip(int side, string name)
			{
				ClickHelperButton(helper, "Add ship", side);
				ShipJobs.LoadBuiltInShip(_game, name);
			}
			AddShip(0, "Scout");
			AddShip(1, "Gunboat");
			Ship Side(int player) => Root.Sim.Ships.Single(s => s.Metadata.PlayerIndex == player);
			_game.WaitFor(() => Root.Sim.Ships.Count() == 2);
			Assert.Equal("Scout", _game.Run(() => Side(0).Metadata.PlainShipName));
			Assert.Equal(new Vector2(1000, 0), _game.Run(() => Side(1).WorldCenter));
			Assert.Equal("garvetix.fighter", _game.Run(() => Side(1).AI!.Rules.ID.ToString()));
			Assert.True(_game.Run(() => Root.Sim.IsPaused.Displayed));

			ClickHelperButton(helper, "Go");
			_game.WaitFor(() => !Root.Sim.IsPaused.Displayed);
			// Reset puts the same ships back in line, paused; swap changes their sides.
			ClickHelperButton(helper, "Reset");
			_game.WaitFor(() => Root.Sim.IsPaused.Displayed);
			Assert.Equal("Scout", _game.Run(() => Side(0).Metadata.PlainShipName));
			ClickHelperButton(helper, "Reset + Swap");
			_game.WaitFor(() => Root.Sim.Ships.Count() == 2 && Side(0).Metadata.PlainShipName == "Gunboat");
			Assert.Equal("Scout", _game.Run(() => Side(1).Metadata.PlainShipName));
			ClickHelperButton(helper, "Clear");
			_game.WaitFor(() => !Root.Sim.Ships.Any());
			_game.Run(() => helper.SelfActive = false);
		}

		[Fact]
		public void TheMenuClearsProjectilesAndDebris()
		{
			_game.Run(ClearSim);
			var ship = PlaceScout(new Vector2(700, 450));
			// A cannon shell in flight (as a cannon fires it) and metal floating in space.
			_game.Run(() => Root.Sim.Bullets.Add(new Bullets.Bullet(GameApp.Rules.GetBulletRules(new Data.ID<Bullets.BulletRules>("garvetix.cannon_shell")),
				new Bullets.BulletParams(Root.Sim, ship, null, default, null, null, ship.WorldCenter, default, new Vector2(40, 0), default, Root.Sim.Clock.Time), null)));
			_game.Run(() => ByTip<Button>(Root.Gui.RootWidget, "CreativeMode/DoodadsTip").PerformClick());
			_game.Run(() => ByTip<ImageListItem>(Root.Gui.RootWidget, "Doodads/Metal").IsSelected = true);
			ClickAt(new Vector2(900, 450));
			_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			Assert.Equal((1, 1), _game.Run(() => (Root.Sim.Bullets.Count(), Root.Sim.Nuggets.Count)));

			// Each asks first; clearing the projectiles leaves the resources, clearing the debris leaves the ships.
			_game.Run(() => TestWidgets.FindButton(OpenMainMenu().MenuBox, "CreativeMode/ClearProjectiles").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => !Root.Sim.Bullets.Any());
			Assert.Equal(1, _game.Run(() => Root.Sim.Nuggets.Count));
			_game.Run(() => TestWidgets.FindButton(OpenMainMenu().MenuBox, "CreativeMode/ClearDebris").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => Root.Sim.Nuggets.Count == 0);
			Assert.True(_game.Run(() => ship.ExistsInSim(Root.Sim)));
		}

		/// <summary>Opens a helper window of the creative menu and lets its first pass fill it.</summary>
		T OpenHelper<T>(string titleKey) where T : Widget
		{
			ShowSim();
			_game.Run(() => TestWidgets.FindButton(OpenMainMenu().MenuBox, titleKey).PerformClick());
			var helper = _game.Run(() => Root.Gui.FloatingWindows.Children.OfType<T>().Single());
			_game.WaitFor(() => helper.IsActive);
			_game.Frames(2);
			return helper;
		}

		/// <summary>Clicks the button of a helper window with this text (the n-th one) and lets a pass report it.</summary>
		void ClickHelperButton(Widget helper, string text, int index = 0)
		{
			_game.Run(() => Assert.True(helper.Descendants.OfType<Button>().Where(b => b.IsActive && b.Text == text).ElementAt(index).PerformClick()));
			_game.Frames(2);
		}

		[Fact]
		public void TheCameraHelperPansFromOneViewToAnother()
		{
			var helper = OpenHelper<Modes.Creative.Gui.CameraHelper>("CreativeMode/CameraHelper/Title");
			var camera = _game.Run(() => Root.Sim.Camera);
			var start = _game.Run(() => camera.Location);
			// The start view is the camera's place when its Set is clicked, the end view likewise after a pan.
			ClickHelperButton(helper, "Set", 0);
			_game.Run(() => camera.Location = start + new Vector2(500, 0));
			ClickHelperButton(helper, "Set", 1);
			// View goes back to the start view; Start runs the camera from there to the end view in the duration (1 s).
			ClickHelperButton(helper, "View", 0);
			Assert.Equal(start, _game.Run(() => camera.Location));
			ClickHelperButton(helper, "Start");
			Assert.True(_game.Run(() => helper.Descendants.OfType<Button>().Any(b => b.IsActive && b.Text == "Stop")));
			_game.WaitFor(() => helper.Descendants.OfType<Button>().Any(b => b.IsActive && b.Text == "Start"));
			Assert.True(_game.Run(() => camera.Location.DistanceTo(start + new Vector2(500, 0))) < 1);
			_game.Run(() => helper.SelfActive = false);
		}

		[Fact]
		public void TheBenchmarkHelperMeasuresTheFrameRate()
		{
			var helper = OpenHelper<Modes.Creative.Gui.BenchmarkHelper>("CreativeMode/BenchmarkHelper/Title");
			// The shortest run is 5 s.
			for (int i = 0; i < 6; i++)
				ClickHelperButton(helper, "-5 s");
			Assert.True(_game.Run(() => helper.Descendants.OfType<Label>().Any(l => l.Text == "Duration: 5 s")));
			ClickHelperButton(helper, "Run");
			_game.WaitFor(() => helper.Descendants.OfType<Label>().Any(l => l.Text.StartsWith("Frames: ")), TimeSpan.FromSeconds(20));
			Assert.False(_game.Run(() => Root.Sim.IsPaused.Confirmed));
			Assert.Contains("Benchmark results:", TestWidgets.ReadLog());
			_game.Run(() => helper.SelfActive = false);
		}

		[Fact]
		public void TheDoodadsToolboxPlacesGatesLandmarksGeneratedShipsPointsOfInterestAndCrew()
		{
			_game.Run(ClearSim);
			ShowSim();
			_game.Run(() => ByTip<Button>(Root.Gui.RootWidget, "CreativeMode/DoodadsTip").PerformClick());
			// Picks a doodad in the toolbox and clicks where it goes, once its ship (if it has one) is ready.
			void Place(string tip, Vector2 at)
			{
				var item = _game.Run(() => ByTip<ImageListItem>(Root.Gui.RootWidget, tip));
				_game.Run(() => item.IsSelected = true);
				_game.WaitFor(() => !(Root.Gui.SelectionStates[item] is Modes.Creative.SelectionStates.PlaceShipState p) || p.ShipPrototype != null);
				ClickAt(at);
				_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			}
			Ship NewShip(int count)
			{
				_game.WaitFor(() => Root.Sim.Ships.Count() == count);
				return _game.Run(() => Root.Sim.Ships.Last());
			}

			// A gate leads to a star system joined to this one.
			Place("Doodads/FtlGate", new Vector2(500, 300));
			var gate = NewShip(1);
			Assert.True(_game.Run(() => gate.TryGetSpecialComponent<Ships.Special.FtlGate>(out var g) && Root.CurrentMapNode.Connections.Contains(g.DestinationNode!)));
			Place("Doodads/Outpost", new Vector2(1100, 300));
			var outpost = NewShip(2);
			Assert.Equal("garvetix.outpost", _game.Run(() => outpost.TryGetSpecialComponent<Ships.Special.Landmark>(out var l) ? l.DoodadRulesID.ToString() : null));
			// A generated ship is built by the rules' generator: its block of structure gives way to a cockpit.
			Place("Doodads/GeneratedShip", new Vector2(800, 700));
			var generated = NewShip(3);
			Assert.Equal(new[] { "garvetix.cockpit" }, _game.Run(() => generated.Parts.Select(p => p.Rules.ID.ToString()).ToArray()));

			Place("Doodads/Beacon", new Vector2(300, 600));
			_game.WaitFor(() => Root.Sim.Doodads.OfType<Simulation.Doodads.POIDoodad>().Any());
			Place("Doodads/Castaway", new Vector2(1300, 600));
			_game.WaitFor(() => Root.Sim.Crew.InSpace.Count == 1);
			Assert.True(_game.Run(() => Root.Sim.Viewport.TransformScreenPointFromWorld(Root.Sim.Crew.InSpace[0].WorldLocation).DistanceTo(new Vector2(1300, 600))) < 2);
		}

		[Fact]
		public void ACrewDoodadWhoseRulesSetItsLooksComesWithThem()
		{
			ShowSim();
			var rules = _game.Run(() => (Simulation.Doodads.CrewDoodadRules)GameApp.Rules.GetDoodadRules(new Data.ID<Simulation.Doodads.DoodadRules>("garvetix.castaway")));
			_game.Run(() => { rules.BodyTypeIndex = 1; rules.SkinColorIndex = 2; rules.HairColorIndex = 3; });
			// Crew in space outlive the creative menu's clearing, so the new one is told from those already there.
			var before = _game.Run(() => Root.Sim.Crew.InSpace.ToList());
			try
			{
				_game.Run(() => Root.NetManager.EnqueueInput(new Modes.Creative.SelectionStates.PlaceCrewDoodadState.MPPlaceCrewDoodadInput(rules.ID, Vector2.Zero, Direction.Zero)));
				_game.WaitFor(() => Root.Sim.Crew.InSpace.Count == before.Count + 1);
				var soul = _game.Run(() => Root.Sim.Crew.InSpace.Except(before).Single().Soul);
				_game.Run(() => soul.Delete());
				Assert.Equal((1u, 2u, 3u), (soul.BodyTypeIndex, soul.SkinColorIndex, soul.HairColorIndex));
			}
			finally
			{
				_game.Run(() => { rules.BodyTypeIndex = null; rules.SkinColorIndex = null; rules.HairColorIndex = null; });
			}
		}

		[Fact]
		public void AShipAddressDroppedOnTheGameIsPlacedWhereThePlayerClicks()
		{
			_game.Run(ClearSim);
			ShowSim();
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvetix-drop-" + Guid.NewGuid().ToString("N"))).FullName;
			try
			{
				File.Copy(Path.Combine(TestApp.Root, "Data", "BuiltInShips", "Scout.ship.png"), Path.Combine(folder, "Frigate.ship.png"));
				// The ship is read from its address, named by its file, and follows the cursor until a click places it.
				_game.Run(() => App.Window.Drop(new Uri(Path.Combine(folder, "Frigate.ship.png")).AbsoluteUri));
				_game.WaitFor(() => Root.Gui.GetSelectionState(false) is Modes.Creative.SelectionStates.PlaceShipState p && p.ShipPrototype != null);
				ClickAt(new Vector2(800, 450));
				_game.WaitFor(() => Root.Sim.Ships.Count() == 1);
				Assert.Equal("Frigate", _game.Run(() => Root.Sim.Ships.Single().Metadata.PlainShipName));

				// An address that doesn't lead to a ship ends in a message, and nothing to place.
				_game.Run(() => App.Window.Drop(new Uri(Path.Combine(folder, "Missing.ship.png")).AbsoluteUri));
				_game.WaitFor(() => App.Director.PeekState() is OneButtonDialog);
				_game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
				Assert.Null(_game.Run(() => Root.Gui.GetSelectionState(false)));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void TheNodeToolCreatesMovesRenamesSetsTheFactionOfAndDeletesNodes()
		{
			OpenMapTool("CreativeMode/EditNodesTip");
			var map = _game.Run(() => Root.Map);
			int count = _game.Run(() => map.Nodes.NodeCount);
			// A click on empty space makes a node there, named by the rules' generator and joined to the nodes near it.
			var leftmost = _game.Run(() => map.Nodes.OrderBy(n => n.Location.X).First());
			// The view is centred on it, so that the points beside it are on the screen wherever the map put it.
			CentreMapOn(leftmost);
			var at = leftmost.Location - new Vector2(250, 0);
			ClickAt(_game.Run(() => MapToScreen(at)));
			_game.WaitFor(() => map.Nodes.NodeCount == count + 1);
			var node = _game.Run(() => map.Nodes.GetNodeClosestTo(at));
			Assert.True(node.Location.DistanceTo(at) < 2);
			Assert.Equal(5, node.Name.Length);
			Assert.True(_game.Run(() => node.IsConnectedTo(leftmost)));
			// With Shift held, a new node gets no routes.
			var lone = leftmost.Location - new Vector2(0, 250);
			ClickAt(_game.Run(() => MapToScreen(lone)), MouseButton.Left, ViKey.Shift);
			_game.WaitFor(() => map.Nodes.NodeCount == count + 2);
			Assert.Empty(_game.Run(() => map.Nodes.GetNodeClosestTo(lone).Connections));
			count++;
			// Dragged, it moves.
			var to = at + new Vector2(0, 100);
			Drag(_game.Run(() => MapToScreen(node.Location)), _game.Run(() => MapToScreen(to)));
			_game.WaitFor(() => node.Location.DistanceTo(to) < 2);
			// A right click on it asks for its new name.
			ClickAt(_game.Run(() => MapToScreen(node.Location)), MouseButton.Right);
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonTextEntryDialog);
			_game.Run(() =>
			{
				var dialog = (TwoButtonTextEntryDialog)App.Director.PeekState()!;
				dialog.TextEditField.Text = "Vega";
				dialog.Option1Button.PerformClick();
			});
			_game.WaitFor(() => node.Name == "Vega");
			// The tool's faction, chosen with a right click on its button, goes to the node under a ctrl-click.
			_game.Run(() => ByTip<ImageListItem>(Root.Gui.MapGui, "CreativeMode/EditNodesTip").PerformAltClick());
			_game.Run(() => Root.Gui.DropTargets.OfType<ContextMenu>().Single(m => m.IsShown).Descendants.OfType<MenuToggleItem>().Single(i => i.Text.EndsWith("Union")).PerformClick());
			ClickAt(_game.Run(() => MapToScreen(node.Location)), MouseButton.Left, ViKey.Control);
			_game.WaitFor(() => node.ControllingFaction?.ToString() == "garvetix.union");
			// A ctrl-right click deletes it; the node the game is at stays.
			ClickAt(_game.Run(() => MapToScreen(node.Location)), MouseButton.Right, ViKey.Control);
			_game.WaitFor(() => map.Nodes.NodeCount == count);
			Assert.False(_game.Run(() => map.Nodes.ContainsNode(node)));
			CentreMapOn(_game.Run(() => Root.CurrentMapNode));
			ClickAt(_game.Run(() => MapToScreen(Root.CurrentMapNode.Location)), MouseButton.Right, ViKey.Control);
			_game.Frames(5);
			Assert.Equal(count, _game.Run(() => map.Nodes.NodeCount));
		}

		[Fact]
		public void TheConnectionToolJoinsAndSeparatesNodes()
		{
			OpenMapTool("CreativeMode/EditConnectionsTip");
			var map = _game.Run(() => Root.Map);
			var (a, b) = _game.Run(() => map.Nodes.SelectMany(n => map.Nodes.Where(m => m != n && !n.IsConnectedTo(m)).Select(m => (n, m))).First());
			// A drag from one node to another joins them; the same drag again separates them.
			Drag(_game.Run(() => MapToScreen(a.Location)), _game.Run(() => MapToScreen(b.Location)));
			_game.WaitFor(() => a.IsConnectedTo(b));
			Drag(_game.Run(() => MapToScreen(b.Location)), _game.Run(() => MapToScreen(a.Location)));
			_game.WaitFor(() => !a.IsConnectedTo(b));
			// A click on a lane removes it.
			var (c, d) = _game.Run(() => map.Nodes.SelectMany(n => n.Connections.Select(m => (n, m))).First());
			ClickAt(_game.Run(() => MapToScreen((c.Location + d.Location) / 2)));
			_game.WaitFor(() => !c.IsConnectedTo(d));
		}
	}
}
