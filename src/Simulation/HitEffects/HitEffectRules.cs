/*
 * Serves as the base for serialized hit effect rules, whose concrete type is picked by the Type
 * field. Each subclass implements DoEffect. DoDelay lets subclasses wait a logical delay and get
 * back a world point that follows the hit ship when that ship still exists.
 */
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Serialization;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Garvetix.Game;
using Halfling.Timing;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true, TypeFieldName = "Type", ValueFieldName = "")]
	internal abstract class HitEffectRules
	{
		public abstract void DoEffect(HitEffectParams effectParams);

		/// <summary>
		/// Example: with a positive delay and a live ship, a point 2 units ahead of the ship is
		/// returned still 2 units ahead after the ship moves. With a delay of zero or less, it
		/// returns at once without waiting.
		/// </summary>
		protected async ValueTask<Vector2> DoDelay(Time delay, Vector2 worldPoint, Ship? hitShip, SimRoot sim)
		{
			if (delay <= 0) {
				return worldPoint;
			} else if (hitShip is not null && hitShip.ExistsInSim(sim, falseIfNoParts: true)) {
				// The point is stored in ship space before waiting, so the ship's movement can be
				// followed.
				var shipPoint = hitShip.DetTransformPointFromWorld(worldPoint);
				// Game saving is blocked while the delay is pending.
				using (sim.Game?.BlockGameSaving()) {
					await sim.UntilLogicalTimeElapsed(delay);
				}
				if (hitShip.ExistsInSim(sim, falseIfNoParts: true)) {
					return hitShip.DetTransformPointToWorld(shipPoint);
				} else {
					return worldPoint;
				}
			} else {
				using (sim.Game?.BlockGameSaving()) {
					await sim.UntilLogicalTimeElapsed(delay);
				}
				return worldPoint;
			}
		}
	}
}
