/*
 * Makes a ship run from visible enemies and optionally escape by FTL. _isFleeing and _ftlAt
 * persist across updates, are serialized and hashed, and are copied by Clone. _isFleeing switches
 * the search radius between the start range and the stop range. _ftlAt holds the scheduled jump
 * time. GetFtlDestination gathers landmark and stasis-landmark FTL points the player can use that
 * are far enough away and affordable, then picks one with the ship's random source. The
 * "FleeFromEnemies" rules default both ranges to float.MaxValue.
 */
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.PortableHashing;
using System;
using Garvetix.Game;
using Garvetix.Ships.Special;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Ships.AI.StrategyModules
{
    [ReflectiveSerialization( Explicit = true )]
    class AIFleeFromEnemiesModule : AIStrategyModule
    {
        #region Inspector

        public AIFleeFromEnemiesModuleRules Rules { get; }

        [Serialize( Optional = true )]
        bool _isFleeing;

        /// <summary>
        /// The logical time at which a jump is attempted. Null means no jump is scheduled, or the
        /// attempt has already been made.
        /// </summary>
        [Serialize( Optional = true )]
        Time? _ftlAt;

        #endregion

        public AIFleeFromEnemiesModule( AIFleeFromEnemiesModuleRules rules )
        {
            Rules = rules ?? throw new ArgumentNullException( nameof( rules ) );
        }

        public override void GetIntegrityHash( IntegrityHash iHash )
        {
            base.GetIntegrityHash( iHash );
            _isFleeing.GetIntegrityHash( iHash );
            (_ftlAt ?? Time.Zero).GetIntegrityHash( iHash );
        }

        /// <summary>
        /// Flees while an enemy in sight is within FleeStartRange, and keeps fleeing until none
        /// is within FleeStopRange: moves FleeDistance straight away from the nearest one and,
        /// once the FtlAfter delay has run out, jumps to a reachable FTL point. On starting to
        /// flee, RecallCrew cancels the crew's jobs off the ship and has the moves wait for crew.
        /// Returns false while there is nothing to flee from.
        /// </summary>
        public override bool Update( Ship ship, ShipAI ai )
        {
            SimRoot sim = ship.Sim;
            // The two ranges form a hysteresis band. For example, with start 1000 and stop 1500,
            // fleeing begins when an enemy comes within 1000 and lasts until none is within 1500.
            float range = _isFleeing ? Rules.FleeStopRange : Rules.FleeStartRange;
            Vector2 center = ship.DetWorldCenter;

            using TempList< Ship > nearbyShips = TempList< Ship >.Alloc();
            sim.Ships.DetFindIntersectingWith( new Circle( ref center, range ), nearbyShips );

            Ship nearestEnemy = null;
            float nearestDist = float.MaxValue;
            foreach (Ship other in nearbyShips)
            {
                if (other == ship || !ship.IsEnemiesWith( other ) || !other.IsWithinSightOfTeam( ship.Metadata.Team ))
                {
                    continue;
                }
                // The nearest enemy is measured by the gap between bounding circles, not between
                // centers.
                float dist = ship.DetWorldBoundingCircle.DistanceTo( other.DetWorldBoundingCircle );
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearestEnemy = other;
                }
            }

            if (nearestEnemy == null)
            {
                _isFleeing = false;
                _ftlAt = null;
                return false;
            }

            if (!_isFleeing)
            {
                _isFleeing = true;
                // The delay is drawn once, at the start of a flee episode. A null FtlAfter
                // schedules no jump.
                _ftlAt = Rules.FtlAfter is { } ftlAfter ? sim.LogicalTime + ship.Rand.Time( ftlAfter ) : null;
                if (Rules.RecallCrew)
                {
                    ship.Resources.AutoCancelJobs( true );
                }
            }

            if (_ftlAt is { } ftlAt && sim.LogicalTime >= ftlAt)
            {
                // The time is cleared before the lookup, so each episode tries to jump at most
                // once. If no destination is found, the code falls through to moving away.
                _ftlAt = null;
                if (GetFtlDestination( ship ) is ObjectID ftlDest)
                {
                    ship.Commands.EnqueueCommand( new FtlLocalJumpCommand( ship, ship.Commands.AllocGlobalCommandID(), ftlDest, Rules.RecallCrew ) );
                    return true;
                }
            }

            // While a jump is the confirmed command, no move may replace it.
            if (ship.Commands.CurConfirmedCommand is FtlLocalJumpCommand)
            {
                return true;
            }

            Vector2 away = center - nearestEnemy.DetWorldCenter;
            // If the centers coincide, the ship flees along its own facing direction. For example,
            // with the ship at (0,0), an enemy at (3,4) and FleeDistance 100, the destination is
            // (-60,-80) before clamping.
            Vector2 dest = center + (away.IsZero ? Vector2.FromAngle( ship.DetRotation ) : away.Normalize()) * Rules.FleeDistance;
            sim.Mode.ClampAIDestination( ship, ref dest );

            // The existing move command is retargeted on every update as the enemy moves.
            if (ship.Commands.CurConfirmedCommand is MoveCommand moveCommand)
            {
                moveCommand.Location = dest;
            }
            else
            {
                ship.Commands.EnqueueCommand( new MoveCommand(
                    ship, ship.Commands.AllocGlobalCommandID(),
                    dest, null, true, false, false, Rules.RecallCrew ) );
            }
            return true;
        }

        public override AIStrategyModule Clone( AIParameters parameters )
        {
            return new AIFleeFromEnemiesModule( Rules )
            {
                _isFleeing = _isFleeing,
                _ftlAt = _ftlAt,
            };
        }

        ObjectID? GetFtlDestination( Ship ship )
        {
            if (!ship.Ftl.HasFtlDrives)
            {
                return null;
            }

            using var candidates = TempList<ObjectID>.Alloc();

            foreach (Landmark landmark in Landmark.GetLandmarks(
                         ship.Sim,
                         l => l.IsUsableFtlPointFor( ship.Metadata.PlayerIndex )
                     ))
            {
                // Points closer than LocalJumpMinDistance, measured from the ship's bounding edge,
                // are skipped.
                if (ship.DetWorldBoundingCircle.DistanceTo( landmark.Ship.DetWorldCenter ) <
                    ship.Rules.LocalJumpMinDistance)
                {
                    continue;
                }

                // A point is affordable when its fuel cost is at most the ship's total fuel.
                if (ship.Ftl.GetFtlLocalJumpFuelCost( landmark.Ship, out _ ) <= ship.Ftl.GetTotalFuel())
                {
                    candidates.Add( landmark.Ship.UniqueID );
                }
            }

            foreach (StasisLandmark landmark in StasisLandmark.GetLandmarks(
                         ship.Sim,
                         l => l.IsUsableFtlPointFor( ship.Metadata.PlayerIndex )
                     ))
            {
                if (ship.DetWorldBoundingCircle.DistanceTo( landmark.WorldLocation ) <
                    ship.Rules.LocalJumpMinDistance)
                {
                    continue;
                }

                if (ship.Ftl.GetFtlLocalJumpFuelCost( landmark.WorldLocation, out _ ) <= ship.Ftl.GetTotalFuel())
                {
                    // Stasis points are identified by their spawner's reserved object ID, not by a
                    // ship.
                    candidates.Add( landmark.StasisSpawner.ReservedObjectID );
                }
            }

            // Candidates are listed as landmarks first and then stasis points. The random pick is
            // made from that combined list.
            return candidates.Count > 0
                ? ship.Rand.SelectElement( candidates )
                : null;
        }
    }

    [ReflectiveSerialization( Explicit = true )]
    [SerialDerivedType( TypeName = "FleeFromEnemies" )]
    [ReflectivePortableHashing( Explicit = true )]
    class AIFleeFromEnemiesModuleRules : AIStrategyModuleRules
    {
        [Serialize, PortableHash] public float FleeDistance;
        /// <summary>
        /// The float.MaxValue defaults mean an omitted range counts every visible enemy, wherever
        /// it is.
        /// </summary>
        [Serialize( Optional = true ), PortableHash] public float FleeStartRange = float.MaxValue;
        [Serialize( Optional = true ), PortableHash] public float FleeStopRange = float.MaxValue;
        [Serialize( Optional = true ), PortableHash] public bool RecallCrew;
        [Serialize( Optional = true ), PortableHash] public Range< Time >? FtlAfter;

        public override AIStrategyModule CreateModule( AIParameters parameters )
        {
            return new AIFleeFromEnemiesModule( this );
        }
    }
}
