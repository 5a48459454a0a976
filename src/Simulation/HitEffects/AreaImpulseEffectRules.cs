/*
 * Two hit effects act on everything inside a circle around the hit point: one pushes things, the
 * other drains or fills resources. AreaImpulseEffectRules scales impulse and radius by the effect
 * scale. It waits out an optional delay and one fixed update, then passes the circle to the push
 * helpers chosen by its filter. AreaResourceDrainEffectRules waits out the delay, finds the ships
 * the circle overlaps and samples tile centres in each ship's local space. It keeps the strongest
 * amount per part, applies it across that part's drainable storages and plays media effects where
 * resources actually moved.
 */
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;
using Garvetix.Ships.Parts.Resources;
using Halfling.Pooling;
using System;
using Garvetix.Data;
using Garvetix.Resources;

namespace Garvetix.Simulation.HitEffects
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType("AreaImpulse"),
        ReflectivePortableHashing(Explicit = true)]
    partial class AreaImpulseEffectRules : HitEffectRules
    {
       
        /// <summary>
        /// Impulse per tile, multiplied by EffectScale before any push happens.
        /// </summary>
        [Serialize, PortableHash]
        public BuffableFloat Impulse;

        // set falloff to 1 by default for backwards compatibility
        [Serialize(Optional = true), PortableHash]
        public BuffableFloat Falloff = 1;

        /// <summary>
        /// Base radius, multiplied by EffectScale raised to RadiusEffectScaleExponent.
        /// </summary>
        [Serialize, PortableHash]
        public BuffableFloat Radius;

        [Serialize(Optional = true), PortableHash]
        public BuffableTime Delay;

        /// <summary>
        /// Starts from the All defaults with Bullets switched off, so bullets are pushed only when
        /// the filter turns them back on.
        /// </summary>
        [Serialize(Optional = true, ReadContentOnly = true), PortableHash]
        public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.All) { Bullets = false };

        
        [Serialize(Optional = true), PortableHash]
        public bool UseEffectDirection;
        /// <summary>
        /// The default of 0 makes Pow(scale, 0) equal 1, so the radius ignores EffectScale. With
        /// 0.5 and an EffectScale of 4, the radius doubles.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float RadiusEffectScaleExponent;

        public override async void DoEffect(HitEffectParams effectParams)
        {
            if (effectParams is null)
                throw new ArgumentNullException(nameof(effectParams));

            float impulsePerTile = Impulse.GetValue(effectParams) * effectParams.EffectScale;
            float radiusScale = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
            float radius = Radius.GetValue(effectParams) * radiusScale;
            // A zero impulse or a non-positive radius returns before the params are retained or
            // any delay starts.
            if (impulsePerTile.Equals(0) || radius <= 0)
                return;

            // Keeps the params alive across the awaits below; they are released when the method
            // finishes.
            using var _ = effectParams.Retain();

            // The circle is built from the point DoDelay returns after the delay, not taken
            // directly from the original hit point.
            var center = await DoDelay(Delay.GetValue(effectParams), effectParams.WorldPoint,
                effectParams.HitShip, effectParams.Sim);
            var worldCircle = new Circle(ref center, radius);

            await effectParams.Sim.UntilAfterFixedUpdate(1);

            float falloff = Falloff.GetValue(effectParams);

            // Without UseEffectDirection the helpers get the default Direction instead of the
            // effect's world direction.
            Direction direction = UseEffectDirection ? effectParams.WorldDirection : default;

            // The source player stays pushed on the sim for every push below and is popped when
            // the method exits.
            using var srcPopper =
                effectParams.Sim.PushCurrentActionSourcePlayer(effectParams);

            if (Filter.Shields)
                PushShields(effectParams.Sim, worldCircle, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, impulsePerTile, falloff, direction);
            if (Filter.Ships)
                PushShips(effectParams.Sim, worldCircle, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags, impulsePerTile, falloff, direction);
            if (Filter.Bullets)
                PushBullets(effectParams.Sim, worldCircle, effectParams.SourceShip, impulsePerTile, falloff, direction);
            if (Filter.Crew)
                PushCrew(effectParams.Sim, worldCircle, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, impulsePerTile, falloff, direction);
            if (Filter.Nuggets)
                PushNuggets(effectParams.Sim, worldCircle, impulsePerTile, falloff, direction);
        }

        private void PushShips(SimRoot sim,
            Circle worldCircle, Ship sourceShip, int? sourcePlayerIndex, Ship targetShip, HitEffectFlags flags,
            float impulsePerTile, float falloff, Direction direction)
        {
            // A pooled list, returned when the method exits.
            using var temp = TempList<Ship>.Alloc();
            sim.Ships.DetFindIntersectingWith(worldCircle, temp);
            foreach (var ship in temp)
            {
                if (Filter.ValidateHitShip(ship, sourceShip, sourcePlayerIndex, targetShip))
                {
                    // PushShip works in ship-local space, so the world circle is converted once
                    // per ship here.
                    var shipCircle = ship.DetTransformShapeFromWorld(worldCircle);
                    PushShip(ship, shipCircle, sourceShip, sourcePlayerIndex, targetShip, flags,
                        impulsePerTile, falloff, direction);
                }
            }
        }
    }


    [ReflectiveSerialization(Explicit = true), SerialDerivedType("AreaResourceDrain"),
        ReflectivePortableHashing(Explicit = true)]
    class AreaResourceDrainEffectRules : HitEffectRules
    {
       
        /// <summary>
        /// Only simple storages of this resource type on a hit part are touched.
        /// </summary>
        [Serialize, PortableHash]
        public ID<ResourceRules> ResourceType;
        /// <summary>
        /// Flat amount per part. A negative result adds resources instead of removing them.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public BuffableInt AmountPerPart;
        /// <summary>
        /// Fraction of each drainable storage's MaxResources, added on top of AmountPerPart.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public BuffableFloat FractionPerPart;

        // set falloff to 1 by default for backwards compatibility
        [Serialize(Optional = true), PortableHash]
        public BuffableFloat Falloff = 1;

        [Serialize, PortableHash]
        public BuffableFloat Radius;

        [Serialize(Optional = true), PortableHash]
        public BuffableTime Delay;

        /// <summary>
        /// By default only enemies are affected.
        /// </summary>
        [Serialize(Optional = true, ReadContentOnly = true), PortableHash]
        public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy);
        [Serialize(Optional = true), PortableHash]
        public float RadiusEffectScaleExponent;
        [Serialize(Optional = true)] public MultiMediaEffectRules? MediaEffectsOnDrain;

       
        public override async void DoEffect(HitEffectParams effectParams)
        {
            if (effectParams is null)
                throw new ArgumentNullException(nameof(effectParams));

            int amountPerPart = AmountPerPart.GetValue(effectParams);
            float fractionPerPart = FractionPerPart.GetValue(effectParams);
            float radiusScale = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
            float radius = Radius.GetValue(effectParams) * radiusScale;
            // && binds tighter than ||, so this returns when both amounts are zero or when the
            // radius is not positive.
            if (amountPerPart == 0 && fractionPerPart.Equals(0) || radius <= 0)
                return;

            using var _ = effectParams.Retain();

            var center = await DoDelay(Delay.GetValue(effectParams), effectParams.WorldPoint,
                effectParams.HitShip, effectParams.Sim);
            var worldCircle = new Circle(ref center, radius);

            using var temp = TempList<Ship>.Alloc();
            effectParams.Sim.Ships.DetFindIntersectingWith(worldCircle, temp);
            foreach (var ship in temp)
            {
                if (Filter.ValidateHitShip(ship, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip))
                {
                    var shipCircle = ship.DetTransformShapeFromWorld(worldCircle);
                    // The source player is pushed for each drained ship and popped at the end of
                    // that loop iteration.
                    using var srcPopper =
                effectParams.Sim.PushCurrentActionSourcePlayer(effectParams);
                    DrainResourcesFrom(effectParams.Sim, ship, shipCircle, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags, amountPerPart, fractionPerPart, effectParams.EffectScale,
                        Falloff.GetValue(effectParams),effectParams.Buffs);
                }
            }
        }

        private void DrainResourcesFrom(SimRoot sim,
            Ship ship, Circle shipCircle, Ship? sourceShip, int? sourcePlayerIndex, Ship? targetShip, HitEffectFlags flags, int amountPerPart, float fractionPerPart, float drainFactor, float falloff, Dictionary<BuffType, float> buffs)
        {
            // Tile bounding box of the circle in ship space. With centre (3.2, 4.0) and radius
            // 1.5, x runs from 1 to 4 and y from 2 to 5.
            int minX = (int)Mathx.Floor(shipCircle.Center.X - shipCircle.Radius);
            int maxX = (int)Mathx.Floor(shipCircle.Center.X + shipCircle.Radius);
            int minY = (int)Mathx.Floor(shipCircle.Center.Y - shipCircle.Radius);
            int maxY = (int)Mathx.Floor(shipCircle.Center.Y + shipCircle.Radius);

            float radiusSq = shipCircle.Radius.Squared();
            using var drains = TempDictionary<Part, int>.Alloc();
            for (int y = minY; y <= maxY; ++y)
            {
                for (int x = minX; x <= maxX; ++x)
                {
                    // Each tile is sampled at its centre. The strict < below excludes a tile whose
                    // centre lies exactly on the rim.
                    var point = new Vector2(x + 0.5f, y + 0.5f);
                    float distSq = point.DistanceSquaredTo(shipCircle.Center);
                    if (distSq < radiusSq)
                    {
                        var part = ship.Parts[x, y, PartRectType.Physical];
                        var filter = Filter;
                        var sp = sourcePlayerIndex;
                        if (part != null && filter.ValidateHitShipAndPart(part, sourceShip, sp, targetShip, flags))
                        {
                            float dist = Mathx.Sqrt(distSq);
                            // InverseLerp(radius, 0, dist) equals 1 - dist/radius, so it is 1 at
                            // the centre and 0 at the rim. For radius 2 and dist 1, falloff 1
                            // gives 0.5 and falloff 2 gives 0.25.
                            float factor = Mathx.Pow(Mathx.InverseLerp(shipCircle.Radius, 0, dist), falloff);
                            // The cast truncates toward zero: 10 × 0.5 × 1 × 1 gives 5, but 1 ×
                            // 0.5 gives 0.
                            int drainAmount = (int)(amountPerPart * factor * drainFactor * sim.Mode.GetResourceDrainFactor(sourceShip, ship) );
                            if (!fractionPerPart.Equals(0))
                            {
                                // Adds a share of each drainable storage's capacity. For fraction
                                // 0.1, factor 0.5 and max 40, that adds 2.
                                foreach (var storage in BaseResourceStorage.GetAllSimpleStoragesOfTypeOnPart(ResourceType, part))
                                {
                                    if (storage.IsDrainable)
                                        drainAmount += (int)(fractionPerPart * factor * drainFactor * storage.MaxResources);
                                }
                            }
                            if (drainAmount != 0)
                            {
                                // A part covering several tiles is sampled once per tile. The
                                // largest magnitude is kept rather than the sum, so samples of 3
                                // and 5 leave 5. A missing entry reads as 0.
                                drains.TryGetValue(part, out int totalDrainAmount);
                                drains[part] = drainAmount < 0
                                    ? Mathx.Min(drainAmount, totalDrainAmount)
                                    : Mathx.Max(drainAmount, totalDrainAmount);
                            }
                        }
                    }
                }
            }
            // Second pass: each part's single amount is spread over its storages in order.
            foreach (var (part, drainAmount) in drains)
            {
                int toDrain = drainAmount;
                foreach (var storage in BaseResourceStorage.GetAllSimpleStoragesOfTypeOnPart(ResourceType, part))
                {
                    if (storage.IsDrainable)
                    {
                        if (drainAmount >= 0)
                        {
                            // A positive amount takes up to what each storage holds and moves on
                            // to the next storage until the amount is covered.
                            int amount = Mathx.Min(toDrain, storage.Resources);
                            storage.AddResources(-amount);
                            toDrain -= amount;
                            if (toDrain <= 0)
                                break;
                        }
                        else {
                            // Resources minus MaxResources is the free space as a negative number,
                            // and Max picks the smaller magnitude. For toDrain -7 and a storage at
                            // 8 of 10, amount is -2, the storage gains 2 and toDrain becomes -5.
                            int amount = Mathx.Max(toDrain, storage.Resources - storage.MaxResources);
                            storage.AddResources(-amount);
                            toDrain -= amount;
                            if (toDrain >= 0)
                                break;
                        }
                    }
                }
                // Media effects play only when some resource actually moved on this part.
                if (toDrain != drainAmount && MediaEffectsOnDrain != null)
                {
                    Vector2 worldPos = ship.TransformPointToWorld(((Rect)part.Rect).Center);
                    Direction worldDirection = ship.TransformRotationToWorld(part.Direction);
                    var m = MultiMediaEffectNode.Alloc(MediaEffectsOnDrain, ship.Sim,
                        worldPos, worldDirection, ship.WorldUniformScale);
                    m.Parameters.AddBuffs(buffs);
                    // The ship's velocity at the part's point serves as both frame of reference
                    // and world velocity, so the effect moves with the ship.
                    m.Parameters.FrameOfReference = m.Parameters.WorldVelocity = ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldPos);
                    // Intensity is the share actually moved. Draining 10 with 4 left undone gives
                    // 0.6.
                    m.Parameters.Intensity = 1 - (float)toDrain / drainAmount;
                    m.Parameters.RoofOpacity = ship.Renderer.RoofOpacity;
                    // The circle's centre is converted back to world space to serve as the
                    // effect's source location.
                    m.Parameters.SourceLocation = ship.TransformPointToWorld(shipCircle.Center);
                    m.Parameters.SourceShip = sourceShip;
                    m.Parameters.HitPart = part;
                    m.PlayOneShot();
                }
            }
        }
    }
}
