/*
 * Trade-route tuning values read by explicit reflective serialization, where every field is
 * required and included in the portable hash. Trade ship kinds are keyed by their ID in
 * TradeShips, and per-station resource deltas come as an array of StationResourceRules.
 */
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Localization;
using System.Collections.Generic;
using Garvetix.Simulation.Stasis;
using Halfling;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.AI;
using Garvetix.Simulation.Doodads;
using Halfling.PortableHashing;
using Garvetix.Game.Gui.Build;

namespace Garvetix.Modes.Career.TradeRoutes
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class TradeRoutesRules
	{
		/// <summary>
		/// This cap is a float, unlike the integer per-station limit below, so it can take
		/// fractional values.
		/// </summary>
		[Serialize, PortableHash] public float MaxTradeShipsPerEndpoint;
		[Serialize, PortableHash] public int MaxSimultaneousTradeShipsPerStation;
		[Serialize, PortableHash] public Range<Time> TradeShipSpawnInterval;
		[Serialize, PortableHash] public float DestinationReachedDistance;
		[Serialize, PortableHash] public float DestinationReachedSpeed;
		[Serialize, PortableHash] public Time FtlRemoveDelay;
		[Serialize, PortableHash] public Dictionary<ID<TradeShipRules>, TradeShipRules> TradeShips;
		[Serialize, PortableHash] public float MinTradeShipSpawnDistFromEndpoints;
		[Serialize, PortableHash] public StationResourceRules[] StationResourceTradeDeltas;
	}
}
