/*
 * Keeps a ship attacking the enemy it rates highest, choosing again on every update. Update gets a
 * target from FindBestTarget and queues a confirmed AttackCommand only when the current confirmed
 * command is not already attacking that ship. FindBestTarget gives up in two cases: when the
 * mode's destination clamp moves the ship's own center, or when the ship is too far from the AI
 * origin. Otherwise it gathers ships within sight, radar or unlimited range, adds the targets that
 * allies are attacking, and scores enemies by distance-weighted firepower, using mass to break
 * ties. Firepower comes from GetShipFirepowerRating, which keeps each result per ship for
 * TargetFirepowerCacheTime.
 */
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.PortableHashing;
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Performance;
using Halfling.Collections;

namespace Garvetix.Ships.AI.StrategyModules
{
    [ReflectiveSerialization( Explicit = true )]
    class AIAggroEnemiesModule : AIStrategyModule
    {
        #region Inspector

        /// <summary>
        /// One rules instance holds the tuning values; Clone passes the same instance to the copy.
        /// </summary>
        public AIAggroEnemiesModuleRules Rules { get; }

        /// <summary>
        /// Only Update (from FindBestTarget's result) and OnEnteringStasis set this. FindBestTarget
        /// reads it to choose the range check and to favour keeping the current target.
        /// </summary>
        [Serialize( Alias = "Target", Optional = true )]
        Ship _target;

        #endregion

        /// <summary>
        /// Maps each rated ship to its firepower and the logical time it was computed. Clone does
        /// not copy it, so a cloned module starts with an empty cache.
        /// </summary>
        readonly Dictionary<Ship, (float firepower, Time lastCheck)> _cachedFirepowerRatings = new();
        /// <summary>
        /// This is the ship's BasePhysicalValue from the previous check. It stays null until that
        /// first check, so the first update can never count as a drop.
        /// </summary>
        private int? _lastSelfValue;

        public AIAggroEnemiesModule( AIAggroEnemiesModuleRules rules )
        {
            Rules = rules ?? throw new ArgumentNullException( nameof( rules ) );
        }

        public override void GetIntegrityHash( IntegrityHash iHash )
        {
            base.GetIntegrityHash( iHash );
            // Only the target's UniqueID goes into the hash; a null target adds nothing beyond the
            // base hash.
            _target?.UniqueID.GetIntegrityHash( iHash );
        }

        public override void OnEnteringStasis( Ship ship )
        {
            base.OnEnteringStasis( ship );
            // Dropping the target here means no stale ship reference is kept while in stasis.
            _target = null;
        }

        public override bool Update( Ship ship, ShipAI ai )
        {
            // Runs after _target has been reassigned below, so it compares the confirmed command
            // with the newly chosen target.
            bool _HasValidAttackCommand()
            {
                AttackCommand attackCommand = ship.Commands.CurConfirmedCommand as AttackCommand;
                return attackCommand != null && attackCommand.Target == _target;
            }

            // The target is chosen again on every update. Null means there is nothing to attack,
            // and Update reports false.
            _target = FindBestTarget( ship, ai );
            if (_target == null)
            {
                return false;
            }

            if (!_HasValidAttackCommand())
            {
                // RotateOnly switches two settings at once: it turns collision avoidance off and
                // makes the command rotate only.
                ship.Commands.EnqueueCommand( new AttackCommand(
                    ship,
                    ship.Commands.AllocGlobalCommandID(),
                    _target,
                    collisionAvoidance: !Rules.RotateOnly,
                    isTentative: false,
                    isConfirmed: true,
                    rotationOnly: Rules.RotateOnly,
                    waitForCrew: false ) );
            }

            return true;
        }

        /// <summary>
        /// Only Rules and the target carry over. The firepower cache and the last self value start
        /// fresh.
        /// </summary>
        public override AIStrategyModule Clone( AIParameters parameters )
        {
            return new AIAggroEnemiesModule( Rules )
            {
                _target = _target,
            };
        }

