using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Resources;
using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Ships
{
	partial class ShipUpdateInfo
	{
		/// <summary>
		/// What the cost helpers of a cost calculation share: the running cost of the current item,
		/// the bill of sale it is moved into, and the world spawn locations of refunded resources.
		/// Each may be null when the caller does not ask for it.
		/// </summary>
		private struct CostTracking
		{
			public Dictionary<ID<ResourceRules>, TempIntRouletteWheel<RotRect>>? worldResourceRefundSpawnLocations;
			public ShipCost? itemCost;
			public BillOfSale? billOfSale;
		}
	}
}
