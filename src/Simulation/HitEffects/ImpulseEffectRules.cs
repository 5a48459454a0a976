/*
 * Pushes whatever a hit struck: a ship through its shield or one of its parts, a bullet, or a crew
 * member. The push direction comes from the hit's world direction or from its velocity. The filter
 * decides, per target kind, whether the push applies. PushShip, PushBullet and PushCrew carry out
 * the push and receive the hit's effect scale.
 */
using System;
using Garvetix.Simulation.Doodads;
using Garvetix.Ships.Buffs;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects {

    [ReflectiveSerialization (Explicit = true)]
    [SerialDerivedType ("Impulse")]
    [ReflectivePortableHashing (Explicit = true)]
    partial class ImpulseEffectRules : HitEffectRules
    {
        [Serialize]
        [PortableHash]
        public BuffableFloat Impulse;

        /// <summary>
        /// Starts from EffectFilter.Defaults.All, so every target passes unless the data narrows
        /// it.
        /// </summary>
        [Serialize (Optional = true, ReadContentOnly = true)]
        [PortableHash]
        public readonly EffectFilter Filter = new EffectFilter (EffectFilter.Defaults.All);

        [Serialize (Optional = true)]
        [PortableHash]
        public bool UseEffectDirection;

        public override void DoEffect (HitEffectParams effectParams)
        {
            if (effectParams == null) throw new ArgumentNullException ("effectParams");
            // UseEffectDirection pushes along the world direction angle; otherwise the push
            // follows the normalized world velocity.
            Vector2 impulseDir = UseEffectDirection ? Vector2.FromAngle (effectParams.WorldDirection) : effectParams.WorldVelocity.Normalize();
            // Only one target kind is handled per call, in the order shield, part, bullet, crew. A
            // hit with both a shield and a part is treated as a shield hit, and a shield rejected
            // by the filter does not fall through to the part. Both ship branches push HitShip,
            // not the shield or part itself.
            if (effectParams.HitShield != null)
            {
                if (Filter.ValidateHitShield (effectParams.HitShield, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip))
                {
                    PushShip (effectParams.HitShip, effectParams, impulseDir, effectParams.EffectScale);
                }
            }
            else if (effectParams.HitPart != null)
            {
                if (Filter.ValidateHitShipAndPart (effectParams.HitPart, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags))
                {
                    PushShip (effectParams.HitShip, effectParams, impulseDir, effectParams.EffectScale);
                }
            }
            else if (effectParams.HitBullet != null)
            {
                if (Filter.ValidateHitBullet (effectParams.HitBullet, effectParams.SourceShip))
                {
                    PushBullet (effectParams.HitBullet.Bullet, effectParams, impulseDir, effectParams.EffectScale);
                }
            }
            else if (effectParams.HitCrew != null && Filter.ValidateHitCrew (effectParams.HitCrew, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip))
            {
                PushCrew (effectParams.HitCrew, effectParams, impulseDir, effectParams.EffectScale);
            }
        }
    }
}
