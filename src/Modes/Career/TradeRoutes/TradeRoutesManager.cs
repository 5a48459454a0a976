using System;
using Garvetix.Simulation;

namespace Garvetix.Modes.Career.TradeRoutes
{
	/// <summary>
	/// The trade routes of one career simulation, run by the rules of the career mode.
	/// </summary>
	internal class TradeRoutesManager
	{
		public SimRoot Sim { get; }

		public TradeRoutesRules Rules => GameApp.Rules.CareerMode.TradeRoutes;

		public TradeRoutesManager(SimRoot sim)
		{
			Sim = sim ?? throw new ArgumentNullException(nameof(sim));
		}
	}
}
