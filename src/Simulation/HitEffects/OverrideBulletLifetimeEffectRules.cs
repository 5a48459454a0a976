/*
 * Changes how long the bullet behind a hit has left to live. It looks up the named component on
 * the source bullet and treats it as a lifetime death component. Depending on Mode, it sets,
 * shortens or extends that component's remaining lifetime to a value computed for the bullet.
 */
using System;
using Garvetix.Bullets;
using Garvetix.Bullets.Death;
using Garvetix.Data;
using Garvetix.Simulation.Doodads;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects {

    [ReflectiveSerialization (Explicit = true)]
    [SerialDerivedType ("OverrideBulletLifetime")]
    [ReflectivePortableHashing (Explicit = true)]
    class OverrideBulletLifetimeEffectRules : HitEffectRules
    {
        [Serialize]
        [PortableHash]
        public ID<BulletComponentRules> LifetimeComponent;

        [Serialize]
        [PortableHash]
        public BuffableFloat Lifetime;

        [Serialize (Optional = true)]
        [PortableHash]
        public LifetimeMode Mode;

        [Serialize (Optional = true)]
        [PortableHash]
        public bool? HasTarget;

        public override void DoEffect (HitEffectParams effectParams)
        {
            if (effectParams == null) throw new ArgumentNullException ("effectParams");
            // Nothing happens without a source bullet or if the bullet lacks this component. A
            // component of another type under this ID makes the cast below throw
            // InvalidCastException.
            if (effectParams.SourceBullet != null && effectParams.SourceBullet.ComponentsByID.TryGetValue (LifetimeComponent, out var comp))
            {
                BulletDeathByLifetime lifetime = (BulletDeathByLifetime) comp;
                float newLifetime = Lifetime.GetValue (effectParams.SourceBullet);
                // Mode defaults to Set, the enum's zero value. With 2.0 remaining and a new
                // lifetime of 0.5, Set and Min give 0.5 and Max keeps 2.0.
                switch (Mode)
                {
                    case LifetimeMode.Set:
                        lifetime.LifetimeRemaining = newLifetime;
                        break;

                    case LifetimeMode.Min:
                        lifetime.LifetimeRemaining = Mathx.Min (lifetime.LifetimeRemaining, newLifetime);
                        break;

                    case LifetimeMode.Max:
                        lifetime.LifetimeRemaining = Mathx.Max (lifetime.LifetimeRemaining, newLifetime);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException ();
                }
            }
        }

        public enum LifetimeMode
        {
            Set,
            Min,
            Max
        }
    }
}
