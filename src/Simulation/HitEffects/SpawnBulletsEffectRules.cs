/*
 * Spawns new bullets at the hit point by handing a world spawn request to the configured bullet
 * rules. The request carries the hit's source weapon, ship and bullet, and the hit's position,
 * direction and velocity. It also carries the configured count, distance and spread ranges and the
 * arc. The three flags are set as properties on the request.
 */
using System;
using Garvetix.Bullets;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects {

    [ReflectiveSerialization (Explicit = true)]
    [SerialDerivedType ("SpawnBullets")]
    [ReflectivePortableHashing (Explicit = true)]
    class SpawnBulletsEffectRules : HitEffectRules
    {
        [Serialize]
        [PortableHash]
        public BulletRules Bullet;

        [Serialize]
        [PortableHash]
        public Range<int> Count;

        [Serialize (Optional = true)]
        [PortableHash]
        public Range<float> Distance;

        [Serialize (Optional = true)]
        [PortableHash]
        public Range<Angle> Spread;

        [Serialize (Optional = true)]
        [PortableHash]
        public Arc Arc = Arc.ThreeSixty;

        [Serialize (Optional = true)]
        [PortableHash]
        public bool InheritVelocity;

        [Serialize (Optional = true)]
        [PortableHash]
        public bool RandomizeTarget;

        /// <summary>
        /// When false, the request gets a scale of 1 whatever the hit's EffectScale.
        /// </summary>
        [Serialize (Optional = true)]
        [PortableHash]
        public bool ScaleCount;

        [Serialize (Optional = true)]
        [PortableHash]
        public bool ScaleHealth;

        public override void DoEffect (HitEffectParams effectParams)
        {
            if (effectParams == null) throw new ArgumentNullException ("effectParams");
            // Bullet both receives the request and is named in it as the bullet to spawn.
            // InheritVelocity is passed on as InheritAccuracyVelocity.
            Bullet.ReceiveBulletSpawnRequest (effectParams.Sim, new WorldBulletSpawnRequest (
                Bullet,
                effectParams.SourceWeapon,
                effectParams.SourceShip,
                effectParams.WorldPoint,
                effectParams.WorldDirection,
                effectParams.WorldVelocity,
                effectParams.SourceBullet,
                ScaleCount ? effectParams.EffectScale : 1,
                Arc,
                Count,
                Distance,
                Spread)
            {
                InheritAccuracyVelocity = InheritVelocity,
                RandomizeTarget = RandomizeTarget,
                ScaleHealth = ScaleHealth
            });
        }
    }
}
