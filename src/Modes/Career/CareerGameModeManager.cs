using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Input;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Career.Comms;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.TechTree;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Logging;
using Halfling.Network;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Career
{
	/// <summary>
	/// The career mode: one player and a starter ship in a galaxy whose nodes get harder with
	/// distance from the start. It keeps the player's fame, the reputation with each faction, the
	/// unlocked techs and the accepted missions, and pays a mission's rewards when it is done.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CareerMode")]
	internal class CareerGameModeManager : GameModeManager
	{
		/// <summary>
		/// What the career mode knows about one map node.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		public class MapNodeData
		{
			[Serialize(Optional = true)]
			public bool IsInitNode;

			/// <summary>
			/// The tiers of the ships met at the node; null for nodes without tiered ships.
			/// </summary>
			[Serialize(Optional = true)]
			public Range<int>? TierRange;

			/// <summary>
			/// Where the player arrives in the node's simulation.
			/// </summary>
			[Serialize(Optional = true)]
			public Vector2 SpawnPoint;
		}

		[Serialize(Optional = true, ReadContentOnly = true)]
		readonly Dictionary<ObjectID, MapNodeData> _nodeData = new();

		[Serialize(Optional = true, ReadContentOnly = true)]
		readonly SortedDictionary<ID<FactionRules>, int> _factionReputations = new();

		[Serialize(Optional = true)]
		int _playerFame;

		PlayerFameLabel _fameLabel;
		ProgressBar _wantedBar;
		ImageButton _careerLogButton;
		GameOverGui _gameOverGui;

		public CareerModeRules Rules => GameApp.Rules.CareerMode;

		public new CareerInit Init => (CareerInit)base.Init;

		public CareerSimModeManager SimMode => (CareerSimModeManager)Sim.Mode;

		public MissionList Missions { get; } = new MissionList();

		public TechManager Techs { get; }

		public CommsToolbox CommsToolbox { get; private set; }

		public MPValue<bool> DisableExploration { get; }

		public int PlayerFame
		{
			get => _playerFame;
			set
			{
				if (value == _playerFame)
					return;
				int oldFame = _playerFame;
				_playerFame = value;
				Game.EventHub.OnPlayerFameChanged(oldFame, value);
			}
		}

		public CareerGameModeManager(GameRoot game, CareerInit init)
			: base(game, init)
		{
			Techs = new TechManager(game);
			DisableExploration = new MPValue<bool>(init.DisableExploration);
		}

		[GenericConstructor]
		protected CareerGameModeManager(GenericSerialReader reader)
			: base(reader)
		{
			Techs = new TechManager(Game);
			DisableExploration = new MPValue<bool>(Init.DisableExploration);
			using (var operation = SerialState.BeginOperation())
			{
				operation.SetCustomObject(Game);
				Missions.ReadFrom(reader);
			}
			Techs.ReadFrom(reader);
			foreach (Mission mission in Missions)
				mission.Activate(isLoading: true);
		}

		protected override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			Missions.WriteTo(writer);
			Techs.WriteTo(writer);
		}

		/// <summary>
		/// Builds the galaxy from the chosen map size. The start is the node nearest the origin,
		/// and each node's tier grows with its distance from the start, up to the highest tier.
		/// </summary>
		public override MapRoot InitGalaxyMap(out MapNode initNode)
		{
			if (GameApp.IsDeveloperMode)
				Logger.Log($"Galaxy seed: {Init.RandSeed}");

			var map = new MapRoot(Game, null);
			Rules.MapSizes[Mathx.Max(Init.MapSizeIndex, 0)].MapGenerator.Generate(map, new FastRand(Init.RandSeed));
			MapNode startNode = map.Nodes.GetNodeClosestTo(Vector2.Zero);
			initNode = startNode;

			int tiers = Rules.Gui.TierValueMaximums.Length;
			float maxDist = map.Nodes.Max(n => n.Location.DistanceTo(startNode.Location));
			foreach (MapNode node in map.Nodes)
			{
				var data = GetMapNodeData(node);
				data.IsInitNode = node == startNode;
				float fraction = maxDist > 0 ? node.Location.DistanceTo(startNode.Location) / maxDist : 0;
				int tier = 1 + (int)Mathx.Floor(fraction * (tiers - 1));
				data.TierRange = new Range<int>(tier, Mathx.Min(tier + 1, tiers));
			}

			return map;
		}

		public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
		{
			return new CareerSimModeManager(sim);
		}

		/// <summary>
		/// A new career gives the player the starting money and reputation and puts the starter
		/// ship, filled up with its fuel and crew, at the start node's spawn point, or as near it as
		/// it overlaps no ship already there (the node's gates are spread around that point).
		/// </summary>
		public override void OnGameStarting(bool loaded)
		{
			base.OnGameStarting(loaded);

			if (!loaded)
			{
				Game.GetPlayerState(0, true).Money = Rules.StartingMoney;
				foreach (FactionRules faction in GameApp.Rules.Factions)
					_factionReputations[faction.ID] = Rules.StartingReputation;

				Ship starter = Ship.Load(Init.StarterShipData, Init.StarterShipName, playerIndex: 0, centerOnZero: true, initializeToMax: true);
				starter.WorldCenter = Generators.Simulation.ShipSpawner.GetSpawnLocation(Sim, GetMapNodeData(Game.CurrentMapNode).SpawnPoint, starter.WorldBoundingRadius, Sim.Rand);
				Sim.Ships.Add(starter, giveDefaultCommand: true);
			}
		}

		protected override void CreateModeSpecificGui()
		{
			base.CreateModeSpecificGui();

			CommsToolbox = new CommsToolbox(Game) { SelfActive = false };
			var commsButton = new ToggledImageButton(Rules.Gui.Comms.ToolIcon, ShipGui.SHIP_UI_MODE_BUTTON);
			commsButton.ToolTips.TextProvider = Strings.KeyString("Hud/CommsTip");
			commsButton.InputStateController.Hotkey = Garvetix.Input.Inputs.Comms.OpenClose;
			Game.Gui.ShipGui.AddToolbox(Game.Gui, commsButton, CommsToolbox);

			_fameLabel = new PlayerFameLabel(this);
			_fameLabel.TextRenderer.Font = WidgetRules.Instance.ShadowGlowFont;
			_fameLabel.TextRenderer.FontSize = 20;
			_fameLabel.AutoSize.AutoWidthMode = AutoSizeMode.OnlyGrow;
			_fameLabel.AutoSize.AutoHeightMode = AutoSizeMode.OnlyGrow;
			Game.Gui.CurrenciesBox.AddChild(_fameLabel);

			// While the player is wanted: the part of the wanted time left, which runs out while no faction sees the player.
			_wantedBar = new ProgressBar(WidgetRules.Instance.ThinProgressBarBad) { Size = new Vector2(100, 8), SelfActive = false };
			_wantedBar.ToolTips.TextProvider = Strings.KeyString("Hud/WantedTip");
			Game.Gui.CurrenciesBox.AddChild(_wantedBar);

			_careerLogButton = new ImageButton(Rules.Gui.Missions.LogIcon);
			_careerLogButton.CopySettingsFrom(WidgetRules.Instance.FlatButton);
			_careerLogButton.Size = new Vector2(40, 40);
			_careerLogButton.ToolTips.TextProvider = Strings.KeyString("CareerLog/Title");
			_careerLogButton.Hotkey = Inputs.Game.MissionLog;
			_careerLogButton.Clicked += (s, e) => Game.Gui.FloatingWindows.AddChild(new CareerLogWindow(Game));
			Game.Gui.MenuBar.AddChild(_careerLogButton);
		}

		/// <summary>
		/// The wanted bar follows the local player's wanted time. The career is over once no human
		/// player has a ship left in the simulation.
		/// </summary>
		public override void Update()
		{
			base.Update();
			_wantedBar.SelfActive = SimMode.Wanted.IsLocalPlayerWanted;
			_wantedBar.Value = SimMode.Wanted.GetLocalPlayerWantedTimeFractionRemaining();
			if (_gameOverGui == null && !Sim.Ships.HumanPlayerShips.Any())
			{
				_gameOverGui = new GameOverGui(Game);
				Game.Gui.RootWidget.AddChild(_gameOverGui);
			}
		}

		/// <summary>
		/// Returns the data of a node, adding an empty entry on first access.
		/// </summary>
		public MapNodeData GetMapNodeData(MapNode node)
		{
			if (!_nodeData.TryGetValue(node.UniqueID, out var data))
				_nodeData.Add(node.UniqueID, data = new MapNodeData());
			return data;
		}

		/// <summary>
		/// A node shows unvisited until the players have been there: while it is not the current node
		/// and has no saved simulation.
		/// </summary>
		public override bool ShowNodeUnvisited(MapNode node)
		{
			return node != Game.CurrentMapNode && !Game.SimArchive.ContainsSim(node);
		}

		/// <summary>
		/// Factions the player never dealt with stand at the starting reputation.
		/// </summary>
		public int GetFactionReputation(ID<FactionRules> faction)
		{
			return _factionReputations.TryGetValue(faction, out int reputation) ? reputation : Rules.StartingReputation;
		}

		public void ChangeFactionReputation(ID<FactionRules> faction, int delta)
		{
			int oldReputation = GetFactionReputation(faction);
			_factionReputations[faction] = oldReputation + delta;
			Game.EventHub.OnFactionReputationChanged(faction, oldReputation, oldReputation + delta);
		}

		/// <summary>
		/// The highest fame title whose minimum the player's fame reaches; the first one below
		/// every minimum.
		/// </summary>
		public CareerModeRules.FameTitleRules GetCurrentFameTitle()
		{
			var title = Rules.FameTitles[0];
			foreach (var t in Rules.FameTitles)
			{
				if (PlayerFame >= t.MinFame)
					title = t;
			}
			return title;
		}

		public ReputationTitleRules GetCurrentReputationTitle(ID<FactionRules> faction)
		{
			int reputation = GetFactionReputation(faction);
			var title = Rules.ReputationTitles[0];
			foreach (var t in Rules.ReputationTitles)
			{
				if (reputation >= t.MinReputation)
					title = t;
			}
			return title;
		}

		/// <summary>
		/// The colour of a ship tier, the last colour for tiers past the list.
		/// </summary>
		public static Color GetTierColor(int tier)
		{
			Color[] colors = GameApp.Rules.CareerMode.Gui.TierColors;
			return colors[Mathx.Clamp(tier, 1, colors.Length) - 1];
		}

		/// <summary>
		/// Accepts a mission offered to the player: it starts tracking its objectives.
		/// </summary>
		public void AcceptMission(Mission mission)
		{
			Missions.AddMission(mission);
			mission.Activate(isLoading: false);
		}

		/// <summary>
		/// A completed mission pays its money and fame to the player; a finished mission of
		/// either kind leaves the list.
		/// </summary>
		public void OnMissionFinished(Mission mission)
		{
			if (!Missions.Contains(mission))
				return;

			if (mission.Completion == CompletionState.Completed)
			{
				Game.GetPlayerState(0, true).Money += mission.RewardMoney;
				PlayerFame += mission.RewardFame;
			}

			mission.Deactivate();
			Missions.RemoveMission(mission);
		}

		/// <summary>
		/// The save list shows the player's money and fame and the tiers of the node the game is
		/// at.
		/// </summary>
		public override void FillSaveHeaderInfo(GameRoot.SaveHeaderInfo saveHeaderInfo)
		{
			saveHeaderInfo.Credits = Game.GetPlayerState(0, true).Money;
			saveHeaderInfo.Fame = PlayerFame;
			saveHeaderInfo.Tier = GetMapNodeData(Game.CurrentMapNode).TierRange;
		}

		/// <summary>
		/// Besides the shared inputs, the career's own (comms, missions, techs, crew hire, trade,
		/// transfers), ship building and painting, and the galaxy map's jumps.
		/// </summary>
		public override bool AllowMPInput(MPInput mpInput, int sourcePlayerIndex, MessengerID sourcePlayerID)
		{
			if (base.AllowMPInput(mpInput, sourcePlayerIndex, sourcePlayerID))
				return true;

			return mpInput is MPOpenCommsInput
				|| mpInput is MPCloseCommsInput
				|| mpInput is CommMissionsTab.MPAcceptMissionInput
				|| mpInput is CommTechsTab.MPBuyTechInput
				|| mpInput is CommHireTab.MPHireCrewInput
				|| mpInput is CommTradeTab.MPTradeResourceInput
				|| mpInput is MPTransferMoneyInput
				|| mpInput is MPTransferShipControlInput
				|| mpInput is Game.Multiplayer.MPInputs.MPUpdateShipInput
				|| mpInput is Game.Multiplayer.MPInputs.MPUpdatePaintInput
				|| mpInput is Game.Multiplayer.MPInputs.MPReadyFtlJumpInput
				|| mpInput is Game.Multiplayer.MPInputs.MPSetDestinationMapNodeInput;
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			PlayerFame.GetIntegrityHash(iHash);
			Missions.GetIntegrityHash(iHash);
			foreach (var (faction, reputation) in _factionReputations)
			{
				faction.GetIntegrityHash(iHash);
				reputation.GetIntegrityHash(iHash);
			}
		}

		public override bool IsPartLocked(Ships.Parts.PartRules part, bool hasExisting, bool isRepair, out Halfling.Gui.Components.Text.ITextProvider tooltip, int? playerIndex = null)
		{
			tooltip = null;
			if (hasExisting || isRepair || !Techs.IsPartLocked(part.ID))
				return false;
			tooltip = Strings.KeyStringFmt("CareerMode/PartLockedFmt", Rules.TechsByPart[part.ID].NameKey);
			return true;
		}

		public override bool IsDoorLocked(Ships.Doors.DoorRules door, bool hasExisting, bool isRepair, out Halfling.Gui.Components.Text.ITextProvider tooltip)
		{
			tooltip = null;
			if (hasExisting || isRepair || !Techs.IsDoorLocked(door.ID))
				return false;
			tooltip = Strings.KeyStringFmt("CareerMode/PartLockedFmt", Rules.TechsByDoor[door.ID].NameKey);
			return true;
		}

		public override bool IsToggleChoiceLocked(Ships.Parts.PartRules part, ID<PartToggleGuiRules> toggleID, int choice, Ship ship)
		{
			return Techs.IsToggleChoiceLocked(toggleID, choice);
		}
	}
}