        Ship FindBestTarget( Ship ship, ShipAI ai )
        {
            SimRoot sim = ship.Sim;
            Vector2 aiDest = ship.DetWorldCenter;
            sim.Mode.ClampAIDestination( ship, ref aiDest );

            // The clamp ran on the ship's current center, so any change means the ship is already
            // outside the allowed area.
            if (aiDest != ship.DetWorldCenter)
            {
                // That means the destination was almost certainly clamped to the map bounds, and we don't want to
                // chase ships past that, especially when we are not actually making progress.
                return null;
            }

            // This gives hysteresis: with a target, the unacquire range applies, and without one,
            // the acquire range. Null parameters or a null range skip the distance check.
            // Comparing squared distances avoids a square root.
            float? acquireRange = _target != null ? ai.Parameters?.TargetUnacquireRangeFromOrigin : ai.Parameters?.TargetAcquireRangeFromOrigin;
            if (acquireRange is { } range && aiDest.DistanceSquaredTo( ai.Origin ) > range * range)
            {
                return null;
            }

            // Radar range applies when AcquireAggroWithinRadar is set. It also applies for one
            // update when ReleaseAggroWithinRadar is set and the ship's value dropped since the
            // last check. For example, 500 then 480 uses radar; the next check, 480 against 480,
            // goes back to sight.
            bool useRadar = Rules.AcquireAggroWithinRadar;
            if (!useRadar && Rules.ReleaseAggroWithinRadar)
            {
                int selfValue = ship.BasePhysicalValue;
                if (_lastSelfValue is { } lastValue && selfValue < lastValue)
                {
                    useRadar = true;
                }

                _lastSelfValue = selfValue;
            }

            // A team with unlimited sight gets a circle at the world origin with float.MaxValue
            // radius, which covers every ship.
            Circle range2D = sim.Mode.TeamHasUnlimitedSight( ship.Metadata.Team )
                ? new Circle( ref Vector2.Zero, float.MaxValue )
                : useRadar ? ship.Sensors.DetWorldRadarCircle : ship.Sensors.DetWorldSightCircle;
            using TempList< Ship > intersectingShips = TempList< Ship >.Alloc();
            sim.Ships.DetFindIntersectingWith( range2D, intersectingShips );

            // Always keep the current target in the list while it's in range so that we can check if
            // we should switch targets more easily.
            if (Rules.ReleaseAggroWithinRadar && _target?.Sim != null &&
                !intersectingShips.Contains( _target ) &&
                _target.DetWorldBoundingCircle.IntersectsWith( ship.Sensors.DetWorldRadarCircle ))
            {
                // The target is added only while it is still in a sim and touches the radar
                // circle.
                intersectingShips.Add( _target );
            }

            Ship targetShip = null;
            float bestTotalFirepower = 0;
            // All three start at zero. An enemy is picked only with weighted firepower above zero,
            // or with zero firepower and mass above zero.
            float bestMass = 0;

            Circle shipBounds = ship.DetWorldBoundingCircle;
            // Count is read on every pass, so ships the allied branch appends are visited in this
            // same loop.
            for (int i = 0; i < intersectingShips.Count; ++i)
            {
                Ship otherShip = intersectingShips[ i ];
                if (otherShip == ship)
                {
                    continue;
                }

                if (ship.IsAlliesWith( otherShip ))
                {
                    // The added ship is later scored only if it passes the enemy and
                    // AllowAIToAttack checks.
                    if (otherShip.Commands.CurConfirmedCommand is AttackCommand attackCommand &&
                        !intersectingShips.Contains( attackCommand.Target ) && attackCommand.IsValid())
                    {
                        // Targeting a ship that's out of range means we might be defending an area.
                        intersectingShips.Add( attackCommand.Target );
                    }
                }
                else if (ship.IsEnemiesWith( otherShip ) && sim.Mode.AllowAIToAttack( ship, otherShip ))
                {
                    // The weight is (1 / max(edge distance, 1)) raised to the exponent. Clamping
                    // the distance at 1 keeps overlapping ships at weight 1 rather than infinity.
                    // For example, a distance of 10 with exponent 2 gives 0.01.
                    float aiWeight = Mathx.Pow( 1.0f / Mathx.Max( shipBounds.DistanceTo( otherShip.DetWorldBoundingCircle ), 1 ), Rules.TargetDistanceFactorExponent);

                    float totalFirepower = GetShipFirepowerRating( otherShip );
                    // The mode may adjust the raw firepower before the distance weight is applied.
                    sim.Mode.ModifyAIAttackValue( ship, otherShip, ref totalFirepower );

                    totalFirepower *= aiWeight;

                    // Mass gets the same weight and serves only as a tie-breaker.
                    float targetScore = otherShip.Parts.Mass * aiWeight;

                    // Only switch targets if the rating is considerably higher.
                    if (otherShip == _target)
                    {
                        // For example, with a factor of 1.5, a current target weighted at 10
                        // counts as 15, so a rival needs more than 15.
                        totalFirepower *= Rules.TargetSwitchThresholdFactor;
                        targetScore *= Rules.TargetSwitchThresholdFactor;
                    }

                    // The comparison is strict, so on an exact tie in both values the ship met
                    // earlier in the list keeps the spot.
                    if (totalFirepower > bestTotalFirepower || (totalFirepower == bestTotalFirepower && targetScore > bestMass))
                    {
                        targetShip = otherShip;
                        bestTotalFirepower = totalFirepower;
                        bestMass = targetScore;
                    }
                }
            }

            return targetShip;
        }

