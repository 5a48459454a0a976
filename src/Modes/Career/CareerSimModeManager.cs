using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Factions;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.Comms;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Modes.Career.Missions.Rewards;
using Garvetix.Modes.Career.TradeRoutes;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Halfling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Career
{
	/// <summary>
	/// Career side of one simulation: the wanted status and exploration of the node, its trade
	/// routes, the fame its ships are worth, and the comms between the player's ships and others.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CareerMode")]
	internal class CareerSimModeManager : SimModeManager
	{
		const float HAIL_SECONDS = 1.5f;

		/// <summary>
		/// Fame that destroying a ship gives, and the player fame above which it gives none.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true)]
		readonly Dictionary<ObjectID, int> _shipFame = new();

		[Serialize(Optional = true, ReadContentOnly = true)]
		readonly Dictionary<ObjectID, int> _shipMaxFame = new();

		public CareerModeRules Rules => GameApp.Rules.CareerMode;

		public CareerGameModeManager GameMode => (CareerGameModeManager)Game.Mode;

		[Serialize(Optional = true, ReadContentOnly = true)]
		public WantedManager Wanted { get; }

		[Serialize(Optional = true, ReadContentOnly = true)]
		public ExplorationManager Exploration { get; }

		[Serialize(Optional = true, ReadContentOnly = true)]
		public TradeRoutesManager TradeRoutes { get; }

		/// <summary>
		/// For each ship being called, the ships whose comms to it are open; set through the
		/// open and close comms inputs so every peer agrees.
		/// </summary>
		public Dictionary<Ship, HashSet<Ship>> OpenComms { get; } = new();

		public CareerSimModeManager(SimRoot sim)
			: base(sim)
		{
			Wanted = new WantedManager(sim);
			Exploration = new ExplorationManager(sim);
			TradeRoutes = new TradeRoutesManager(sim);
		}

		[GenericConstructor]
		protected CareerSimModeManager(GenericSerialReader reader)
			: base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
		{
			using (var ser = SerialState.BeginOperation())
			{
				ser.SetCustomObject<SimModeManager>(this);
				Wanted = new WantedManager(Sim);
				Exploration = new ExplorationManager(Sim);
				TradeRoutes = new TradeRoutesManager(Sim);
				reader.ReflectiveRead(this);
			}
		}

		public override void InitSimRoot()
		{
			base.InitSimRoot();
			Sim.Components.Add(Wanted);
			Sim.Components.Add(Exploration);
			Sim.Components.Add(TradeRoutes);
			Rules.SimGenerator.Generate(Sim, Sim.Rand, true);
			CreateSystemVisitMissions();
			CreateResourceDeliveryMissions();
		}

		/// <summary>
		/// The operating stations of the simulation that provide missions, with their providers.
		/// </summary>
		IEnumerable<(MetaSpaceStation Station, AIMissionProviderModule Provider)> GetMissionProviders()
		{
			foreach (MetaSpaceStation station in SpaceStation.GetStations(Sim, true))
			{
				if (station.PhysicalShip?.AI?.CommsModules.OfType<AIMissionProviderModule>().FirstOrDefault() is { } provider)
					yield return (station, provider);
			}
		}

		/// <summary>
		/// Each operating station that provides missions offers one to visit each node next to
		/// this one, when the player has the fame the node's lowest tier asks for.
		/// </summary>
		void CreateSystemVisitMissions()
		{
			SystemVisitMissionsRules rules = Rules.SystemVisitMissions;
			foreach (var (station, provider) in GetMissionProviders())
			{
				foreach (MapNode node in Sim.MapNode.Connections)
				{
					rules.FamePrereqPerLowTier.TryGetValue(GameMode.GetMapNodeData(node).TierRange?.Min ?? 0, out int fame);
					if (GameMode.PlayerFame < fame)
						continue;

					var mission = new Mission(Game, rules.Metatype, station.PhysicalShip.UniqueID);
					mission.AddObjective(new GotoNodeObjective(node));
					foreach (RewardSpawner reward in rules.Rewards)
						reward.SpawnReward(mission, Sim.Rand);
					provider.Missions.AddMission(mission);
				}
			}
		}

		/// <summary>
		/// Each operating station that provides missions offers SimultaneousMissionsPerStation
		/// missions to sell it a quantity of a resource within the time limit, paid for at the
		/// station's sell price times RewardMoneyPerSellPrice.
		/// </summary>
		void CreateResourceDeliveryMissions()
		{
			ResourceDeliveryMissionRules rules = Rules.ResourceDeliveryMissions;
			var deliveryTypes = new FloatRouletteWheel<ResourceDeliveryMissionRules.DeliveryTypeRules>();
			foreach (var deliveryType in rules.DeliveryTypes)
				deliveryTypes.Add(deliveryType, deliveryType.RandomWeight);

			foreach (var (station, provider) in GetMissionProviders())
			{
				for (int i = 0; i < rules.SimultaneousMissionsPerStation; i++)
				{
					var deliveryType = deliveryTypes.PickRandom(Sim.Rand).Object;
					int quantity = (int)Mathx.Round(Sim.Rand.Int32(deliveryType.Quantity) / (float)deliveryType.RoundQuantityToMultiple) * deliveryType.RoundQuantityToMultiple;
					float reward = quantity * GetResourceSellRefund(deliveryType.ResourceType, station.PhysicalShip.Metadata.PlayerIndex) * rules.RewardMoneyPerSellPrice;

					var mission = new Mission(Game, rules.Metatype, station.PhysicalShip.UniqueID);
					mission.AddObjective(new ResourceDeliveryObjective(deliveryType.ResourceType, quantity,
						new ObjectiveTargetShip(Game, Sim.MapNode.UniqueID, station.PhysicalShip.UniqueID), Sim.LogicalTime + rules.TimeLimit));
					mission.RewardMoney = (int)Mathx.Round(reward / rules.RoundRewardMoneyToMultiple) * rules.RoundRewardMoneyToMultiple;
					provider.Missions.AddMission(mission);
				}
			}
		}

		/// <summary>
		/// A loaded simulation gets the wanted status, exploration and trade routes running again, as
		/// InitSimRoot gives a new one.
		/// </summary>
		public override void OnSimStarting(bool loaded)
		{
			base.OnSimStarting(loaded);
			if (loaded)
			{
				Sim.Components.Add(Wanted);
				Sim.Components.Add(Exploration);
				Sim.Components.Add(TradeRoutes);
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			Sim.Components.Remove(Wanted);
			Sim.Components.Remove(Exploration);
			Sim.Components.Remove(TradeRoutes);
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			Wanted.GetIntegrityHash(iHash);
			Exploration.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Hits on a ship can make its attacker wanted by the factions that see it.
		/// </summary>
		public override void OnPartDamaged(Ship ship, Part part, int damage)
		{
			base.OnPartDamaged(ship, part, damage);
			Wanted.OnShipHit(ship);
		}

		/// <summary>
		/// A faction's players are enemies of a human player only while the faction wants that
		/// player.
		/// </summary>
		public override bool AreEnemies(int player1, int player2)
		{
			if (GameMode.IsHumanPlayerIndex(player1) && FactionRules.GetFaction(player2) != null)
				return Wanted.IsPlayerWantedBy(player1, player2);
			if (GameMode.IsHumanPlayerIndex(player2) && FactionRules.GetFaction(player1) != null)
				return Wanted.IsPlayerWantedBy(player2, player1);
			return base.AreEnemies(player1, player2);
		}

		public void SetShipFameInfo(Ship ship, int fame, int maxFame)
		{
			_shipFame[ship.UniqueID] = fame;
			_shipMaxFame[ship.UniqueID] = maxFame;
		}

		/// <summary>
		/// Ships with no fame recorded are worth none.
		/// </summary>
		public void GetShipFameInfo(Ship ship, out int fame, out int maxFame)
		{
			_shipFame.TryGetValue(ship.UniqueID, out fame);
			_shipMaxFame.TryGetValue(ship.UniqueID, out maxFame);
		}

		/// <summary>
		/// A ship can hail another ship of the sim that has an AI, is not its enemy and can be
		/// called.
		/// </summary>
		public bool CanShipCallShip(Ship caller, Ship callee)
		{
			return caller != callee
				&& callee.ExistsInSim(Sim, true)
				&& callee.AI != null
				&& !caller.IsEnemiesWith(callee)
				&& callee.AI.CanBeCalledBy(caller);
		}

		public bool WillShipAnswerCall(Ship caller, Ship callee)
		{
			return callee.AI != null && callee.AI.WillAnswerCallFrom(caller);
		}

		/// <summary>
		/// Hails the callee: after the hail sounds for a moment the callee answers or not. An
		/// answered call opens the comm window; returns whether the call was answered.
		/// </summary>
		public async Task<bool> TryShipCall(Ship caller, Ship callee)
		{
			var guiRules = Rules.Gui.Comms;
			App.Audio.Play(guiRules.HailingSound, Game.Gui.InterfaceAudioGroup);
			await App.Clock.UntilElapsed(HAIL_SECONDS);

			if (!CanShipCallShip(caller, callee) || !WillShipAnswerCall(caller, callee))
			{
				App.Audio.Play(guiRules.HailFailedSound, Game.Gui.InterfaceAudioGroup);
				return false;
			}

			App.Audio.Play(guiRules.HailAnsweredSound, Game.Gui.InterfaceAudioGroup);
			Game.NetManager.EnqueueInput(new MPOpenCommsInput(caller, callee));
			Game.Gui.FloatingWindows.AddChild(new CommWindow(Game, caller, callee));
			return true;
		}
	}
}
