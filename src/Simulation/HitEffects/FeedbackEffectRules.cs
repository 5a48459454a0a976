/*
 * Turns a hit back onto whatever caused it. The nested hit effects run with source and hit
 * swapped: the original hit ship and part become the source, and the source part's ship, or else
 * the source ship, becomes the hit ship. Media effects play at the source location on that ship.
 * When neither the source part's ship nor the source ship is known, nothing runs at all.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships;
using Garvetix.Simulation.MediaEffects;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Feedback")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class FeedbackEffectRules : HitEffectRules
	{
		[Serialize(Optional = true)][PortableHash] public MultiHitEffectRules? HitEffects;
		[Serialize(Optional = true)] public MultiMediaEffectRules? MediaEffects;

		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null) {
				throw new ArgumentNullException(nameof(effectParams));
			}

			// By default the ship of the feedback effect will of course be the 'SourceShip' since that's where the effect comes from.
			// But here we overwrite that default such that the 'main ship' is defined via the provided 'SourcePart'.

			var worldSourcePoint = effectParams.SourcePart?.Ship ?? effectParams.SourceShip;
			Ship mainShip;
			if (worldSourcePoint is null) {
				return;
			} else {
				mainShip = worldSourcePoint;
			}
			// The stored source-relative point is converted through the main ship, so the feedback
			// originates where the source sits now.
			var sourceShipLoc = mainShip.DetTransformPointToWorld(effectParams.SourceShipRelativePoint);
			if (HitEffects is not null) {
				// The nested params come from the pool and are disposed when the using scope ends,
				// after the nested effects have run.
				using var nestedHitEffectParams = HitEffectParams.Alloc(effectParams.Sim, sourceShipLoc, effectParams.Buffs);
				nestedHitEffectParams.FrameOfReference = mainShip.Physics.Body.LinearVelocity;
				nestedHitEffectParams.WorldDirection = effectParams.WorldDirection;
				// Without a hit ship, the nested params keep their pooled defaults for source
				// ship, player index and relative point.
				if (effectParams.HitShip is not null) {
					nestedHitEffectParams.SourceShip = effectParams.HitShip;
					nestedHitEffectParams.SourcePlayerIndex = effectParams.HitShip.Metadata.PlayerIndex;
					nestedHitEffectParams.SourceShipRelativePoint = effectParams.HitShip.DetTransformPointFromWorld(effectParams.WorldPoint);
				}
				// The part roles swap as well: the original hit part becomes the source part, and
				// the original source part is the one hit.
				nestedHitEffectParams.SourcePart = effectParams.HitPart;
				nestedHitEffectParams.SourceBullet = effectParams.SourceBullet;
				nestedHitEffectParams.CurrentActionSourcePlayer = effectParams.CurrentActionSourcePlayer;
				nestedHitEffectParams.HitShip = mainShip;
				nestedHitEffectParams.HitPart = effectParams.SourcePart;
				nestedHitEffectParams.EffectScale = effectParams.EffectScale;

				HitEffects.DoEffect(nestedHitEffectParams);
			}

			if (MediaEffects is not null) {
				var mediaEffectNode = MultiMediaEffectNode.Alloc(MediaEffects, effectParams.Sim, sourceShipLoc, effectParams.WorldDirection, mainShip.WorldUniformScale);
				mediaEffectNode.Parameters.AddBuffs(effectParams.Buffs);
				// Intensity follows EffectScale, so a scale of 2 doubles the media intensity.
				mediaEffectNode.Parameters.Intensity = effectParams.EffectScale;
				mediaEffectNode.Parameters.FrameOfReference = mediaEffectNode.Parameters.WorldVelocity = mainShip.Physics.Body.LinearVelocity;
				mediaEffectNode.Parameters.SourceLocation = effectParams.WorldPoint;
				mediaEffectNode.Parameters.SourceShip = effectParams.HitShip;
				mediaEffectNode.Parameters.HitShip = mainShip;
				mediaEffectNode.Parameters.HitPart = effectParams.SourcePart;
				mediaEffectNode.PlayOneShot();
			}
		}
	}
}