        /// <summary>
        /// Sums the AI firepower ratings of a ship's weapons. It skips weapons aimed at the ship's
        /// own parts and weapons whose estimation is suppressed for their current target.
        /// </summary>
        float GetShipFirepowerRating( Ship ship )
        {
            SimRoot sim = ship.Sim;
            // A cached value is used only if it was computed after LogicalTime minus the cache
            // time. With a cache time of zero, even a value from the current logical time fails,
            // so the rating is always recomputed.
            if (_cachedFirepowerRatings.TryGetValue( ship, out (float firepower, Time lastCheck) cached ) &&
                cached.lastCheck > sim.LogicalTime - Rules.TargetFirepowerCacheTime)
            {
                return cached.firepower;
            }

            using var selfTargetMap = TempReversibleDictionary<Weapon, Part>.Alloc();
            using var estimationCache = TempDictionary<Weapon, float>.Alloc();
            ship.Weapons.GetSelfTargetMap( selfTargetMap, true );
            using var allWeapons = TempList<Weapon>.Alloc( ship.Weapons );
            using var ratings = TempList<float>.Alloc();
            // The wrapper bundles the four temporary collections into the single data object that
            // the parallel body unpacks.
            using var wrapper = TempWrapper<(TempReversibleDictionary<Weapon, Part>, TempDictionary<Weapon, float>, TempList<Weapon>, TempList<float>)>.Alloc(
                (selfTargetMap, estimationCache, allWeapons, ratings) );

            // The body receives index chunks [from, to), which may run concurrently. Because of
            // that, appends to the shared ratings list are locked.
            FastParallel.For( 0, allWeapons.Count, (from, to, data) =>
            {
                var (localSelfTargetMap, localEstimationCache, localAllWeapons, localRatings) =
                    ((TempWrapper<(TempReversibleDictionary<Weapon, Part>, TempDictionary<Weapon, float>, TempList<Weapon>, TempList<float>)>)data).Value;
                for (int i = from; i < to; ++i)
                {
                    Weapon weapon = localAllWeapons[ i ];
                    // Weapons in the self-target map are aimed at the rated ship's own parts, so
                    // they add nothing.
                    if (localSelfTargetMap.ContainsKey( weapon ))
                    {
                        continue;
                    }

                    if (weapon.Rules.IsFirepowerEstimationSuppressedWhenTargetingShipRelativePoints(
                        weapon.ExplicitTargets.CurConfirmedTarget?.Target )
                    )
                        {
                            continue;
                        }

                    float rating = weapon.GetAIFirepowerRating( localSelfTargetMap, localEstimationCache );
                    lock (localRatings)
                    {
                        localRatings.Add( rating );
                    }
                }
            }, wrapper, false, nameof( GetShipFirepowerRating ) );

            // The order of the parallel appends varies between runs. Sorting fixes the order of
            // the float additions, so the total comes out the same every time.
            ratings.Sort();
            float totalFirepower = 0;
            for (int i = 0; i < ratings.Count; ++i)
            {
                totalFirepower += ratings[ i ];
            }

            // The entry is stored with the current logical time, which starts its cache lifetime.
            _cachedFirepowerRatings[ ship ] = (totalFirepower, sim.LogicalTime);
            return totalFirepower;
        }
    }

    /// <summary>
    /// Serialized as "AggroEnemies", and every field goes into the portable hash. CreateModule
    /// gives each module this rules instance.
    /// </summary>
    [ReflectiveSerialization( Explicit = true )]
    [SerialDerivedType( TypeName = "AggroEnemies" )]
    [ReflectivePortableHashing( Explicit = true )]
    class AIAggroEnemiesModuleRules : AIStrategyModuleRules
    {
        /// <summary>
        /// Multiplies both scores of the current target, which sets how much better a rival must
        /// be.
        /// </summary>
        [Serialize, PortableHash] public float TargetSwitchThresholdFactor;
        [Serialize, PortableHash] public float TargetDistanceFactorExponent;
        [Serialize, PortableHash] public Time TargetFirepowerCacheTime;
        [Serialize, PortableHash] public bool AcquireAggroWithinRadar;
        [Serialize, PortableHash] public bool ReleaseAggroWithinRadar;
        /// <summary>
        /// Optional, so it stays false when the data leaves it out.
        /// </summary>
        [Serialize( Optional = true ), PortableHash] public bool RotateOnly;

        public override AIStrategyModule CreateModule( AIParameters parameters )
        {
            return new AIAggroEnemiesModule( this );
        }
    }
}
