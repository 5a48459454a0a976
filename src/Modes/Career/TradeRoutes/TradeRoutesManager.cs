using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Career.TradeRoutes
{
	/// <summary>
	/// The trade routes of one career simulation, run by the rules of the career mode: from time to
	/// time a trade ship of the node's factions and tiers comes out of one of its FTL gates, sails
	/// to an operating station, trades there what the stations want to trade, then sails to a gate
	/// and leaves through it.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class TradeRoutesManager : CareerSimComponent
	{
		/// <summary>
		/// Where a trade ship is heading: a station until it has traded, then the gate it leaves by.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		class TradeShipInfo
		{
			[Serialize] public ObjectID Destination;
			[Serialize(Optional = true)] public bool HasTraded;
			/// <summary>
			/// Set once the ship jumps out at its gate; it leaves the simulation then.
			/// </summary>
			[Serialize(Optional = true)] public Time? RemoveTime;
		}

		public new TradeRoutesRules Rules => GameApp.Rules.CareerMode.TradeRoutes;

		[Serialize(Optional = true)]
		Time _nextSpawnTime;

		[Serialize(Optional = true, ReadContentOnly = true)]
		readonly SortedDictionary<ObjectID, TradeShipInfo> _tradeShips = new();

		public TradeRoutesManager(SimRoot sim)
			: base(sim)
		{
			FixedUpdateBucket = FixedUpdateBuckets.Wanted;
			foreach (TradeShipRules tradeShip in Rules.TradeShips.Values)
				tradeShip.BeginLoadTradeMetrics();
		}

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			if (Sim.LogicalTime >= _nextSpawnTime)
			{
				_nextSpawnTime = Sim.LogicalTime + Rand.Time(Rules.TradeShipSpawnInterval);
				int endpoints = FtlGate.GetGates(Sim).Count() + SpaceStation.GetStationCount(Sim, true);
				if (_tradeShips.Count < Rules.MaxTradeShipsPerEndpoint * endpoints)
					SpawnTradeShip();
			}

			using var gone = TempList<ObjectID>.Alloc();
			foreach (var (id, info) in _tradeShips)
			{
				if (Sim.Ships[id] is not { } ship)
				{
					gone.Add(id);
					continue;
				}

				if (info.RemoveTime is { } removeTime)
				{
					if (Sim.LogicalTime >= removeTime)
					{
						Sim.Ships.Remove(ship);
						gone.Add(id);
					}
					continue;
				}

				// A station gone before the ship traded sends it home.
				if (Sim.Ships[info.Destination] is not { } dest)
				{
					info.HasTraded = true;
					info.Destination = GetRandomGate()?.UniqueID ?? default;
					continue;
				}

				// At its stop, as AIHaltForCommsModule counts it: near where its follow order takes it,
				// off the destination's center by both ships' bounding radii and more.
				if (ship.Commands.CurConfirmedCommand is FollowCommand follow && follow.Target == dest
					&& ship.DetWorldCenter.DistanceTo(follow.GetDestination().loc) <= Rules.DestinationReachedDistance
					&& ship.Physics.Body.LinearVelocity.Length() <= Rules.DestinationReachedSpeed)
				{
					if (!info.HasTraded)
					{
						Trade(ship, dest);
						info.HasTraded = true;
						info.Destination = GetRandomGate()?.UniqueID ?? default;
					}
					else
					{
						_ = ship.Renderer.AnimateFtlJumpOut(ship.WorldFlightDirection, dest);
						info.RemoveTime = Sim.LogicalTime + Rules.FtlRemoveDelay;
					}
				}
				// Sailing on, unless it is being called: a ship with a new destination, or that lost its
				// command while it was halted for a call, is sent there.
				else if (ship.Commands.CurConfirmedCommand is not FollowCommand { Target: var target } || target != dest)
				{
					if (!(SimMode.OpenComms.TryGetValue(ship, out var callers) && callers.Count > 0))
					{
						ship.Commands.Clear();
						ship.Commands.EnqueueCommand(new FollowCommand(ship, ship.Commands.AllocGlobalCommandID(), dest, true, false));
					}
				}
			}
			foreach (ObjectID id in gone)
				_tradeShips.Remove(id);
		}

		/// <summary>
		/// A trade ship of a kind that suits the node, picked by weight, comes out of a random gate
		/// with its cargo and heads for an operating station that has room for it.
		/// </summary>
		void SpawnTradeShip()
		{
			Ship gate = GetRandomGate();
			Ship station = SpaceStation.GetStations(Sim, true).Select(s => s.PhysicalShip)
				.Where(s => s != null && _tradeShips.Values.Count(i => i.Destination == s.UniqueID) < Rules.MaxSimultaneousTradeShipsPerStation)
				.FirstOrDefault();
			Range<int>? tiers = GameMode.GetMapNodeData(Sim.MapNode).TierRange;
			using var kinds = TempFloatRouletteWheel<TradeShipRules>.Alloc();
			foreach (TradeShipRules kind in Rules.TradeShips.Values)
			{
				if (Sim.MapNode.GetFactionStrength(kind.Faction) > 0
					&& (tiers is not { } t || kind.TierRange.Min <= t.Max && kind.TierRange.Max >= t.Min))
					kinds.Add(kind, kind.RandomWeight);
			}
			if (gate == null || station == null || kinds.Count == 0)
				return;

			TradeShipRules rules = kinds.PickRandom(Rand).Object;
			Direction dir = Rand.Direction();
			var spawner = new StasisShipSpawner(Sim, rules.ShipID, gate.DetWorldCenter + Vector2.FromAngle(dir) * Rules.MinTradeShipSpawnDistFromEndpoints, SpawnedShipFeatures.None, Rand.UInt64())
			{
				AI = rules.AI,
				Direction = dir,
				PlayerIndex = GameApp.Rules.GetFactionRules(rules.Faction).CivilianPlayerIndex,
			};
			spawner.Spawn(Sim);
			Ship ship = Sim.Ships[spawner.ReservedObjectID];

			TradeShipResourceRules cargo = rules.ResourcesCarried.PickRandom(Rand).Object;
			rules.StorageCapacities.ByResource.TryGetValue(cargo.ResourceType, out int capacity);
			ship.Resources.AddResources(cargo.ResourceType, (int)(capacity * Rand.Single(cargo.RandomQuantity)));

			_ = ship.Renderer.AnimateFtlJumpIn(dir, gate);
			_tradeShips.Add(ship.UniqueID, new TradeShipInfo { Destination = station.UniqueID });
		}

		/// <summary>
		/// The station trades what it wants of each traded resource: a delta picked from its
		/// desired range, taken from the trade ship when above zero, given to it when below.
		/// </summary>
		void Trade(MetaShip tradeShip, MetaShip station)
		{
			foreach (StationResourceRules resource in Rules.StationResourceTradeDeltas)
			{
				int delta = Rand.Int32(resource.DesiredDelta);
				if (delta > 0)
					Move(tradeShip, station, resource.ResourceType, delta);
				else if (delta < 0)
					Move(station, tradeShip, resource.ResourceType, -delta);
			}

			// What the receiver has no room for stays with the giver.
			static void Move(MetaShip from, MetaShip to, ID<ResourceRules> type, int amount)
			{
				int moved = from.RemoveResources(type, amount);
				from.AddResources(type, moved - to.AddResources(type, moved));
			}
		}

		Ship GetRandomGate()
		{
			using var gates = TempList<Ship>.Alloc(FtlGate.GetGates(Sim).Select(g => g.Gate?.Ship).Where(s => s != null));
			return gates.Count > 0 ? Rand.SelectElement(gates) : null;
		}
	}
}
