using System;
using System.IO;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Modes.Career;
using Garvetix.Data;
using Garvetix.Modes.Career.Comms;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Modes.Career.TechTree;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Garvetix.Gui;
using Halfling.Gui.Components.Children;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>A career game, started as a developer starts one: --devmode with the start state NewGameCareerMode.</summary>
	public sealed class CareerGame : IDisposable
	{
		public GameFixture Game { get; }

		public CareerGame()
		{
			Game = new GameFixture(new[] { "--devmode" },
				folder => File.WriteAllText(Path.Combine(folder, "settings.rules"), "GameSettings { InitState = NewGameCareerMode; }"));
			Game.WaitFor(() => Current != null);
			Game.Frames(5);
		}

		/// <summary>The game on top of the program's states.</summary>
		internal static GameRoot? Current => App.Director.States.OfType<GameRoot>().FirstOrDefault();

		internal static CareerGameModeManager Career => (CareerGameModeManager)Current!.Mode;

		/// <summary>The player's ship.</summary>
		internal static Ships.Ship Player => Current!.Sim.Ships.HumanPlayerShips.Single();

		public void Dispose()
		{
			Game.Dispose();
			// The settings live on in the process: later programs start at the title screen again.
			Settings.InitState = GameApp.InitialState.MainMenu;
		}
	}

	public class CareerTests : IClassFixture<CareerGame>
	{
		readonly GameFixture _game;

		public CareerTests(CareerGame career) => _game = career.Game;

		[Fact]
		public void ACareerStartsWithTheStarterShipMoneyAndAGalaxyOfTieredFactionNodes()
		{
			_game.Run(() =>
			{
				GameRoot game = CareerGame.Current!;
				CareerGameModeManager career = CareerGame.Career;
				CareerModeRules rules = GameApp.Rules.CareerMode;

				// The starter ship of the rules is the player's, in the start node's simulation, with fuel for its drive.
				var ship = CareerGame.Player;
				Assert.Equal(rules.StarterShips[0].Ship.ShipName, ship.Metadata.PlainShipName);
				Assert.True(ship.IsLocalPlayerShip);
				Assert.True(ship.Ftl.GetTotalFuel() > 0);
				Assert.Equal(rules.StartingMoney, game.LocalPlayerMoney);
				Assert.Equal(0, career.PlayerFame);
				Assert.Contains(game.Gui.CurrenciesBox.Children, w => w is PlayerFameLabel);

				// The nodes' tiers grow from the start node (tier 1) to the farthest (the highest tier), and every node is held by a faction.
				var start = game.Map.Nodes.Single(n => career.GetMapNodeData(n).IsInitNode);
				Assert.Same(start, game.CurrentMapNode);
				var byDistance = game.Map.Nodes.OrderBy(n => n.Location.DistanceTo(start.Location)).Select(n => career.GetMapNodeData(n).TierRange!.Value).ToList();
				Assert.Equal(1, byDistance.First().Min);
				Assert.Equal(rules.Gui.TierValueMaximums.Length, byDistance.Last().Min);
				Assert.All(byDistance.Zip(byDistance.Skip(1), (a, b) => b.Min >= a.Min), Assert.True);
				Assert.All(game.Map.Nodes, n => Assert.NotNull(n.ControllingFaction));

				// Every faction starts at the starting reputation, under its title.
				Assert.All(GameApp.Rules.Factions, f =>
				{
					Assert.Equal(rules.StartingReputation, career.GetFactionReputation(f.ID));
					Assert.Equal("ReputationLog/Neutral", career.GetCurrentReputationTitle(f.ID).NameKey.Key);
				});
			});
		}

		[Fact]
		public void AFreighterComesOutOfAGateAndSellsFuelToTheStation()
		{
			var fuel = new ID<Resources.ResourceRules>("garvetix.fuel");
			var trader = new ID<Ships.AI.ShipAIRules>("garvetix.trader");
			int Sold() => CareerComms.Station.Resources.GetResourceTotal(fuel);
			_game.WaitFor(() => Sold() > 0, TimeSpan.FromSeconds(180));
			_game.Run(() =>
			{
				// A freighter of a faction of the node, which came in full, sold the station what it wanted of its fuel.
				int full = GameApp.Rules.CareerMode.TradeRoutes.TradeShips.Values.First().StorageCapacities.ByResource[fuel];
				Assert.InRange(Sold(), 5, 10);
				Assert.Contains(CareerGame.Current!.Sim.Ships, s => s.AI?.Rules.ID == trader && s.Resources.GetResourceTotal(fuel) == full - Sold()
					&& GameApp.Rules.Factions.Any(f => f.CivilianPlayerIndex == s.Metadata.PlayerIndex && CareerGame.Current.CurrentMapNode.GetFactionStrength(f.ID) > 0));
			});
		}

		[Fact]
		public void TheSpaceAroundThePlayersShipIsExploredAndTheRestOfTheUnexploredRadiusIsDark()
		{
			_game.Frames(2);
			_game.Run(() =>
			{
				var exploration = ((CareerSimModeManager)CareerGame.Current!.Sim.Mode).Exploration;
				var ship = CareerGame.Player;
				float radius = GameApp.Rules.CareerMode.Exploration.UnexploredRadius;
				// The ship's sight explores where it is; the far side of the unexplored radius stays dark, and space past it is open.
				Assert.True(exploration.IsExplored(ship.DetWorldCenter));
				Assert.False(exploration.IsExplored(ship.DetWorldCenter + new Halfling.Geometry.Vector2(radius * 0.7f, 0)));
				Assert.True(exploration.IsExplored(new Halfling.Geometry.Vector2(radius * 1.5f, 0)));
			});
		}

		internal static T ByTip<T>(Widget root, string key) where T : Widget
			=> root.Descendants.OfType<T>().Single(w => w.ToolTips.TextProvider is Localization.KeyString k && k.Key == key);

		[Fact]
		public void TheCareerLogShowsTheAcceptedMissionsAndTheReputationWithEachFaction()
		{
			// The log's key (L) opens it, as its button in the menu bar does.
			Hud.Press(_game, Halfling.Input.ViKey.L);
			_game.WaitFor(() => CareerGame.Current!.Gui.FloatingWindows.Descendants.OfType<CareerLogWindow>().Any());
			_game.Run(() =>
			{
				var window = CareerGame.Current!.Gui.FloatingWindows.Descendants.OfType<CareerLogWindow>().Last();
				Assert.NotNull(TestWidgets.Find<Label>(window, "MissionLog/NoMissions"));

				window.Descendants.OfType<TabBox>().Single().TabsListBox.Children.OfType<ListItem>().Last().PerformClick();
			});
			_game.Frames(2);
			_game.Run(() =>
			{
				var window = CareerGame.Current!.Gui.FloatingWindows.Descendants.OfType<CareerLogWindow>().Last();
				var texts = window.Descendants.OfType<Label>().Where(l => l.IsActive).Select(l => l.Text).ToList();
				Assert.Contains(texts, t => t.EndsWith("Union: 0 (Neutral)"));
				Assert.Contains(texts, t => t.EndsWith("Syndicate: 0 (Neutral)"));
				window.CloseButton.PerformClick();
			});
		}
	}

	/// <summary>What a career player does with the comms tool: hail the station and use its window.</summary>
	static class CareerComms
	{
		static GameRoot Root => CareerGame.Current!;

		public static Ships.Ship Station => Root.Sim.Ships.Single(s => Ships.Special.SpaceStation.GetStation(s, true) != null);

		public static CommWindow? Window => Root.Gui.FloatingWindows.Descendants.OfType<CommWindow>().SingleOrDefault();

		/// <summary>The button whose text has this key, formatted or not.</summary>
		public static Button Btn(Widget root, string key) => root.Descendants.OfType<Button>().Single(b =>
			b.TextProvider is Localization.KeyString k && k.Key == key || b.TextProvider is Localization.FormattedKeyString f && f.Key == key);

		/// <summary>In the trade tab, the button with this key in the row of this resource: its label, then its buy and sell buttons.</summary>
		public static Button TradeBtn(CommWindow window, ID<Resources.ResourceRules> resource, string key)
		{
			var widgets = window.Descendants.ToList();
			var label = widgets.Single(w => w is Label { TextProvider: Localization.FormattedKeyString { Key: "CommWindow/TradeResourceFmt" } f }
				&& f.Args[0] == GameApp.Rules.GetResourceRules(resource).NameKey);
			return widgets.Skip(widgets.IndexOf(label)).OfType<Button>().First(b => b.TextProvider is Localization.FormattedKeyString f && f.Key == key);
		}

		/// <summary>In the missions tab of the window, the accept button of this mission, clicked.</summary>
		public static void Accept(GameFixture game, CommWindow window, Mission mission) => game.Run(() => window.Descendants.OfType<Button>()
			.Where(b => b.TextProvider is Localization.KeyString { Key: "CommWindow/AcceptMission" })
			.ElementAt(window.Callee.AI!.GetProvidedMissions(CareerGame.Player).ToList().IndexOf(mission)).PerformClick());

		/// <summary>
		/// The player selects the ship, opens the comms tool and hails the station; its window opens on the tab of this
		/// tooltip.
		/// </summary>
		public static CommWindow Hail(GameFixture game, string tab)
		{
			if (game.Run(() => Window) is { } open)
			{
				game.Run(() => open.CloseButton.PerformClick());
				game.WaitFor(() => Window == null);
			}
			game.Run(() => Root.Sim.PlayerInput.SelectSingleShip(CareerGame.Player));
			game.Frames(2);
			game.Run(() => CareerTests.ByTip<ToggledImageButton>(Root.Gui.ShipGui, "Hud/CommsTip").PerformClick());
			game.WaitFor(() => CareerGame.Career.CommsToolbox.Descendants.OfType<Button>().Any(b => b.TextProvider is Localization.KeyString { Key: "CommsBox/Hail" }));
			game.Run(() =>
			{
				// The station's row of the list, by its name.
				var toolbox = CareerGame.Career.CommsToolbox;
				Assert.False(TestWidgets.Find<Label>(toolbox, "CommsBox/NoShips").SelfActive);
				toolbox.Descendants.OfType<Button>().Single(b => b.TextProvider is Localization.KeyString { Key: "CommsBox/Hail" }
					&& b.ParentWidget!.Descendants.OfType<Label>().Any(l => l.Text == Station.Metadata.PlainShipName)).PerformClick();
			});
			game.WaitFor(() => Window != null);
			var window = game.Run(() => Window!);
			game.Run(() => CareerTests.ByTip<ImageListItem>(window, tab).PerformClick());
			game.Frames(2);
			return window;
		}
	}

	/// <summary>The start node's station, hailed through the comms tool.</summary>
	public class CareerCommsTests : IClassFixture<CareerGame>
	{
		readonly GameFixture _game;

		public CareerCommsTests(CareerGame career) => _game = career.Game;

		static GameRoot Root => CareerGame.Current!;

		static Ships.Ship Station => CareerComms.Station;

		static Button Btn(Widget root, string key) => CareerComms.Btn(root, key);

		CommWindow Hail(string tab) => CareerComms.Hail(_game, tab);

		[Fact]
		public void TheStationAnswersAHailWithItsMissionsHireTradeAndTechs()
		{
			var window = Hail("CommWindow/Missions");
			_game.Run(() =>
			{
				// The comms tool closed once the station answered; the window is the station's, with its four tabs.
				Assert.False(CareerGame.Career.CommsToolbox.SelfActive);
				Assert.Same(Station, window.Callee);
				Assert.Equal(Station.Metadata.PlainShipName, window.TitleText);
				var tabs = window.Descendants.OfType<ImageListItem>().Select(i => ((Localization.KeyString)i.ToolTips.TextProvider!).Key);
				Assert.Equal(new[] { "CommWindow/Missions", "CommWindow/HireCrew", "CommWindow/Trade", "CommWindow/Techs" }, tabs);
			});
		}

		[Fact]
		public void TheTradeTabSellsAndBuysFuelForItsPrices()
		{
			var window = Hail("CommWindow/Trade");
			var fuel = new ID<Resources.ResourceRules>("garvetix.fuel");
			int price = GameApp.Rules.GetResourceRules(fuel).BuyPrice;
			int Fuel() => CareerGame.Player.Resources.GetResourceTotal(fuel);
			(int money, int fuel) before = _game.Run(() => (Root.LocalPlayerMoney, Fuel()));

			// One unit sold to the station and bought back, each for the price on its button.
			Button Trade(string key) => CareerComms.TradeBtn(window, fuel, key);
			_game.Run(() => Assert.Equal(price.ToXmlCostString(), ((Localization.FormattedKeyString)Trade("CommWindow/SellFmt").TextProvider!).Args[0]));
			_game.Run(() => Trade("CommWindow/SellFmt").PerformClick());
			_game.WaitFor(() => Root.LocalPlayerMoney == before.money + price);
			Assert.Equal(before.fuel - 1, _game.Run(Fuel));
			_game.WaitFor(() => Trade("CommWindow/BuyFmt").SelfInputActive);
			_game.Run(() => Trade("CommWindow/BuyFmt").PerformClick());
			_game.WaitFor(() => Root.LocalPlayerMoney == before.money);
			Assert.Equal(before.fuel, _game.Run(Fuel));
		}

		[Fact]
		public void TheHireTabHiresACrewMemberForTheHireCost()
		{
			// The player's ship has lost one of its crew.
			_game.Run(() => CareerGame.Player.Crew.Assigned[^1].Delete(false));
			var window = Hail("CommWindow/HireCrew");
			(int money, int crew, int stationCrew) before = _game.Run(() => (Root.LocalPlayerMoney, CareerGame.Player.Crew.Assigned.Count, Station.Crew.Assigned.Count));

			_game.Run(() => Btn(window, "CommWindow/HireCrewFmt").PerformClick());
			_game.WaitFor(() => Root.LocalPlayerMoney == before.money - GameApp.Rules.CareerMode.CrewHireCost);
			Assert.Equal(before.crew + 1, _game.Run(() => CareerGame.Player.Crew.Assigned.Count));
			Assert.Equal(before.stationCrew - 1, _game.Run(() => Station.Crew.Assigned.Count));
			// The ship is full again: no more hiring.
			_game.Frames(2);
			Assert.False(_game.Run(() => Btn(window, "CommWindow/HireCrewFmt").SelfInputActive));
		}

		[Fact]
		public void TheTechsTabSellsATechThatUnlocksItsParts()
		{
			var window = Hail("CommWindow/Techs");
			var armor = GameApp.Rules.CareerMode.TechsByID[new ID<TechRules>("garvetix.armor_plating")];
			int money = _game.Run(() => Root.LocalPlayerMoney);

			// The techs on sale are those whose prerequisites are met: armor plating, not yet cannons.
			_game.Run(() => Assert.Equal(new[] { armor.NameKey.Key }, window.Descendants.OfType<Label>()
				.Select(l => l.TextProvider).OfType<Localization.FormattedKeyString>().Where(f => f.Key == "CommWindow/TechFmt").Select(f => ((Localization.KeyString)f.Args[0]).Key)));
			_game.Run(() => Btn(window, "CommWindow/BuyTech").PerformClick());
			_game.WaitFor(() => CareerGame.Career.Techs.IsTechUnlocked(armor.ID));
			Assert.Equal(money - armor.Cost, _game.Run(() => Root.LocalPlayerMoney));
			Assert.False(_game.Run(() => CareerGame.Career.Techs.IsPartLocked(new ID<PartRules>("garvetix.armor"))));
		}

		[Fact]
		public void AStationsDeliveryMissionIsPaidOnceItsQuantityIsSoldToTheStation()
		{
			// The station offers to buy fuel; the player accepts, and the career log lists the mission with its count.
			var window = Hail("CommWindow/Missions");
			var mission = _game.Run(() => Station.AI!.GetProvidedMissions(CareerGame.Player).Single(m => m.Objectives.Single() is ResourceDeliveryObjective));
			var delivery = (ResourceDeliveryObjective)mission.Objectives.Single();
			string title = _game.Run(() => mission.GetTitle().Text);
			Assert.Equal($"Deliver {delivery.Quantity} FTL Fuel to {_game.Run(() => Station.Metadata.PlainShipName)}", title);
			CareerComms.Accept(_game, window, mission);
			_game.WaitFor(() => CareerGame.Career.Missions.Contains(mission));
			_game.Run(() => CareerTests.ByTip<ImageButton>(Root.Gui.MenuBar, "CareerLog/Title").PerformClick());
			_game.WaitFor(() => Root.Gui.FloatingWindows.Descendants.OfType<CareerLogWindow>().Any());
			var log = _game.Run(() => Root.Gui.FloatingWindows.Descendants.OfType<CareerLogWindow>().Last());
			var texts = _game.Run(() => log.Descendants.OfType<Label>().Select(l => l.Text).ToList());
			Assert.Contains(title, texts);
			Assert.Contains($"Deliver FTL Fuel to {_game.Run(() => Station.Metadata.PlainShipName)} (0/{delivery.Quantity})", texts);
			_game.Run(() => log.CloseButton.PerformClick());

			// The quantity sold at the trade tab pays its price and then the mission's reward: the quantity at the sell
			// price times the rules' factor, to the nearest ten.
			window = Hail("CommWindow/Trade");
			int price = GameApp.Rules.GetResourceRules(delivery.ResourceType).BuyPrice;
			int money = _game.Run(() => Root.LocalPlayerMoney);
			for (int i = 0; i < delivery.Quantity; i++)
			{
				_game.Run(() => CareerComms.TradeBtn(window, delivery.ResourceType, "CommWindow/SellFmt").PerformClick());
				_game.Frames(2);
			}
			_game.WaitFor(() => !CareerGame.Career.Missions.Contains(mission));
			Assert.Equal(CompletionState.Completed, mission.Completion);
			Assert.Equal((int)Math.Round(delivery.Quantity * price * GameApp.Rules.CareerMode.ResourceDeliveryMissions.RewardMoneyPerSellPrice / 10) * 10, mission.RewardMoney);
			Assert.Equal(money + delivery.Quantity * price + mission.RewardMoney, _game.Run(() => Root.LocalPlayerMoney));
		}
	}

	/// <summary>A career of its own, whose player takes a mission to the next node.</summary>
	public class CareerJourneyTests
	{
		static GameRoot Root => CareerGame.Current!;

		[Fact]
		public void AVisitMissionIsPaidOnceTheShipJumpsThroughAGateToANodeTheGeneratorFilledByItsTier()
		{
			using var career = new CareerGame();
			GameFixture game = career.Game;
			void Wait(string step, Func<bool> condition, int seconds = 30)
			{
				try
				{
					game.WaitFor(condition, TimeSpan.FromSeconds(seconds));
				}
				catch (TimeoutException)
				{
					throw new TimeoutException(step);
				}
			}
			// The view (the map's or the system's) zoomed out with the mouse wheel until the point is on the screen.
			void ZoomOutUntilOnScreen(string what, Func<Halfling.Geometry.Vector2> screenPoint)
			{
				game.Run(() => App.Input.Mouse.MoveTo(new Halfling.Geometry.IntVector2(800, 450)));
				for (int i = 0; game.Run(screenPoint) is var at && (at.X < 50 || at.X > 1550 || at.Y < 50 || at.Y > 850); i++)
				{
					if (i == 20)
						throw new TimeoutException($"{what} at {at}, off the screen");
					game.Run(() => App.Input.Mouse.Scroll(-1));
					game.Frames(10);
				}
			}
			var player = game.Run(() => CareerGame.Player);
			var gate = game.Run(() => Root.Sim.Ships.First(s => s.TryGetSpecialComponent<Ships.Special.FtlGate>(out _)));
			var to = game.Run(() => gate.TryGetSpecialComponent<Ships.Special.FtlGate>(out var g) ? g.DestinationNode! : null!);

			// The station offers a visit to each node next to the start; the player accepts the one to the gate's node.
			var window = CareerComms.Hail(game, "CommWindow/Missions");
			var mission = game.Run(() => window.Callee.AI!.GetProvidedMissions(player).Single(m => m.Objectives.OfType<GotoNodeObjective>().Any(o => o.MapNodeID == to.UniqueID)));
			string title = game.Run(() => mission.GetTitle().Text);
			Assert.Equal($"Visit {game.Run(() => to.Name)}", title);
			CareerComms.Accept(game, window, mission);
			Wait("accepted", () => CareerGame.Career.Missions.Contains(mission));
			game.Run(() => window.CloseButton.PerformClick());

			// The career log lists it.
			game.Run(() => CareerTests.ByTip<ImageButton>(Root.Gui.MenuBar, "CareerLog/Title").PerformClick());
			Wait("log", () => Root.Gui.FloatingWindows.Descendants.OfType<CareerLogWindow>().Any());
			Assert.Contains(title, game.Run(() => Root.Gui.FloatingWindows.Descendants.OfType<CareerLogWindow>().Last().Descendants.OfType<Label>().Select(l => l.Text).ToList()));
			game.Run(() => Root.Gui.FloatingWindows.Descendants.OfType<CareerLogWindow>().Last().CloseButton.PerformClick());

			// The course plotted on the map to the node, the ship sent onto the gate readies its drive there, and jumps.
			game.Run(() => Root.Gui.ToggleMapButton.PerformClick());
			Wait("map", () => Root.ShowMap && Root.MapDisplayFactor == 1);
			ZoomOutUntilOnScreen("node", () => Root.Map.Viewport.TransformScreenPointFromWorld(to.Location));
			game.Run(() => ShipJobs.ByTip<ImageListItem>("GalaxyMap/PlotCourseTip").IsSelected = true);
			ShipJobs.Click(game, game.Run(() => Root.Map.Viewport.TransformScreenPointFromWorld(to.Location)));
			Wait("course", () => Root.DestinationMapNode.Confirmed == to && Root.ShowMap);
			game.Run(() => Root.Gui.ToggleMapButton.PerformClick());
			Wait("sim", () => !Root.ShowMap && Root.MapDisplayFactor == 0);
			game.Run(() => Root.Sim.PlayerInput.SelectSingleShip(player));
			game.Run(() => Root.Sim.Camera.ViewController.FocusOn(player));
			ZoomOutUntilOnScreen("gate", () => ShipJobs.ToScreen(gate.WorldCenter));
			// At double speed, the ship is sent onto the gate.
			game.Run(() => ShipJobs.ByTip<Button>("Hud/IncreaseSpeedTip").PerformClick());
			game.Run(() => ShipJobs.ByTip<ImageListItem>("Hud/MoveTip").IsSelected = true);
			ShipJobs.Click(game, game.Run(() => ShipJobs.ToScreen(gate.WorldCenter)));
			Assert.IsType<Ships.Commands.FtlGateJumpCommand>(game.Run(() => player.Commands.CurDisplayedCommand));
			var jump = game.Run(() => ShipJobs.ByTip<Button>("Hud/FtlDoJumpTip"));
			Wait("ready", () => Root.Gui.FtlJumpGui.SelfActive && jump.SelfInputActive, 120);
			(int money, int fame) before = game.Run(() => (Root.LocalPlayerMoney, CareerGame.Career.PlayerFame));
			game.Run(() => jump.PerformClick());
			Wait("jumped", () => Root.CurrentMapNode == to && !Root.IsDoingNodeJump && Root.Sim.Ships.Contains(player), 60);

			// Arrived: the mission is done and paid, and leaves the list.
			Wait("paid", () => !CareerGame.Career.Missions.Contains(mission));
			Assert.Equal((before.money + mission.RewardMoney, before.fame + mission.RewardFame), game.Run(() => (Root.LocalPlayerMoney, CareerGame.Career.PlayerFame)));
			Assert.True(mission.RewardMoney > 0);

			// The node has its own station and gates, and pirates of its tiers.
			game.Run(() =>
			{
				var tiers = CareerGame.Career.GetMapNodeData(to).TierRange!.Value;
				var ships = Root.Sim.Ships.ToList();
				Assert.Single(ships, s => Ships.Special.SpaceStation.GetStation(s, true) != null);
				Assert.Equal(to.Connections.Count, ships.Count(s => s.TryGetSpecialComponent<Ships.Special.FtlGate>(out _)));
				var pirates = ships.Where(s => s.Metadata.PlayerIndex == 1).ToList();
				Assert.NotEmpty(pirates);
				Assert.All(pirates, p =>
				{
					Assert.True(p.IsEnemiesWith(player));
					var builtin = GameApp.Rules.BuiltinShips[p.SpecialComponents.OfType<Simulation.Stasis.StasisShipSpawner.StasisHandler>().Single().OriginalSpawner.ShipID];
					Assert.Contains(new ID<BuiltinShipTag>("garvetix.pirate"), builtin.Tags!);
					Assert.InRange(builtin.Tier!.Value, tiers.Min, tiers.Max);
				});
			});
		}

		[Fact]
		public void EachGateOfANodeLeadsToADifferentNeighbourAndTheNodeJumpedToHasAGateBack()
		{
			using var career = new CareerGame();
			GameFixture game = career.Game;
			string Gates() => game.Run(() => string.Join(" ", Ships.Special.FtlGate.GetGates(Root.Sim).Select(g => g.DestinationNode!.Name).OrderBy(n => n)));
			string Neighbours() => game.Run(() => string.Join(" ", Root.CurrentMapNode.Connections.Select(n => n.Name).OrderBy(n => n)));
			Assert.Equal(Neighbours(), Gates());

			// The ship jumps to the neighbour of the first gate; there, a gate leads to each neighbour, one of them back.
			var (from, to) = game.Run(() => (Root.CurrentMapNode, Ships.Special.FtlGate.GetGates(Root.Sim).First().DestinationNode!));
			game.Run(() => Root.JumpToNode(to, false, new() { CareerGame.Player }));
			game.WaitFor(() => Root.CurrentMapNode == to && !Root.IsDoingNodeJump);
			Assert.Equal(Neighbours(), Gates());
			Assert.Contains(from.Name, Gates());
		}
	}

	/// <summary>Careers of their own, whose player builds with metal bought from the station, hires its crew for the new berths and trades with it still, builds with metal floating off the ship, or has a part taken apart.</summary>
	public class CareerBuildAndHireTests
	{
		static GameRoot Root => CareerGame.Current!;

		/// <summary>
		/// The player's ship selected and zoomed in on, its build toolbox open on blueprints, which pauses the game, once no other
		/// ship flies over the cells to be built or taken apart (the career's patrols pass by): a ship over them blocks the work, as
		/// the construction tests it.
		/// </summary>
		static void OpenTheBuildToolboxOnBlueprints(GameFixture game, Ships.Ship player, Halfling.Geometry.IntRect cells)
		{
			game.Run(() => Root.Sim.PlayerInput.SelectSingleShip(player));
			game.Run(() => Root.Sim.Camera.ViewController.FocusOn(player));
			game.Run(() => App.Input.Mouse.MoveTo(new Halfling.Geometry.IntVector2(800, 450)));
			for (int i = 0; i < 40 && ShipJobs.AtCell(game, player, new Halfling.Geometry.Vector2(1, 0)).DistanceTo(ShipJobs.AtCell(game, player, default)) < 10; i++)
			{
				game.Run(() => App.Input.Mouse.Scroll(1));
				game.Frames(2);
			}
			game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = true);
			game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
			game.WaitFor(() => !Ships.ShipUpdateInfo.TestBlockage(player, cells, true), TimeSpan.FromSeconds(60));
			game.Run(() => ShipJobs.ByTip<ToggledImageButton>("BuildBox/BlueprintsTip").IsSelected = true);
		}

		/// <summary>
		/// Crew quarters laid as a blueprint at a cell of the player's ship, zoomed in on it, and constructed; the game, paused while
		/// blueprints are laid, goes on once the build toolbox is closed, and the crew carry the metal there and build it, from
		/// outside through the airlock. Gives the metal that floated loose when Construct was clicked.
		/// </summary>
		static int BuildCrewQuarters(GameFixture game, Ships.Ship player, Halfling.Geometry.IntVector2 at, TimeSpan timeout)
		{
			var metal = new ID<Resources.ResourceRules>("garvetix.metal");
			OpenTheBuildToolboxOnBlueprints(game, player, new Halfling.Geometry.IntRect(at, new Halfling.Geometry.IntVector2(2, 2)));
			ShipJobs.Place(game, player, "Systems", "Parts/CrewQuarters", at);
			var construct = game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/ConstructTip"));
			game.WaitFor(() => ShipJobs.Blueprints(player).Contains("garvetix.crew_quarters@" + at) && construct.SelfInputActive);
			int loose = game.Run(() => Root.Sim.Nuggets.Where(n => n.ResourceType == metal).Sum(n => n.Quantity));
			game.Run(() => construct.PerformClick());
			game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = false);
			game.WaitFor(() => player.Parts.Any(p => p.Rules.ID.ToString() == "garvetix.crew_quarters" && p.Location == at && !p.IsUnderConstruction)
				&& player.ConstructionManager.QueuedPartConstructions.Count == 0, timeout);
			return loose;
		}

		[Fact]
		public void AnArmorPlateErasedAndConstructedIsTakenApartByTheCrewFromOutsideAndItsMetalComesBack()
		{
			using var career = new CareerGame();
			GameFixture game = career.Game;
			var player = game.Run(() => CareerGame.Player);
			var metal = new ID<Resources.ResourceRules>("garvetix.metal");
			int Metal() => player.Resources.GetResourceTotal(metal);
			int before = game.Run(Metal);
			// The armor at the top of the left side, which no crew can walk to.
			var at = new Halfling.Geometry.IntVector2(-2, -3);

			// At double speed, the armor is erased from the blueprints and the removal constructed.
			game.Run(() => ShipJobs.ByTip<Button>("Hud/IncreaseSpeedTip").PerformClick());
			OpenTheBuildToolboxOnBlueprints(game, player, new Halfling.Geometry.IntRect(at, Halfling.Geometry.IntVector2.One));
			game.Run(() => ShipJobs.ByTip<ImageListItem>("BuildBox/EraseTip").IsSelected = true);
			ShipJobs.Click(game, ShipJobs.AtCell(game, player, (Halfling.Geometry.Vector2)at + new Halfling.Geometry.Vector2(0.5f, 0.5f)));
			var construct = game.Run(() => ShipJobs.ByTip<ImageButton>("BuildBox/ConstructTip"));
			game.WaitFor(() => !ShipJobs.Blueprints(player).Contains("garvetix.armor@" + at) && construct.SelfInputActive);
			game.Run(() => construct.PerformClick());
			game.Run(() => Root.Gui.ShipGui.BuildButton.IsSelected = false);

			// A crew member goes out through the airlock and takes it apart; the metal it drops is carried into the hold.
			game.WaitFor(() => !ShipJobs.Parts(player).Contains("garvetix.armor@" + at) && player.ConstructionManager.QueuedPartDeconstructions.Count == 0
				&& Metal() > before, TimeSpan.FromSeconds(120));
		}

		[Fact]
		public void MetalBoughtAtTheTradeTabBuildsCrewQuartersWhoseBerthsAreHired()
		{
			using var career = new CareerGame();
			GameFixture game = career.Game;
			var player = game.Run(() => CareerGame.Player);
			var metal = new ID<Resources.ResourceRules>("garvetix.metal");
			int Metal() => player.Resources.GetResourceTotal(metal);
			// A crew quarters and the two doors laid with it behind the hold.
			const int bought = 40;
			var at = new Halfling.Geometry.IntVector2(0, 6);

			// At double speed, a freighter brings the station metal; the trade tab sells it into the ship's hold, a unit a click.
			game.Run(() => ShipJobs.ByTip<Button>("Hud/IncreaseSpeedTip").PerformClick());
			game.WaitFor(() => CareerComms.Station.Resources.GetResourceTotal(metal) >= bought, TimeSpan.FromSeconds(300));
			var window = CareerComms.Hail(game, "CommWindow/Trade");
			int money = game.Run(() => Root.LocalPlayerMoney);
			for (int i = 0; i < bought; i++)
				game.Run(() => CareerComms.TradeBtn(window, metal, "CommWindow/BuyFmt").PerformClick());
			game.WaitFor(() => Metal() == bought);
			Assert.Equal(money - bought * GameApp.Rules.GetResourceRules(metal).BuyPrice, game.Run(() => Root.LocalPlayerMoney));
			game.Run(() => window.CloseButton.PerformClick());

			// Crew quarters built behind the hold; loose metal floating within the crew's reach (some may float about the
			// station) goes into the build too, and the hold's metal is spent on it, all but what loose metal gave.
			int loose = BuildCrewQuarters(game, player, at, TimeSpan.FromSeconds(300));
			Assert.InRange(game.Run(Metal), 0, loose);

			// The hire tab hires two for the new berths, each for the hire cost; then the ship is full.
			window = CareerComms.Hail(game, "CommWindow/HireCrew");
			(int money, int crew) before = game.Run(() => (Root.LocalPlayerMoney, player.Crew.Assigned.Count));
			for (int i = 1; i <= 2; i++)
			{
				game.Run(() => CareerComms.Btn(window, "CommWindow/HireCrewFmt").PerformClick());
				game.WaitFor(() => player.Crew.Assigned.Count == before.crew + i);
			}
			Assert.Equal(before.money - 2 * GameApp.Rules.CareerMode.CrewHireCost, game.Run(() => Root.LocalPlayerMoney));
			game.Frames(2);
			Assert.False(game.Run(() => CareerComms.Btn(window, "CommWindow/HireCrewFmt").SelfInputActive));

			// The station, its last crew hired, is still hailed with the comms tool, and its trade tab buys a unit of fuel.
			Assert.Equal(0, game.Run(() => CareerComms.Station.Crew.Assigned.Count));
			window = CareerComms.Hail(game, "CommWindow/Trade");
			var fuel = new ID<Resources.ResourceRules>("garvetix.fuel");
			money = game.Run(() => Root.LocalPlayerMoney);
			game.Run(() => CareerComms.TradeBtn(window, fuel, "CommWindow/SellFmt").PerformClick());
			game.WaitFor(() => Root.LocalPlayerMoney == money + GameApp.Rules.GetResourceRules(fuel).BuyPrice);
		}

		[Fact]
		public void MetalFloatingFortyUnitsOffTheShipIsFetchedByTheCrewAndBuildsCrewQuarters()
		{
			using var career = new CareerGame();
			GameFixture game = career.Game;
			var player = game.Run(() => CareerGame.Player);
			var metal = new ID<Resources.ResourceRules>("garvetix.metal");
			var at = new Halfling.Geometry.IntVector2(0, 6);

			// Four nuggets of 10 metal, what crew quarters and their two doors cost, float 40 units off the ship's bounds,
			// on its far side from the station; the crew fly out for them and back within their oxygen.
			game.Run(() =>
			{
				var bounds = player.DetWorldBoundingCircle;
				var away = (bounds.Center - CareerComms.Station.DetWorldCenter).Normalize();
				for (int i = 0; i < 4; i++)
					Root.Sim.Nuggets.AddNugget(new Resources.Nugget(metal, 10, bounds.Center + away * (bounds.Radius + 40 + i), default));
			});
			game.Run(() => ShipJobs.ByTip<Button>("Hud/IncreaseSpeedTip").PerformClick());
			BuildCrewQuarters(game, player, at, TimeSpan.FromSeconds(120));
		}
	}

	/// <summary>A career of its own, whose player attacks the station (its factions hunt the player).</summary>
	public class CareerAttackTests
	{
		static GameRoot Root => CareerGame.Current!;

		[Fact]
		public void TheScoutOrderedToAttackTheNeutralStationFiresAndHitsItAndThePlayerIsWantedUntilTheTimeRunsDown()
		{
			using var career = new CareerGame();
			GameFixture game = career.Game;
			var (player, station) = game.Run(() => (CareerGame.Player, CareerComms.Station));
			int health = game.Run(() => station.Parts.Sum(p => p.Health));
			var bar = game.Run(() => Root.Gui.CurrenciesBox.Children.OfType<ProgressBar>().Single(b => (b.ToolTips.TextProvider as Localization.KeyString)?.Key == "Hud/WantedTip"));

			// At double speed, the Scout, selected, is ordered with the Attack tool onto the station, in view.
			game.Run(() => ShipJobs.ByTip<Button>("Hud/IncreaseSpeedTip").PerformClick());
			game.Run(() => Root.Sim.PlayerInput.SelectSingleShip(player));
			game.Run(() => App.Input.Mouse.MoveTo(new Halfling.Geometry.IntVector2(800, 450)));
			game.Run(() => Root.Sim.Camera.ViewController.FocusOn(station));
			game.Frames(2);
			game.Run(() => ShipJobs.ByTip<ImageListItem>("Hud/AttackTip").IsSelected = true);
			ShipJobs.Click(game, game.Run(() => ShipJobs.ToScreen(station.WorldCenter)));
			Assert.True(game.Run(() => player.Commands.CurDisplayedCommand is Ships.Commands.AttackCommand a && a.Target == station));

			// Its cannon fires on the station, which is no enemy, and a shell hits it: the player is wanted, and the bar
			// shows the whole time. (Another faction's patrol may hit the station first, which makes no one wanted.)
			game.WaitFor(() => Root.Sim.Bullets.Any(b => b.SourceShip == player), TimeSpan.FromSeconds(60));
			game.WaitFor(() => ((CareerSimModeManager)Root.Sim.Mode).Wanted.IsLocalPlayerWanted && bar.SelfActive && bar.Value == 1, TimeSpan.FromSeconds(120));
			Assert.True(game.Run(() => station.Parts.Sum(p => p.Health) < health));

			// Once no ship of the player's is in their sight, the time runs down.
			CareerGameOverTests.AbandonTheShip(game);
			game.WaitFor(() => bar.SelfActive && bar.Value < 1);
		}
	}

	/// <summary>A career whose player is left without ships.</summary>
	public class CareerGameOverTests
	{
		/// <summary>The player selects the ship, abandons it through the ship card's menu, and confirms.</summary>
		internal static void AbandonTheShip(GameFixture game)
		{
			var ship = game.Run(() => CareerGame.Player);
			game.Run(() => CareerGame.Current!.Sim.PlayerInput.SelectSingleShip(ship));
			game.WaitFor(() => CareerGame.Current!.Gui.ShipGui.ShipsCard.Menu.IsActive);
			game.Run(() =>
			{
				var menu = CareerGame.Current!.Gui.ShipGui.ShipsCard.Menu;
				Assert.True(menu.PerformClick());
				Assert.True(TestWidgets.FindButton(menu.MenuBox, "Hud/AbandonShip").PerformClick());
			});
			game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
		}

		static GameOverGui? Shown => CareerGame.Current?.Gui.RootWidget.Descendants.OfType<GameOverGui>().SingleOrDefault();

		[Fact]
		public void WhenThePlayerHasNoShipLeftTheGameOverScreenOffersLoadingANewGameAndQuitting()
		{
			using var career = new CareerGame();
			GameFixture game = career.Game;
			var saved = game.Run(() => CareerGame.Current!);
			game.Run(() => saved.QuickSave());
			game.WaitFor(() => saved.LastSaveFile != null && !saved.IsGameSavingBlocked);
			Assert.Null(game.Run(() => Shown));

			AbandonTheShip(game);
			game.WaitFor(() => Shown != null);
			game.Run(() =>
			{
				var screen = Shown!;
				Assert.Equal("You will be remembered as Nobody.", screen.Descendants.OfType<Label>().Select(l => l.Text).Single(t => t.StartsWith("You")));
				var buttons = screen.Descendants.OfType<Button>().Select(b => ((Localization.KeyString)b.TextProvider!).Key).ToList();
				// A single player game has no abort.
				Assert.Equal(new[] { "GameMenu/LoadGame", "CareerMode/LoadLastSave", "GameMenu/NewGame", "GameMenu/QuitToMenu" }, buttons);
				Assert.True(TestWidgets.FindButton(screen, "CareerMode/LoadLastSave").SelfInputActive);
			});

			// Load Game and New Game open their dialogs, which cancel back to the game.
			foreach (var (button, dialog) in new[] { ("GameMenu/LoadGame", typeof(LoadSaveGameDialog)), ("GameMenu/NewGame", typeof(NewGameDialog)) })
			{
				game.Run(() => TestWidgets.FindButton(Shown!, button).PerformClick());
				game.WaitFor(() => dialog.IsInstanceOfType(App.Director.PeekState()));
				game.Run(() => TestWidgets.FindButton(((GuiRoot)App.Director.PeekState()!).RootWidget, "Misc/Cancel").PerformClick());
				game.WaitFor(() => App.Director.PeekState() is GameRoot);
			}
			game.Run(() => TestWidgets.FindButton(Shown!, "CareerMode/LoadLastSave").PerformClick());

			// The last save brings the career back with its ship, and no game over.
			game.WaitFor(() => CareerGame.Current != saved && CareerGame.Current != null);
			game.Frames(2);
			Assert.Single(game.Run(() => CareerGame.Current!.Sim.Ships.HumanPlayerShips.ToList()));
			Assert.Null(game.Run(() => Shown));

			// Lost again, Quit to Menu leaves for the title screen.
			AbandonTheShip(game);
			game.WaitFor(() => Shown != null);
			game.Run(() => TestWidgets.FindButton(Shown!, "GameMenu/QuitToMenu").PerformClick());
			// Under the game waits the title screen, with the notice that Steam is not running on top.
			game.WaitFor(() => CareerGame.Current == null && App.Director.PeekState() is OneButtonDialog);
			game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}
	}

	/// <summary>A career of its own, changed and saved.</summary>
	public class CareerSaveTests
	{
		[Fact]
		public void BoughtTechsUnlockTheirPartsAndACareerKeepsItsStateThroughSaveAndLoad()
		{
			using var career = new CareerGame();
			GameFixture game = career.Game;
			var techs = GameApp.Rules.CareerMode.TechsByID;
			var armorTech = new ID<TechRules>("garvetix.armor_plating");
			var cannonTech = new ID<TechRules>("garvetix.cannons");
			string? Lock(string part) => game.Run(() =>
			{
				var rules = CareerGame.Player.Rules.PartsByID[new ID<PartRules>(part)];
				return CareerGame.Career.IsPartLocked(rules, false, false, out var tip) ? tip.Text : null;
			});

			// Parts that a tech unlocks are locked until it is bought; the others are free.
			Assert.Equal("Needs the tech Armor Plating.", Lock("garvetix.armor"));
			Assert.Equal("Needs the tech Cannons.", Lock("garvetix.cannon"));
			Assert.Null(Lock("garvetix.structure"));

			// A tech whose prerequisites are locked can't be bought; one that can is paid for and unlocks its parts.
			game.Run(() =>
			{
				var ship = CareerGame.Player;
				CareerGame.Current.NetManager.EnqueueInput(new CommTechsTab.MPBuyTechInput(ship, cannonTech));
				CareerGame.Current.NetManager.EnqueueInput(new CommTechsTab.MPBuyTechInput(ship, armorTech));
			});
			game.Frames(5);
			int money = GameApp.Rules.CareerMode.StartingMoney - techs[armorTech].Cost;
			Assert.Equal(money, game.Run(() => CareerGame.Current!.LocalPlayerMoney));
			Assert.Null(Lock("garvetix.armor"));
			Assert.NotNull(Lock("garvetix.cannon"));

			// A mission of the station's accepted.
			var (mission, offered) = game.Run(() =>
			{
				var station = CareerComms.Station;
				var missions = station.AI!.GetProvidedMissions(CareerGame.Player);
				var m = missions[0];
				CareerGame.Current!.NetManager.EnqueueInput(new CommMissionsTab.MPAcceptMissionInput(CareerGame.Player, station, 0));
				return (m.GetTitle().Text, missions.Count - 1);
			});
			game.WaitFor(() => CareerGame.Career.Missions.Count == 1);

			// A quick-save loads back as the same career: money, techs, starter ship, galaxy, reputations, the system's
			// station and gates, and the missions, accepted and offered.
			string System() => game.Run(() => string.Join(";", CareerGame.Current!.Sim.Ships.Select(s => $"{s.Metadata.PlainShipName} {s.Metadata.PlayerIndex} {s.AI?.Rules.ID}").OrderBy(t => t)));
			string system = System();
			var saved = game.Run(() => CareerGame.Current!);
			string Galaxy() => game.Run(() => string.Join(";", CareerGame.Current!.Map.Nodes.Select(n =>
				$"{n.Location} {CareerGame.Career.GetMapNodeData(n).TierRange} {CareerGame.Career.GetMapNodeData(n).IsInitNode} {n.ControllingFaction}")));
			string galaxy = Galaxy();
			game.Run(() => saved.QuickSave());
			game.WaitFor(() => saved.LastSaveFile != null && !saved.IsGameSavingBlocked);
			// The save list reads the career's money, fame and tiers from the file's header.
			var header = GameRoot.GetHeaderInfo((string)(Halfling.IO.FilePath)saved.LastSaveFile);
			Assert.Equal(("CareerMode", money, 0), (header.Mode, header.Credits, header.Fame));
			Assert.Equal(1, header.Tier!.Value.Min);
			game.Run(() => saved.QuickLoad());
			game.WaitFor(() => CareerGame.Current != saved && CareerGame.Current != null);
			game.Frames(2);
			Assert.Equal(money, game.Run(() => CareerGame.Current!.LocalPlayerMoney));
			Assert.Null(Lock("garvetix.armor"));
			Assert.NotNull(Lock("garvetix.cannon"));
			Assert.Equal(GameApp.Rules.CareerMode.StarterShips[0].Ship.ShipName, game.Run(() => CareerGame.Player.Metadata.PlainShipName));
			Assert.Equal(galaxy, Galaxy());
			// The explored sectors load back: the corners of the sector grid, outside the unexplored radius, stay explored.
			Assert.True(game.Run(() => ((CareerSimModeManager)CareerGame.Current!.Sim.Mode).Exploration.IsExplored(new Halfling.Geometry.Vector2(0.95f, 0.95f) * GameApp.Rules.CareerMode.Exploration.UnexploredRadius)));
			Assert.All(GameApp.Rules.Factions, f => Assert.Equal(0, game.Run(() => CareerGame.Career.GetFactionReputation(f.ID))));
			Assert.Equal(system, System());
			Assert.Equal(new[] { mission }, game.Run(() => CareerGame.Career.Missions.Select(m => m.GetTitle().Text).ToArray()));
			Assert.True(game.Run(() => CareerGame.Career.Missions[0].Objectives.Single().IsActive));
			// The station answers a hail again, and offers the missions that were left.
			var window = CareerComms.Hail(game, "CommWindow/Missions");
			Assert.Equal(offered, game.Run(() => window.Descendants.OfType<Button>().Count(b => b.TextProvider is Localization.KeyString { Key: "CommWindow/AcceptMission" })));
		}
	}
}
