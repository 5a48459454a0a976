/*
 * One resource a trade ship may carry. TradeShipRules adds each entry to its ResourcesCarried
 * roulette wheel using RandomWeight as the weight, and RandomQuantity gives a float range for the
 * quantity. All three fields are required and hashed.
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
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class TradeShipResourceRules
	{
		[Serialize, PortableHash] public ID<ResourceRules> ResourceType;
		[Serialize, PortableHash] public float RandomWeight;
		[Serialize, PortableHash] public Range<float> RandomQuantity;
	}
}
