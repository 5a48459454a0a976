/*
 * Pairs a resource type with an integer range called DesiredDelta, and both fields are serialized
 * and hashed. TradeRoutesRules holds an array of these as StationResourceTradeDeltas.
 */
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Localization;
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
    internal class StationResourceRules
    {
        [Serialize, PortableHash] public ID<ResourceRules> ResourceType;
        [Serialize, PortableHash] public Range<int> DesiredDelta;
    }
}
