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
    /// <summary>
    /// Holds flee state and chooses reachable FTL jump points.
    /// </summary>
    [ReflectiveSerialization( Explicit = true )]
    class AIFleeFromEnemiesModule : AIStrategyModule
    {
        #region Inspector

        public AIFleeFromEnemiesModuleRules Rules { get; }

        [Serialize( Optional = true )]
        bool _isFleeing;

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

        public override AIStrategyModule Clone( AIParameters parameters )
        {
            return new AIFleeFromEnemiesModule( Rules )
            {
                _isFleeing = _isFleeing,
                _ftlAt = _ftlAt,
            };
        }

        /// <summary>
        /// Returns null when there are no FTL drives or no point qualifies; otherwise picks one
        /// candidate with the ship's own random source.
        /// </summary>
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
                // Points closer than the minimum local jump distance are skipped.
                if (ship.DetWorldBoundingCircle.DistanceTo( landmark.Ship.DetWorldCenter ) <
                    ship.Rules.LocalJumpMinDistance)
                {
                    continue;
                }

                // Only points whose jump fuel cost is within the ship's total fuel are kept.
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
                    // Stasis points are identified by the spawner's reserved object ID instead of
                    // a live ship ID.
                    candidates.Add( landmark.StasisSpawner.ReservedObjectID );
                }
            }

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
        /// float.MaxValue as the default means no range limit unless data sets one.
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
