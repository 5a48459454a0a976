/*
 * An AI strategy module that halts a ship's AI while it has open comms or, if enabled, unfinished
 * trade business. Update clears any confirmed command and returns true when the local check says
 * to halt, otherwise it returns false. The check reads the career mode's open-comms table and the
 * trade-route rules. Halting is skipped once the ship is within the trade-route arrival distance
 * of its confirmed command's destination.
 */
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.TradeRoutes;

[ReflectiveSerialization(Explicit = true)]
internal class AIHaltForCommsModule : AIStrategyModule
{
	public AIHaltForCommsModuleRules Rules { get; }

	public AIHaltForCommsModule(AIHaltForCommsModuleRules rules)
	{
		if (rules == null)
		{
			throw new ArgumentNullException("rules");
		}
		Rules = rules;
	}

	public override bool Update(Ship ship, ShipAI ai)
	{
		SimRoot sim = ship.Sim;
		// The cast assumes a career mode; any other mode throws InvalidCastException.
		CareerSimModeManager mode = (CareerSimModeManager)sim.Mode;
		TradeRoutesManager trm = mode.TradeRoutes;
		if (shouldHaltAI())
		{
			if (ship.Commands.CurConfirmedCommand != null)
			{
				ship.Commands.Clear();
			}
			return true;
		}
		return false;
		// Order matters: being close to the destination wins over comms, and comms win over the
		// trade checks.
		bool shouldHaltAI()
		{
			if (ship.Commands.CurConfirmedCommand != null)
			{
				Vector2 vector = ship.DetWorldCenter;
				var (arrivalLoc, _) = ship.Commands.CurConfirmedCommand.GetDestination();
				// Squared distances avoid a square root; a reached distance of 10 gives a
				// threshold of 100.
				if (vector.DistanceSquaredTo(ref arrivalLoc) <= trm.Rules.DestinationReachedDistance.Squared())
				{
					return false;
				}
			}
			if (mode.OpenComms.TryGetValue(ship, out HashSet<Ship> value) && value.Count > 0)
			{
				return true;
			}
			if (Rules.HaltForTrade)
			{
				if (ship.Resources.HasPendingPrePurchasedResources)
				{
					return true;
				}
				// Only confirmed manual transfer jobs with a real trade type count.
				if (ResourceTransferJob.HasManualTransferJobsFor(ship, MPValueType.Confirmed, (ResourceTransferJob j) => j.TradeType != TradeType.None))
				{
					return true;
				}
				if (ship.Crew.OffShipAssigned.Count > 0)
				{
					return true;
				}
				if (ship.Crew.OnShipUnassigned.Any())
				{
					return true;
				}
			}
			return false;
		}
	}

	public override AIStrategyModule Clone(AIParameters parameters)
	{
		// The clone shares the same Rules instance and ignores the parameters.
		return new AIHaltForCommsModule(Rules);
	}
}
