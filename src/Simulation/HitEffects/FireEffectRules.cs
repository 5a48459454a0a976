/*
 * Starts a fire on a hit part with a chance-based roll. A series of guards exits early: when no
 * part was hit, when the filter rejects it, when the mode forbids fires on that ship, or when a
 * shield was hit and shields do not count as parts. After that, one random roll against the scaled
 * chance decides whether a fire is added at the cell nearest the hit point.
 */
using Garvetix.Game;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships.Buffs;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Fire")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class FireEffectRules : HitEffectRules
	{
		[Serialize(Optional = true, ReadContentOnly = true)][PortableHash] public readonly EffectFilter Filter = new(EffectFilter.Defaults.Enemy);
		[Serialize][PortableHash] public BuffableFloat FireChance;
		[Serialize(Optional = true)][PortableHash] public bool TreatShieldAsPart;

		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null) {
				throw new ArgumentNullException(nameof(effectParams));
			}
			if (effectParams.HitPart == null) return;
			if (!Filter.ValidateHitShipAndPart(effectParams.HitPart, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags)) return;
			if (!effectParams.Sim.Mode.CanStartFire(effectParams.HitPart.Ship)) return;
			if (!TreatShieldAsPart && effectParams.HitShield is not null) return;
			// Example: a FireChance of 0.2, an EffectScale of 1.5 and a mode factor of 1 give 0.3,
			// so a roll below 0.3 ignites.
			var fireChance = FireChance.GetValue(effectParams) * effectParams.EffectScale * effectParams.Sim.Mode.GetFireChanceFactor(effectParams.SourceShip, effectParams.HitShip);
			if (effectParams.Sim.Rand.Single() < fireChance) {
				var sourceLoc = effectParams.HitPart.Ship.DetTransformPointFromWorld(effectParams.WorldPoint);
				// Clamping keeps the cell inside the part's physical rect, even when the hit point
				// lies on its edge or just outside.
				var cell = effectParams.HitPart.PhysicalRect.ClampPoint(Ships.Ship.GetCellFromShipLoc(sourceLoc));
				if (effectParams.HitPart.Ship.Fires.CanAddFireAt(cell)) {
					// The current action source player is pushed only for the duration of AddFire.
					using (effectParams.Sim.PushCurrentActionSourcePlayer(effectParams)) {
						effectParams.HitPart.Ship.Fires.AddFire(cell);
					}
				}
			}
		}
	}
}
