/*
 * Defines the serialized base for simulation spawners. Spawn hands its arguments to the subclass's
 * DoSpawn. SpawnConditions decides whether a spawner applies to the current map node and parent
 * location. SpawnedObject records what was placed, where, and under which batch, fleet and player.
 * SimulationGenerator passes the same tag-keyed SpawnedObjectCollection and the same ref batch and
 * fleet counters to every spawner, so records and numbering carry from one spawner to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Developer;
using Halfling.Developer.Editing;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Ship = Garvetix.Ships.Ship;
using Halfling.Geometry;
using Garvetix.Factions;
using Garvetix.Modes.Career;
using Geometry = Halfling.Geometry;
using Garvetix.Simulation;
using Garvetix.Game;

namespace Garvetix.Generators.Simulation;


[ReflectiveSerialization( Explicit = true ) ]
[SerialBaseType( Explicit = true, ValueFieldName = "" ) ]
[TrackMultipleReferences]
[ReflectivePortableHashing( Explicit = true ) ]
abstract class SimSpawner
{
    /// <summary>
    /// Null places no restriction; SimulationGenerator skips a top-level spawner only when this is
    /// set and CheckConditions returns false.
    /// </summary>
    [Serialize( Optional = true )]
    [PortableHash]
    public SpawnConditions Conditions;

    /// <summary>
    /// Defaults to 1 when the serialized data omits it.
    /// </summary>
    [Serialize( Optional = true )]
    [PortableHash]
    public float RandomWeight = 1;

    /// <summary>
    /// Implemented by each spawner kind; the batch and fleet counters are passed by ref so any
    /// values a subclass takes from them carry over to the next spawner that receives the same
    /// variables.
    /// </summary>
    protected abstract void DoSpawn(
        SimRoot sim, Rand rand, List<SpawnedObject> parentTree,
        ref uint nextBatchNum, ref uint nextFleetNum,
        bool loadInstantly, 
        List<SpawnedObject> cousins,
        SpawnedObjectCollection spawnedObjects,
        float areaRadius );

    /// <summary>
    /// The last entry of parentTree is the immediate parent; at the top level SimulationGenerator
    /// passes a one-element tree holding only the root location.
    /// </summary>
    public void Spawn(
        SimRoot sim, Rand rand, List<SpawnedObject> parentTree, int parentIndex,
        ref uint nextBatchNum, ref uint nextFleetNum,
        bool loadInstantly,
        List<SpawnedObject> cousins,
        SpawnedObjectCollection spawnedObjects,
        float areaRadius )
    {
        Vector2 parentLoc = parentTree.Count > 0 ? parentTree[parentTree.Count - 1].Location.Center : Vector2.Zero;
        DoSpawn( sim, rand, parentTree, ref nextBatchNum, ref nextFleetNum, loadInstantly, cousins, spawnedObjects, areaRadius );
    }

    /// <summary>
    /// Record of one spawned thing or of a bare location; fields the chosen constructor does not
    /// set stay null.
    /// </summary>
    public class SpawnedObject
    {
        public readonly Circle Location;
        public readonly ObjectID? UniqueID;
        public readonly Ship Ship;
        public readonly StasisSpawner StasisSpawner;

        public readonly uint? BatchNum; // set if spawned the same time as other SimSpawners in a same pool, otherwise null
        public readonly uint? FleetNum; // set if spawned together at once as a fleet

        public readonly int? PlayerIndex;

        /// <summary>
        /// Maps PlayerIndex to the first faction in GameApp.Rules.Factions whose civilian or
        /// military player index equals it, scanning the list on every access; null when there is
        /// no PlayerIndex or no faction matches.
        /// </summary>
        public ID<FactionRules>? Faction
        {
            get
            {
                int ind;
                if ( PlayerIndex is { } i )
                    ind = i;
                else
                    return null;

                foreach ( var faction in GameApp.Rules.Factions )
                    if ( ind == faction.CivilianPlayerIndex || ind == faction.MilitaryPlayerIndex )
                        return faction.ID;

                return null;
            }
        }

        public SpawnedObject( Circle loc )
        {
            Location = loc;
        }

        /// <summary>
        /// A zero-radius circle marks a bare point, as used for the generator root and for
        /// caller-supplied tag locations.
        /// </summary>
        public SpawnedObject( Vector2 loc ) : this( new Circle( loc, 0 ) ) { }

        public SpawnedObject( Circle loc, ObjectID? id, StasisSpawner stasisSpawner, uint? batchNum, uint? fleetNum, int? playerIndex )
        {
            Location = loc;
            UniqueID = id;
            StasisSpawner = stasisSpawner;
            BatchNum = batchNum;
            FleetNum = fleetNum;
            PlayerIndex = playerIndex;
        }

        /// <summary>
        /// Location, ID and player index all come from the ship itself; StasisSpawner stays null.
        /// </summary>
        public SpawnedObject( Ship ship, uint? batchNum, uint? fleetNum )
        {
            Location = ship.DetWorldBoundingCircle;
            UniqueID = ship.UniqueID;
            Ship = ship;
            BatchNum = batchNum;
            FleetNum = fleetNum;
            PlayerIndex = ship.Metadata.PlayerIndex;
        }
        
    }

    /// <summary>
    /// Each condition is optional and null means no restriction; conditions that need career map
    /// data are ignored outside career mode, and all set conditions must pass.
    /// </summary>
    [ReflectiveSerialization( Explicit = true ) ]
    [ReflectivePortableHashing( Explicit = true ) ]
    public class SpawnConditions
    {
        [Serialize( Optional = true )]
        [PortableHash]
        public bool? IsInitNode;

        [Serialize( Optional = true )]
        [PortableHash]
        public Range<int>? ParentIndex;
        [Serialize( Optional = true )]
        [PortableHash]
        public int? MinNodeTier;
        [Serialize( Optional = true )]
        [PortableHash]
        public int? MaxNodeTier;
        [Serialize( Optional = true )]
        [PortableHash]
        public int? MinParentFieldTier;
        [Serialize( Optional = true )]
        [PortableHash]
        public int? MaxParentFieldTier;

        public bool CheckConditions( SimRoot sim, int parentIndex, Vector2 parentLoc )
        {
            if ( IsInitNode is { } isInitNode 
                && sim.Game.Mode is CareerGameModeManager careerMode )
            {
                var nodeData = careerMode.GetMapNodeData( sim.MapNode );

                if ( isInitNode != nodeData.IsInitNode )
                    return false;
            }

            // Inclusive at both ends: with ParentIndex 1..3, index 3 passes and 4 fails.
            if ( ParentIndex is { } index
                && (parentIndex < index.Min
                || parentIndex > index.Max) )
                return false;

            // Fails only when the node's whole tier range lies below the minimum: MinNodeTier 3
            // rejects range 1..2 (Max 2 < 3) but accepts 2..4; a node with no TierRange passes.
            if ( MinNodeTier is { } minNodeTier
                && sim.Game.Mode is CareerGameModeManager careerMode2
                    && careerMode2.GetMapNodeData( sim.MapNode ).TierRange is { } range
                        && range.Max < minNodeTier )
                return false;

            // Mirror of the check above: fails only when the range's Min exceeds MaxNodeTier, so
            // range 2..4 passes MaxNodeTier 2.
            if ( MaxNodeTier is { } maxNodeTier
                && sim.Game.Mode is CareerGameModeManager careerMode4
                    && careerMode4.GetMapNodeData( sim.MapNode ).TierRange is { } range2
                        && range2.Min > maxNodeTier )
                return false;

            // When TierFieldSpawner reports no tier (null) at the parent location, both field-tier
            // checks pass.
            if ( MinParentFieldTier is { } minParentFieldTier
                && TierFieldSpawner.GetTier( sim, parentLoc ) is { } tier1
                    && tier1 < minParentFieldTier )
                        return false;

            if ( MaxParentFieldTier is { } maxParentFieldTier
                && TierFieldSpawner.GetTier( sim, parentLoc ) is { } tier2
                    && tier2 > maxParentFieldTier )
                return false;
                
            return true;
        }
    }
}
