/*
 * Runs a nested group of hit effects only when the hit's target passes a filter. The ship-and-part
 * check runs first for every target. The part may be null, and the ship comes from the part or,
 * failing that, from the hit's TargetShip. A bullet target that fails the first check gets a
 * second one through its targetable component. A hit whose target is neither a part nor a bullet
 * can still pass when AllowNoTarget is set.
 */
using System;
using Garvetix.Bullets;
using Garvetix.Bullets.Targeting;
using Garvetix.Simulation.Doodads;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects {

    [ReflectiveSerialization (Explicit = true)]
    [SerialDerivedType ("TargetFilter")]
    [ReflectivePortableHashing (Explicit = true)]
    class TargetFilterRules : HitEffectRules
    {
        [Serialize (Optional = true, ReadContentOnly = true)]
        [PortableHash]
        public readonly EffectFilter Filter = new EffectFilter (EffectFilter.Defaults.All);

        [Serialize (Optional = true)]
        [PortableHash]
        public bool AllowNoTarget;

        [Serialize (Optional = true)]
        [PortableHash]
        public MultiHitEffectRules HitEffects;

        public override void DoEffect (HitEffectParams effectParams)
        {
            if (effectParams == null) throw new ArgumentNullException ("effectParams");
            // With no HitEffects set, a passing target triggers nothing.
            if (ValidateTarget (effectParams)) HitEffects?.DoEffect (effectParams);
        }

        bool ValidateTarget (HitEffectParams effectParams)
        {
            Ships.Parts.Part targetPart = effectParams.Target as Ships.Parts.Part;
            Ships.Ship targetShip = targetPart?.Ship ?? effectParams.TargetShip;
            if (Filter.ValidateHitShipAndPart (targetPart, effectParams.SourceShip, effectParams.SourcePlayerIndex, targetShip, effectParams.Flags))
            {
                return true;
            }

            Bullet targetBullet = effectParams.Target as Bullet;
            if (targetBullet != null)
            {
                BulletTargetable targetable = targetBullet.Components.Get<BulletTargetable> ();
                if (Filter.ValidateHitBullet (targetable, effectParams.SourceShip))
                {
                    return true;
                }
            }

            // A target of any type other than part or bullet, including null, counts as no target
            // here. With AllowNoTarget it passes if the ship check above failed.
            return AllowNoTarget && targetPart == null && targetBullet == null;
        }
    }
}
