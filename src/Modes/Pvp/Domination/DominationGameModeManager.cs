/*
 * Runs the Domination PvP mode on the game side. It defines the networked inputs that players send
 * to set, remove and buy fleet ships and to restock ship resources and crew, and the manager that
 * builds the GUI for them. GUI handlers only create these inputs and enqueue them on
 * Game.NetManager. Each input's Execute later runs with the sender's player index, checks money
 * and legality again, and then changes the shared Init.MPPlayers ship lists, player money, or the
 * ship and SimMode. Spendable money is capped by the player's remaining fleet value, and
 * Init.ShareTeamFunds decides whether team income and purchases are split among players or
 * mirrored to each of them. Running income totals per player and per team are serialized with the
 * mode and feed the scoreboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using static Halfling.App;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Dialogs;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using static Garvetix.Gui.Multiplayer.GameSetupScreen;

namespace Garvetix.Modes.Pvp.Domination
{
	/// <summary>
	/// Game-side manager for Domination: it pairs with DominationSimModeManager (SimMode) and
	/// applies the mode's inputs against Init's per-player ship slots.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DominationMode")]
	class DominationGameModeManager : PvpGameModeManager
	{
		/// <summary>
		/// Puts a ship design into one of the sender's fleet slots, either replacing a filled slot
		/// or appending after the last one.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetShip_Domination")]
		class MPSetShipInput : MPInput
		{
			[Serialize]
			public int ShipIndex;
			[Serialize]
			public byte[] ShipData;
			[Serialize]
			public string ShipName;
			[Serialize]
			public byte[] IconData;

			public MPSetShipInput(int shipIndex, byte[] shipData, string shipName, byte[] iconData)
			{
				ShipIndex = shipIndex;
				ShipData = shipData;
				ShipName = shipName;
				IconData = iconData;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				var mode = (DominationGameModeManager)game.Mode;
				var shipList = mode.Init.MPPlayers[playerIndex];
				int oldShipCount = shipList.Ships.Count;
				// An index past the end is clamped to the count, so it means "append". For
				// example, with 3 ships, int.MaxValue becomes 3 and the design is added as the
				// fourth slot. Indices below 0 or at 5 and above are dropped, so a fleet never
				// grows beyond five slots.
				int shipIndex = Mathx.Min(ShipIndex, oldShipCount);
				if (shipIndex < 0 || shipIndex >= 5)
					return;
				int shipCost;
				using (var ms = new MemoryStream(ShipData))
				{
					// Only the ship cost is taken from the design metrics. It is stored in
					// MPShipInit so that buying can check it later without parsing the design
					// again.
					Ship.LoadMetrics(ms, out _, out _, out shipCost, out _, out _, out _, out _);
				}
				if (shipIndex < shipList.Ships.Count)
					shipList.Ships[shipIndex] = new MPShipInit(ShipData, IconData, ShipName, shipCost);
				else
					shipList.Ships.Add(new MPShipInit(ShipData, IconData, ShipName, shipCost));

				// The sim's cached copy of this slot is refreshed. Only the local player's buttons
				// are rebuilt, because those are the only ones on screen.
				mode.SimMode.RefreshCachedShip(playerIndex, shipIndex);

				if (playerIndex == game.LocalPlayerIndex)
					mode.RefreshShipButtons();
			}
		}

		/// <summary>
		/// Removes a fleet slot. Later slots shift down one place, and an out-of-range index is
		/// ignored.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "RemoveShip_Domination")]
		class MPRemoveShipInput : MPInput
		{
			[Serialize]
			public int ShipIndex;

			public MPRemoveShipInput(int shipIndex)
			{
				ShipIndex = shipIndex;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				var mode = (DominationGameModeManager)game.Mode;
				var shipList = mode.Init.MPPlayers[playerIndex];
				if (ShipIndex >= 0 && ShipIndex < shipList.Ships.Count)
				{
					shipList.Ships.RemoveAt(ShipIndex);
					// The sim is told the index after RemoveAt, so it must treat every later slot
					// as having moved down by one.
					mode.SimMode.OnShipRemoved(playerIndex, ShipIndex);
					if (playerIndex == game.LocalPlayerIndex)
						mode.RefreshShipButtons();
				}
			}
		}

		/// <summary>
		/// Spawns a new ship from one of the sender's stored slot designs, provided the cost is
		/// within spendable money and at least Init.MinShipValue.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "BuyShip_Domination")]
		class MPBuyShipInput : MPInput
		{
			[Serialize]
			public int ShipIndex;

			public MPBuyShipInput(int shipIndex)
			{
				ShipIndex = shipIndex;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				var mode = (DominationGameModeManager)game.Mode;
				var shipList = mode.Init.MPPlayers[playerIndex];
				if (ShipIndex < 0 || ShipIndex >= shipList.Ships.Count)
					return;
				var ship = shipList.Ships[ShipIndex];
				var playerState = game.GetPlayerState(playerIndex, true);
				// GetSpendableMoney is already capped by the remaining fleet value, so this check
				// also keeps the fleet under its limit.
				if (ship.ShipCost <= mode.GetSpendableMoney(playerIndex) && ship.ShipCost >= mode.Init.MinShipValue)
				{
					mode.SimMode.SpawnNewShip(playerIndex, ShipIndex, false);
					// With shared funds, each undefeated player on the buyer's team is charged the
					// full cost so their balances stay mirrored. For example, a 1000-credit ship
					// and three such players deduct 1000 from each. Otherwise only the buyer pays.
					if (mode.Init.ShareTeamFunds)
					{
						foreach (int teamPlayerIndex in mode.Players)
						{
							var teamPlayerState = game.GetPlayerState(teamPlayerIndex, true);
							if (teamPlayerState.Team == playerState.Team && !mode.IsPlayerDefeated(teamPlayerIndex))
								teamPlayerState.AddMoney(-ship.ShipCost);
						}
					}
					else
						playerState.AddMoney(-ship.ShipCost);
				}
			}
		}

		/// <summary>
		/// Fills each stackable resource on one ship up to its capacity and charges the sender
		/// BuyPrice for every unit added.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "RestockResources_Domination")]
		public class MPRestockResourcesInput : MPInput
		{
			[Serialize]
			public Ship Ship { get; private set; }

			public MPRestockResourcesInput(Ship ship)
			{
				if (ship == null)
					throw new ArgumentNullException(nameof(ship));
				Ship = ship;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				// The ship is checked again at execution time because it may have changed since
				// the click. The sender must be able to command its crew, and the ship must be
				// construction-legal and in InstantCredits construction mode.
				if (Ship == null || !Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex))
					return;

				if (!Ship.IsConstructionLegal || game.Sim.Mode.GetConstructionMode(Ship) != ConstructionMode.InstantCredits)
					return;

				// The cost is taken from Confirmed values here, while the GUI previews the cost
				// with Displayed values.
				int? cost = GetRestockCost(Ship, MPValueType.Confirmed);
				if (cost == null)
					return;
				var mode = (DominationGameModeManager)game.Mode;
				if (cost > mode.GetSpendableMoney(playerIndex))
					return;
				// The temporary dictionary comes from a pool and is returned when the using block
				// ends.
				using(var resourceCounts = TempDictionary<ID<ResourceRules>, int>.Alloc())
				{
					GetRestockableResources(Ship, resourceCounts, MPValueType.Confirmed);
					foreach (var rules in GameApp.Rules.Resources)
					{
						int count = resourceCounts.GetCount(rules.ID);
						if (count > 0)
						{
							int amount = Ship.Resources.AddResources(rules.ID, count, true);
						}
					}
					// Only the sending player's state is charged, once for the whole ship, using
					// the cost computed before the resources were added.
					var playerState = game.GetPlayerState(playerIndex, true);
					playerState.AddMoney(-cost.Value);
				}
			}

			/// <summary>
			/// Adds up BuyPrice times the missing count for each entry, and returns null when the
			/// dictionary is empty. For example, 20 missing units at price 5 plus 10 missing units
			/// at price 2 give 120.
			/// </summary>
			public static int? GetRestockCost(Ship ship, MPValueType valueType)
			{
				using(var resourceCounts = TempDictionary<ID<ResourceRules>, int>.Alloc())
				{
					GetRestockableResources(ship, resourceCounts, valueType);
					if (resourceCounts.Count > 0)
					{
						int totalCost = 0;
						foreach (var (resource, count) in resourceCounts)
						{
							totalCost += resource.GetResourceRules().BuyPrice * count;
						}
						return totalCost;
					}
					return null;
				}
			}

			/// <summary>
			/// Sums the per-ship costs and skips ships that return null. The result is null only
			/// when the sequence is empty or every ship returns null.
			/// </summary>
			public static int? GetRestockCost(IEnumerable<Ship> ships, MPValueType valueType)
			{
				if (ships == null)
					throw new ArgumentNullException(nameof(ships));
				int? sum = null;
				foreach(var ship in ships)
				{
					var cost = GetRestockCost(ship, valueType);
					if (cost.HasValue)
					{
						int singleCost = cost.Value;
						if (sum.HasValue)
							sum = sum.Value + singleCost;
						else
							sum = singleCost;
					}
				}
				return sum;
			}

			/// <summary>
			/// Sets an entry for each stackable resource to its remaining capacity under the given
			/// value type, clamped at 0. Non-stackable resources get no entry.
			/// </summary>
			public static void GetRestockableResources(Ship ship, Dictionary<ID<ResourceRules>, int> resourceCounts, MPValueType valueType)
			{
				if (ship == null)
					throw new ArgumentNullException(nameof(ship));
				foreach (var rules in GameApp.Rules.Resources)
				{
					if (rules.IsStackable)
					{
						int missingResources = Mathx.Max(ship.Resources.GetRemainingCapacity(rules.ID, false, true, true, false, false, false, false, null, valueType), 0);
						resourceCounts.SetCount(rules.ID, missingResources);
					}
				}
			}
		}

		/// <summary>
		/// Fills a ship's remaining crew capacity with crew created at random parts, at CostPerCrew
		/// each. Unlike resource restocking, it needs only IsConstructionLegal and not a particular
		/// construction mode.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "RestockCrew_Domination")]
		public class MPRestockCrewInput : MPInput
		{
			[Serialize]
			public Ship Ship { get; private set; }

			public MPRestockCrewInput(Ship ship)
			{
				if (ship == null)
					throw new ArgumentNullException(nameof(ship));
				Ship = ship;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (Ship == null || !Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex) || !Ship.IsConstructionLegal)
					return;

				int? cost = GetRestockCost(Ship);
				if (cost == null)
					return;
				var mode = (DominationGameModeManager)game.Mode;
				if (cost > mode.GetSpendableMoney(playerIndex))
					return;

				Ship.Crew.CreateCrewsAtRandomParts(Ship.Crew.RemainingCrewCapacity);

				var playerState = game.GetPlayerState(playerIndex, true);
				playerState.AddMoney(-cost.Value);
			}

			/// <summary>
			/// The cost is missing crew times CostPerCrew, for example 4 × 50 = 200. It is null
			/// when no crew is missing.
			/// </summary>
			public static int? GetRestockCost(Ship ship)
			{
				int misingCrew = ship.Crew.RemainingCrewCapacity;
				return misingCrew > 0 ? misingCrew * GameApp.Rules.Crew.CostPerCrew : null;
			}

			/// <summary>
			/// Uses the same null-skipping sum as the resource version: null means no ship in the
			/// selection needs crew.
			/// </summary>
			public static int? GetRestockCost(IEnumerable<Ship> ships)
			{
				if (ships == null)
					throw new ArgumentNullException(nameof(ships));
				int? sum = null;
				foreach(var ship in ships)
				{
					var cost = GetRestockCost(ship);
					if (cost.HasValue)
					{
						int singleCost = cost.Value;
						if (sum.HasValue)
							sum = sum.Value + singleCost;
						else
							sum = singleCost;
					}
				}
				return sum;
			}
		}

		/// <summary>
		/// Null for observers, because the buttons are only built for players, so Update and
		/// Dispose check for null. Child order matches fleet slot order.
		/// </summary>
		LayoutBox<ShipButton, Widget> _shipButtons;
		Label _fleetValueLbl;
		public DominationModeRules Rules { get { return GameApp.Rules.DominationMode; } }
		public DominationSimModeManager SimMode { get { return (DominationSimModeManager)Sim.Mode; } }
		public new DominationInit Init { get { return (DominationInit)base.Init; } }
		/// <summary>
		/// Cumulative income per team and, below, per player. Both are serialized with the mode and
		/// only grow through AddTeamIncome.
		/// </summary>
		[Serialize(ReadContentOnly = true)]
		readonly Dictionary<int, int> _totalTeamIncome = new Dictionary<int, int>();
		[Serialize(ReadContentOnly = true)]
		readonly Dictionary<int, int> _totalPlayerIncome = new Dictionary<int, int>();

		public DominationGameModeManager(GameRoot game, PvpInit init)
			: base(game, init)
		{
		}

		/// <summary>
		/// Constructor used when the mode is read back through generic serialization.
		/// </summary>
		[GenericConstructor]
		protected DominationGameModeManager(GenericSerialReader reader)
			: base(reader)
		{
		}

		/// <summary>
		/// The ship buttons are disposed one by one after the base cleanup.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			if (_shipButtons != null)
			{
				foreach (var shipButton in _shipButtons.Children)
				{
					shipButton.Dispose();
				}
			}
		}

		public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
		{
			return new DominationSimModeManager(sim);
		}

		/// <summary>
		/// Each team gets its starting funds through AddTeamIncome, and then the totals are cleared
		/// so that starting money is not counted as earned income. Reversing these two steps would
		/// record the starting funds.
		/// </summary>
		public override void FinishInitNewGame()
		{
			foreach (int team in Teams)
			{
				AddTeamIncome(team, Init.TeamFunds);
			}
			_totalPlayerIncome.Clear();
			_totalTeamIncome.Clear();
		}

		/// <summary>
		/// Accepts whatever the base mode allows, plus this mode's inputs. Setting or removing
		/// ships is allowed only while Init.AllowChangeShips is set.
		/// </summary>
		public override bool AllowMPInput(MPInput mpInput, int sourcePlayerIndex, MessengerID sourcePlayerID)
		{
			if (base.AllowMPInput(mpInput, sourcePlayerIndex, sourcePlayerID))
				return true;
			switch (mpInput)
			{
				case MPBuyShipInput _:
				case MPRestockResourcesInput _:
				case MPRestockCrewInput _:
				case MPSetShipInput _ when Init.AllowChangeShips:
				case MPRemoveShipInput _ when Init.AllowChangeShips:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Enables a filled slot's buy input only when its cost fits the local player's spendable
		/// money. The whole button box is disabled once the local player is defeated or the battle
		/// ends, and nothing here enables it again.
		/// </summary>
		public override void Update()
		{
			base.Update();
			if (_shipButtons != null)
			{
				int spendableMoney = GetSpendableMoney(Game.LocalPlayerIndex);
				for (int shipIndex = 0; shipIndex < _shipButtons.Children.Count; shipIndex++)
				{
					var shipButton = _shipButtons.Children[shipIndex];
					if (shipButton.Mode == ShipButton.ShipButtonMode.HasShip)
					{
						// The button index doubles as the slot index because the buttons are
						// created and refreshed in slot order.
						var ship = Init.MPPlayers[Game.LocalPlayerIndex].Ships[shipIndex];
						shipButton.ShipInputActive = ship.ShipCost <= spendableMoney;
					}
				}
				if (IsPlayerDefeated(Game.LocalPlayerIndex) || IsBattleEnded)
					_shipButtons.SelfInputActive = false;
			}
			if (_fleetValueLbl != null)
			{
				int fleetValue = GetPlayerMaxFleetValue(Game.LocalPlayerIndex);
				// With shared funds, the current fleet value is counted for the whole team. It is
				// compared against the player's maximum from GetPlayerMaxFleetValue.
				int shipValue = Init.ShareTeamFunds ? SimMode.GetTeamFleetValue(Game.LocalPlayerState.Team) : SimMode.GetPlayerFleetValue(Game.LocalPlayerIndex);
				_fleetValueLbl.Text = Strings.FormatText("DominationMode/FleetValueFmt", shipValue.ToXmlShortMoneyString(), fleetValue.ToXmlShortMoneyString());
			}
		}

		/// <summary>
		/// Takes the smaller of the player's money and the remaining fleet value. For example, 5000
		/// credits with 3000 fleet value left gives 3000.
		/// </summary>
		public override int GetSpendableMoney(int playerIndex)
		{
			return Mathx.Min(base.GetSpendableMoney(playerIndex), SimMode.GetPlayerRemainingFleetValue(playerIndex));
		}

		/// <summary>
		/// Gives income to the team's undefeated players only. If there are none, nothing is paid
		/// or recorded.
		/// </summary>
		public void AddTeamIncome(int team, int amount)
		{
			using (var TheseGuys = TempList<PlayerState>.Alloc())
			{
				foreach (int teamPlayerIndex in Players)
				{
					var playerState = Game.GetPlayerState(teamPlayerIndex, true);
					if (playerState.Team == team && !IsPlayerDefeated(teamPlayerIndex))
						TheseGuys.Add(playerState);
				}
				if (TheseGuys.Count == 0)
					return;
				// Without shared funds, the amount is split by integer division: 1000 among 3
				// players gives 333 each and the remainder is dropped. With shared funds, each
				// player receives the full amount.
				if (!Init.ShareTeamFunds)
					amount /= TheseGuys.Count;
				foreach (var playerState in TheseGuys)
				{
					playerState.AddMoney(amount);
					_totalPlayerIncome.TryGetValue(playerState.Index, out int playerIncome);
					_totalPlayerIncome[playerState.Index] =  playerIncome + amount;
					_totalTeamIncome.TryGetValue(team, out int teamIncome);
					// The team total grows once per receiving player. So with shared funds, 1000
					// paid to 3 players adds 3000, and with split funds it adds 999.
					_totalTeamIncome[team]= teamIncome + amount;
				}
			}
		}

		public int GetTotalPlayerIncome(int playerIndex)
		{
			_totalPlayerIncome.TryGetValue(playerIndex, out int income);
			return income;
		}

		public int GetTotalTeamIncome(int team)
		{
			_totalTeamIncome.TryGetValue(team, out int income);
			return income;
		}

		/// <summary>
		/// With shared funds the player balances mirror each other, so the largest one is used
		/// instead of the sum, which would count the same credits once per player. Without sharing,
		/// the balances are added. Defeated players are included.
		/// </summary>
		private int SumTeamFunds(int team)
		{
			int funds = 0;
			foreach (int teamPlayerIndex in Players)
			{
				var playerState = Game.GetPlayerState(teamPlayerIndex, false);
				if (playerState.Team == team)
				{
					if (Init.ShareTeamFunds)
						funds = Mathx.Max(funds, playerState.Money);
					else
						funds += playerState.Money;
				}
			}
			return funds;
		}

		/// <summary>
		/// A defeated player gets 0. With shared funds the whole Init.MaxFleetValue applies;
		/// otherwise it is split among the players counted on the team, for example 12000 / 3 =
		/// 4000, and it is 0 when the count is 0.
		/// </summary>
		public int GetPlayerMaxFleetValue(int playerIndex)
		{
			if (IsPlayerDefeated(playerIndex))
				return 0;
			int team = Game.GetPlayerState(playerIndex, false).Team;
			int fleetValue = Init.MaxFleetValue;
			if (!Init.ShareTeamFunds)
			{
				int numPlayersOnTeam = CountPlayersOnTeam(team, true);
				if (numPlayersOnTeam > 0)
					fleetValue /= numPlayersOnTeam;
				else
					fleetValue = 0;
			}
			return fleetValue;
		}

		/// <summary>
		/// A design is legal when illegal ships are allowed or the mode rules accept it. The player
		/// and slot index do not affect the result.
		/// </summary>
		public override bool IsShipLegal(int playerIndex, int shipIndex, Ship ship)
		{
			return Init.AllowIllegalShips || Rules.IsShipDesignLegal(ship);
		}

		/// <summary>
		/// Adds capture points, current income and total income columns, each with a per-player and
		/// a per-team value. The credits and fleet value columns are added only when the local
		/// player's team is -5.
		/// </summary>
		[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "BOGUS")]
		protected override void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
		{
			base.GetScoreboardColumns(columns);
			columns.Add(new Scoreboard.ColumnInfo(Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/CapturePoints"), playerID => SimMode.CountTeamCapturePoints(Game.GetPlayerState(playerID, false).Team, false), team => SimMode.CountTeamCapturePoints(team, false)));
			columns.Add(new Scoreboard.ColumnInfo(Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/CurrentIncome"), playerID => SimMode.GetPlayerIncome(GetPlayerIndex(playerID)), team => SimMode.GetTeamIncome(team)) { FormatValue = value => ((int)value).ToXmlMoneyString(), XmlFormatting = true});
			if (Game.LocalPlayerState.Team == -5)
			{
				columns.Add(new Scoreboard.ColumnInfo(Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/Credits"), playerID => Game.GetPlayerState(playerID, false).Money, team => SumTeamFunds(team)) { FormatValue = value => ((int)value).ToXmlMoneyString(), XmlFormatting = true });
				columns.Add(new Scoreboard.ColumnInfo(Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/FleetValue"), playerID => SimMode.GetPlayerFleetValue(GetPlayerIndex(playerID)), team => SimMode.GetTeamFleetValue(team)) { FormatValue = value => ((int)value).ToXmlMoneyString(), XmlFormatting = true });
			}
			columns.Add(new Scoreboard.ColumnInfo(Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/TotalIncome"), playerID => GetTotalPlayerIncome(GetPlayerIndex(playerID)), team => GetTotalTeamIncome(team)) { FormatValue = value => ((int)value).ToXmlMoneyString(), XmlFormatting = true});
		}

		/// <summary>
		/// The player board adds only the capture points column beyond the base columns.
		/// </summary>
		[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "BOGUS")]
		protected override void GetPlayerBoardColumns(List<Scoreboard.ColumnInfo> columns)
		{
			base.GetPlayerBoardColumns(columns);
			columns.Add(new Scoreboard.ColumnInfo(Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/CapturePoints"), playerID => SimMode.CountTeamCapturePoints(Game.GetPlayerState(playerID, false).Team, false), team => SimMode.CountTeamCapturePoints(team, false)));
		}

		/// <summary>
		/// Hooks the restock hotkey for everyone. Players also get five ship slot buttons, an
		/// income line under the money label, a fleet value label and two restock menu items, while
		/// observers get every GUI feature and no mode controls. Both get capture point icons in
		/// the time box.
		/// </summary>
		protected override void CreateModeSpecificGui()
		{
			Game.Gui.AfterFrameInput += OnHandlingHotkeys;
			var mpPlayer = Init.MPPlayers[Game.LocalPlayerIndex];
			if (!mpPlayer.IsObserver)
			{
				// Players see the mode's own ship buttons, with the time box moved below them and
				// the money label showing the income. The ship construction feature is also
				// removed when Init.ShipConstruction is set.
				var guiFeatures = GuiFeatures.All & ~GuiFeatures.DisableMoney;
				if (Init.ShipConstruction)
					guiFeatures &= ~(GuiFeatures.DisableBuild | GuiFeatures.DisablePaint);
				CreateModeSpecificGui(guiFeatures);
				_shipButtons = new LayoutBox<ShipButton, Widget>();
				_shipButtons.NineSlice.Flags = NineSliceFlags.None;
				_shipButtons.AnchorRect = AnchorPresets.TopCenter;
				_shipButtons.Y = 10f;
				_shipButtons.AutoSize.AutoWidthMode = AutoSizeMode.ResizeParent;
				_shipButtons.AutoSize.AutoHeightMode = AutoSizeMode.ResizeParent;
				_shipButtons.AutoSize.Anchor = new Vector2(.5f, 0f);
				_shipButtons.Children.LayoutAlgorithm = LayoutAlgorithms.CenterTop;
				_shipButtons.Children.BorderPadding = new Borders(0f, 0f, 0f, 0f);
				_shipButtons.Children.WidgetPadding = new Vector2(10f, 10f);
				_shipButtons.InputBlockMode = InputBlockMode.Blocker;
				Game.Gui.RootWidget.AddChild(_shipButtons);
				Game.Gui.IndicatorBlockers.Add(_shipButtons);

				// Only the first empty slot can be added to, and only when ship changes are
				// allowed, which matches the append rule in MPSetShipInput.
				for (int shipIndex = 0; shipIndex < 5; shipIndex++)
				{
					var shipButton = new ShipButton(Init.AllowChangeShips ? ShipButton.ChangeStyle.Async : ShipButton.ChangeStyle.Disabled, true);
					if (shipIndex < mpPlayer.Ships.Count)
						shipButton.SetHasShip(mpPlayer.Ships[shipIndex]);
					else if (shipIndex == mpPlayer.Ships.Count && Init.AllowChangeShips)
						shipButton.SetEmptyAddable();
					else
						shipButton.SetEmpty();
					_shipButtons.AddChild(shipButton);
					var tt = new ToolTipLabel(Game.Gui.ToolTipLabelBelow);
					tt.ToolTipDisplayController.Delay = Time.Zero;
					Game.Gui.AddDropTarget(tt);
					shipButton.ToolTipDisplay = tt;
					shipButton.ShipClicked += OnBuyShipClicked;
					shipButton.AddOrChangeClicked += OnAddOrChangeShipClicked;
					shipButton.RemoveClicked += OnRemoveShipClicked;
				}

				// These widgets are moved down by the same amount so that they sit below the ship
				// button row.
				_timeBox.Y += 10f + 64f;
				Game.Gui.GameSpeedBar.Y += 10f + 64f;
				Game.Gui.PausedLabel.Y += 10f + 64f;

				Game.Gui.PlayerMoneyLabel.TextRenderer.XmlFormatting = true;
				// The money label gets a second, smaller line with the current income and the
				// income interval divided by the sim's confirmed clock scale.
				Game.Gui.PlayerMoneyLabel.OverrideTextFormat += (int money) =>
				{
					int currentIncome = SimMode.GetPlayerIncome(Game.LocalPlayerIndex);
					string currentIncomeStr = Strings.FormatText("DominationMode/IncomeFmt", currentIncome, Rules.IncomeInterval / Sim.ClockScale.Confirmed);
					return money.ToXmlCostString() + "\n<s16>" + currentIncomeStr + "</s16>";
				};

				_fleetValueLbl = new Label();
				_fleetValueLbl.TextRenderer.XmlFormatting = true;
				_fleetValueLbl.TextRenderer.OversizeMode = OversizeMode.None;
				_fleetValueLbl.TextRenderer.HAlignment = HAlignment.Center;
				_fleetValueLbl.TextRenderer.VAlignment = VAlignment.Top;
				_fleetValueLbl.AutoSize.AutoHeightMode = AutoSizeMode.ResizeParent;
				_fleetValueLbl.AutoSize.AutoWidthMode = AutoSizeMode.ResizeParent;
				// Inserting at index 0 puts the fleet value label first in the currencies box.
				Game.Gui.CurrenciesBox.Children.Insert(0, _fleetValueLbl);

				var shipsMenu = Game.Gui.ShipGui.ShipsCard.Menu;
				var restockResources = shipsMenu.AddItem("", null, null);
				restockResources.ToolTips.TextProvider = Strings.KeyString("DominationMode/RestockResourcesTip");
				restockResources.StateNormalTextRenderer.XmlFormatting = true;
				restockResources.StateHighlightedTextRenderer.XmlFormatting = true;
				restockResources.StatePressedTextRenderer.XmlFormatting = true;
				restockResources.StateDisabledTextRenderer.XmlFormatting = true;
				// The restock resources item goes right after the transfer button, and restock
				// crew goes at +2 below, giving the order transfer, resources, crew.
				shipsMenu.MenuBox.Children.MoveChild(restockResources, shipsMenu.MenuBox.Children.IndexOf(Game.Gui.ShipGui.ShipsCard.TransferCrewOrResourcesButton) + 1);
				restockResources.Clicked += (a, b) =>
				{
					OnRestockResources();
				};
				// On each draw the Displayed cost is recomputed for the selected crew-commandable
				// ships. The item is enabled only when that cost is affordable and every selected
				// ship is legal and in InstantCredits mode. When a ship is not in that state, the
				// tooltip explains the home circle requirement.
				restockResources.BeforeDrawWhileActive(delegate
				{
					var ships = Sim.PlayerInput.SelectedCrewCommandableShips;
					if (MPRestockResourcesInput.GetRestockCost(ships, MPValueType.Displayed) is int displayedCost)
					{
						restockResources.Text = Strings.FormatText("DominationMode/RestockResourcesFmt", displayedCost.ToXmlCostString(Game));
						bool isMoneyAvail = displayedCost <= GetSpendableMoney(Game.LocalPlayerIndex);
						bool isInCircle = ships.All(s => s.IsConstructionLegal && SimMode.GetConstructionMode(s) == ConstructionMode.InstantCredits);
						restockResources.SelfInputActive = isMoneyAvail && isInCircle;
						restockResources.ToolTips.InputDisabledTextProvider = isInCircle ? null : Strings.KeyString("DominationMode/HomeCircleRequiredTip");
					}
					else
					{
						restockResources.Text = Strings.GetText("DominationMode/NothingToRestock");
						restockResources.SelfInputActive = false;
						restockResources.ToolTips.InputDisabledTextProvider = null;
					}
				});

				var restockCrew = shipsMenu.AddItem("", null, null);
				restockCrew.ToolTips.TextProvider = Strings.KeyString("DominationMode/RestockCrewTip");
				restockCrew.StateNormalTextRenderer.XmlFormatting = true;
				restockCrew.StateHighlightedTextRenderer.XmlFormatting = true;
				restockCrew.StatePressedTextRenderer.XmlFormatting = true;
				restockCrew.StateDisabledTextRenderer.XmlFormatting = true;
				shipsMenu.MenuBox.Children.MoveChild(restockCrew, shipsMenu.MenuBox.Children.IndexOf(Game.Gui.ShipGui.ShipsCard.TransferCrewOrResourcesButton) + 2);
				restockCrew.Clicked += OnRestockCrewClicked;
				restockCrew.BeforeDrawWhileActive(delegate
				{
					var ships = Sim.PlayerInput.SelectedCrewCommandableShips;
					if (MPRestockCrewInput.GetRestockCost(ships) is int displayedCost)
					{
						restockCrew.Text = Strings.FormatText("DominationMode/RestockCrewFmt", displayedCost.ToXmlCostString(Game));
						bool isMoneyAvail = displayedCost <= GetSpendableMoney(Game.LocalPlayerIndex);
						// Crew restocking only requires each selected ship to be
						// construction-legal, which matches the checks in MPRestockCrewInput.
						bool isInCircle = ships.All(s => s.IsConstructionLegal);
						restockCrew.SelfInputActive = isMoneyAvail && isInCircle;
						restockCrew.ToolTips.InputDisabledTextProvider = isInCircle ? null : Strings.KeyString("DominationMode/HomeCircleRequiredTip");
					}
					else
					{
						restockCrew.Text = Strings.GetText("DominationMode/NoMissingCrew");
						restockCrew.SelfInputActive = false;
						restockCrew.ToolTips.InputDisabledTextProvider = null;
					}
				});
			}
			else
				CreateModeSpecificGui(GuiFeatures.All);
			// The time box padding is set for both players and observers before the capture point
			// icons are added, which are sorted left to right by map X.
			_timeBox.Children.WidgetPadding = new Vector2(5f, 0f);
			_timeBox.Children.BorderPadding = new Borders(0f, 0f, 5f, 0f);
			foreach(var cp in SimMode.CapturePoints.OrderBy(cp => cp.Location.X))
			{
				var icon = new CapturePointIcon(Game, cp);
				_timeBox.AddChild(icon);
			}
		}

		/// <summary>
		/// The button's position gives the slot index. Whether the ship is affordable is decided
		/// again in MPBuyShipInput.Execute.
		/// </summary>
		private void OnBuyShipClicked(object sender, EventArgs e)
		{
			var button = (ShipButton)sender;
			int shipIndex = _shipButtons.Children.IndexOf(button);
			Game.NetManager.EnqueueInput(new MPBuyShipInput(shipIndex));
		}

		/// <summary>
		/// A filled slot sends its own index, and any other slot sends int.MaxValue, which
		/// MPSetShipInput clamps to an append. The library dialog is limited to designs between the
		/// minimum ship value and the player's maximum fleet value.
		/// </summary>
		private async void OnAddOrChangeShipClicked(object sender, EventArgs e)
		{
			var button = (ShipButton)sender;
			int shipIndex = button.Mode == ShipButton.ShipButtonMode.HasShip ? _shipButtons.Children.IndexOf(button) : int.MaxValue;
			string filename = await ShipLibraryDialog.Show(ShipDialogMode.Load, null, Init.MinShipValue, GetPlayerMaxFleetValue(Game.LocalPlayerIndex));
			if (filename != null)
			{
				// The buttons are locked while loading so that a second change cannot start at the
				// same time. The finally below unlocks them again on every exit path.
				_shipButtons.SelfInputActive = false;
				try
				{
					// Loading runs on a worker task, and the loaded ship is disposed once its
					// design and icon have been extracted.
					using (var ship = await Task.Run(() => Ship.TryLoad(filename, true, 0, true, false, true, false, false, null, default)))
					{
						if (ship != null)
						{
							if (!IsShipLegal(Game.LocalPlayerIndex, shipIndex, ship))
							{
								OneButtonDialog.Show(Strings.GetText("GameSetupScreen/InvalidShip"));
								return;
							}
							byte[] shipData = null;
							byte[] iconData = null;
							// The design bytes and a 64×64 cropped PNG icon are produced off the
							// GUI thread. The icon is made by loading the ship file itself as a
							// texture.
							await Task.Run(() =>
							{
								using (var stream = new MemoryStream())
								{
									ship.SaveDesign(stream);
									shipData = stream.ToArray();
									using (var textureData = TextureData.LoadFrom(filename))
									using (var iconStream = new MemoryStream())
									{
										textureData.Resize(64, 64, ResizeMode.Crop);
										textureData.SaveTo(iconStream, ImageFileFormat.PNG, 0);
										iconData = iconStream.ToArray();
									}
								}
							});
							Game.NetManager.EnqueueInput(new MPSetShipInput(shipIndex, shipData, ship.Metadata.PlainShipName, iconData));
						}
					}
				}
				finally
				{
					_shipButtons.SelfInputActive = true;
				}
			}
		}

		/// <summary>
		/// Uses the selected ships for cost and legality but not the construction mode. It plays
		/// the confirm sound and enqueues restocks when the cost is affordable, plays the error
		/// sound when it is not, and stays silent when there is nothing to restock or a ship is not
		/// legal.
		/// </summary>
		private void OnHandlingHotkeys(object sender, EventArgs e)
		{
			if (Garvetix.Input.Inputs.Resources.RestockResources.WasPressed && Sim.PlayerInput.SelectedShips.Count > 0)
			{
				if (MPRestockResourcesInput.GetRestockCost(Sim.PlayerInput.SelectedShips, MPValueType.Displayed) is int cost)
				{
					bool isInCircle = Sim.PlayerInput.SelectedShips.All(s => s.IsConstructionLegal);
					if (isInCircle)
					{
						bool isMoneyAvail = cost <= GetSpendableMoney(Game.LocalPlayerIndex);
						if (isMoneyAvail)
						{
							App.Audio.Play(GameApp.Rules.Game.GameGui.Resources.SetResourceTypeSound, AudioGroups.Interface, false);
							OnRestockResources();
						}
						else
							Game.Gui.PlayErrorSound();
					}
				}
			}
		}

		/// <summary>
		/// The sender's index among the buttons is the slot to remove. MPRemoveShipInput ignores
		/// indices that are out of range.
		/// </summary>
		private void OnRemoveShipClicked(object sender, EventArgs e)
		{
			int shipIndex = _shipButtons.Children.IndexOf((ShipButton)sender);
			Game.NetManager.EnqueueInput(new MPRemoveShipInput(shipIndex));
		}

		/// <summary>
		/// Sends one input per ship. Each input checks and charges money separately, so later ships
		/// can be refused once earlier ones have used up the money.
		/// </summary>
		private void OnRestockResources()
		{
			foreach (var ship in Sim.PlayerInput.SelectedCrewCommandableShips)
			{
				Game.NetManager.EnqueueInput(new MPRestockResourcesInput(ship));
			}
		}

		private void OnRestockCrewClicked(object sender, EventArgs e)
		{
			foreach (var ship in Sim.PlayerInput.SelectedCrewCommandableShips)
			{
				Game.NetManager.EnqueueInput(new MPRestockCrewInput(ship));
			}
		}

		/// <summary>
		/// Rebuilds every button from the local player's slot list, using the same filled, addable
		/// and empty rules as when the buttons were created.
		/// </summary>
		private void RefreshShipButtons()
		{
			var mpPlayer = Init.MPPlayers[Game.LocalPlayerIndex];
			for (int shipIndex = 0; shipIndex < _shipButtons.Children.Count; shipIndex++)
			{
				var shipButton = _shipButtons.Children[shipIndex];
				if (shipIndex < mpPlayer.Ships.Count)
					shipButton.SetHasShip(mpPlayer.Ships[shipIndex]);
				else if (shipIndex == mpPlayer.Ships.Count && Init.AllowChangeShips)
					shipButton.SetEmptyAddable();
				else
					shipButton.SetEmpty();
			}
		}

		protected override PvpModeRules GetPvpModeRules()
		{
			return Rules;
		}

		/// <summary>
		/// Prefix for this mode's localization keys, used for the scoreboard column names.
		/// </summary>
		protected override string GetKeyStringGroup()
		{
			return "DominationMode";
		}
	}
}
