/*
 * Removes a resource from the storages of a ship part that a hit struck. When the computed amount
 * is negative, it adds the resource instead, up to capacity. The amount is scaled by the hit's
 * effect scale and the game mode's damage factor. It is then spread over the part's drainable
 * storages of the chosen type, one after another. If anything moved and drain media effects are
 * set, a one-shot effect plays at the part, with intensity equal to the fraction actually moved.
 */
using System;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Resources;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects {

    [ReflectiveSerialization (Explicit = true)]
    [SerialDerivedType ("ResourceDrain")]
    [ReflectivePortableHashing (Explicit = true)]
    class ResourceDrainEffectRules : HitEffectRules
    {
        [Serialize]
        [PortableHash]
        public ID<ResourceRules> ResourceType;

        [Serialize (Optional = true, ReadContentOnly = true)]
        [PortableHash]
        public readonly EffectFilter Filter = new EffectFilter (EffectFilter.Defaults.Enemy);

        [Serialize]
        [PortableHash]
        public BuffableInt Amount;

        [Serialize (Optional = true)]
        [PortableHash]
        public bool TreatShieldAsPart;

        [Serialize (Optional = true)]
        public MultiMediaEffectRules MediaEffectsOnDrain;

        public override void DoEffect (HitEffectParams effectParams)
        {
            if (effectParams == null) throw new ArgumentNullException ("effectParams");

            // Only hits on a part that belongs to a ship count. Shield hits count only with
            // TreatShieldAsPart, and even then they still need HitPart.
            if (effectParams.HitPart?.Ship == null) return;
            if (!TreatShieldAsPart && effectParams.HitShield != null) return;

            var targetShip = effectParams.HitPart.Ship;
            if (Filter.ValidateHitShipAndPart (effectParams.HitPart, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags))
            {
                // The product is truncated toward zero by the int cast. Amount 10, scale 0.5 and
                // factor 1.5 give 7.5, which becomes 7.
                int refillAmount = (int) (Amount.GetValue (effectParams) * effectParams.EffectScale * effectParams.Sim.Mode.GetDamageFactor (effectParams.SourceShip, targetShip));
                int remainingAmount = refillAmount;

                using (effectParams.Sim.PushCurrentActionSourcePlayer (effectParams))
                {
                    foreach (ISimpleResourceStorage storage in BaseResourceStorage.GetAllSimpleStoragesOfTypeOnPart (ResourceType, effectParams.HitPart))
                    {
                        if (!storage.IsDrainable) continue;

                        // Positive amounts drain each storage by at most what it holds. Draining
                        // 10 from storages holding 4 and 8 takes 4, then 6, leaving 0. An amount
                        // of 0 drains nothing from the first drainable storage and stops.
                        if (refillAmount >= 0)
                        {
                            int drainAmount = Mathx.Min (remainingAmount, storage.Resources);
                            storage.AddResources (-drainAmount);
                            remainingAmount -= drainAmount;

                            if (remainingAmount <= 0) break;
                        }
                        else
                        {
                            // Negative amounts fill. Resources minus MaxResources is the negative
                            // of the free space, so Max picks the smaller fill. With -10 and
                            // storages that have 3 and 20 free, this adds 3, then 7, leaving 0.
                            int drainAmount = Mathx.Max (remainingAmount, storage.Resources - storage.MaxResources);
                            storage.AddResources (-drainAmount);
                            remainingAmount -= drainAmount;
                            if (remainingAmount >= 0) break;
                        }
                    }
                }

                // The remaining amount differs only if something moved. If 4 of 10 moved, 6 remain
                // and intensity is 1 - 6/10 = 0.4. If 3 of -10 were filled, -7 remain and
                // intensity is 0.3.
                if (remainingAmount != refillAmount && MediaEffectsOnDrain != null)
                {
                    Ship ship = targetShip;
                    Vector2 location = ship.TransformPointToWorld (effectParams.HitPart.Rect.Center);
                    Direction rotation = targetShip.TransformRotationToWorld (effectParams.HitPart.Direction);
                    MultiMediaEffectNode m = MultiMediaEffectNode.Alloc (MediaEffectsOnDrain, effectParams.Sim, location, rotation, ship.WorldUniformScale);

                    m.Parameters.AddBuffs (effectParams.Buffs);
                    // The effect moves with the ship at the hit point: the body's velocity there
                    // serves as both frame of reference and velocity.
                    m.Parameters.FrameOfReference = effectParams.HitPart.Ship.Physics.Body.GetLinearVelocityFromWorldPoint (location);
                    m.Parameters.WorldVelocity = m.Parameters.FrameOfReference;
                    m.Parameters.Intensity = 1 - (float) remainingAmount / (float) refillAmount;

                    m.Parameters.RoofOpacity = targetShip.Renderer.RoofOpacity;
                    m.Parameters.SourceLocation = effectParams.WorldPoint;
                    m.Parameters.SourceShip = effectParams.SourceShip;
                    m.Parameters.HitPart = effectParams.HitPart;

                    m.PlayOneShot();
                }
            }
        }
    }
}
