/*
 * Changes how much further the bullet behind a hit may travel. It looks up the named component on
 * the source bullet and treats it as a distance-traveled death component. Depending on Mode, it
 * sets, lowers or raises that component's remaining distance to a value computed for the bullet.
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
    [SerialDerivedType ("OverrideBulletDistance")]
    [ReflectivePortableHashing (Explicit = true)]
    class OverrideBulletDistanceEffectRules : HitEffectRules
    {
        [Serialize]
        [PortableHash]
        public ID<BulletComponentRules> DistanceComponent;

        [Serialize]
        [PortableHash]
        public BuffableFloat Distance;

        [Serialize (Optional = true)]
        [PortableHash]
        public DistanceMode Mode;

        public override void DoEffect (HitEffectParams effectParams)
        {
            if (effectParams == null) throw new ArgumentNullException ("effectParams");
            // Nothing happens when the hit has no source bullet or the bullet lacks this
            // component. If the ID names a component of another type, the cast below throws
            // InvalidCastException.
            if (effectParams.SourceBullet != null && effectParams.SourceBullet.ComponentsByID.TryGetValue (DistanceComponent, out var comp))
            {
                BulletDeathByDistanceTraveled distanceDecay = (BulletDeathByDistanceTraveled) comp;
                float distance = Distance.GetValue (effectParams.SourceBullet);
                // Mode defaults to Set, the enum's zero value, when the data omits it. With 300
                // remaining and a distance of 100, Set and Min give 100 and Max keeps 300. With 50
                // remaining, Min keeps 50 and Max raises it to 100.
                switch (Mode)
                {
                    case DistanceMode.Set:
                        distanceDecay.DistanceRemaining = distance;
                        break;

                    case DistanceMode.Min:
                        distanceDecay.DistanceRemaining = Mathx.Min (distanceDecay.DistanceRemaining, distance);
                        break;

                    case DistanceMode.Max:
                        distanceDecay.DistanceRemaining = Mathx.Max (distanceDecay.DistanceRemaining, distance);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException ();
                }
            }
        }

        public enum DistanceMode
        {
            Set,
            Min,
            Max
        }
    }
}
