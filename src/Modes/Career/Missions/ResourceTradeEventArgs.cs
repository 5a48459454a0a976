/*
 * Immutable event data for a single resource trade: trade type, resource ID, integer amount, the
 * crew soul involved, and a source ship and sink ship. All six values are set once in the
 * constructor and exposed through getter-only properties.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using System;

namespace Garvetix.Modes.Career.Missions
{
	internal class ResourceTradeEventArgs : EventArgs
	{
		public TradeType TradeType { get; }
		public ID<ResourceRules> ResourceType { get; }
		public int Amount { get; }
		public CrewSoul Crew { get; }

		public Ship SourceShip { get; }
		public Ship SinkShip { get; }

		public ResourceTradeEventArgs(TradeType tradeType, ID<ResourceRules> resourceType, int amount,
			CrewSoul crew, Ship sourceShip, Ship sinkShip)
		{
			this.TradeType = tradeType;
			this.ResourceType = resourceType;
			this.Amount = amount;
			this.Crew = crew;

			this.SourceShip = sourceShip;
			this.SinkShip = sinkShip;
		}
	}
}
