/*
 * Records a location as the current career map node's spawn point instead of creating an object.
 * In career mode it writes loc into that node's data. In every mode it adds one default entry to
 * spawned, whose ID, ship, stasis spawner and player index are all null.
 */
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Garvetix.Game;
using Geometry = Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using static Garvetix.Generators.Simulation.SimSpawner;
using Halfling.Geometry;
using Garvetix.Modes.Career;

namespace Garvetix.Generators.Simulation;

[ReflectiveSerialization( Explicit = true ) ]
[SerialDerivedType( TypeName = "SpawnPoint" ) ]
[TrackMultipleReferences]
[ReflectivePortableHashing( Explicit = true ) ]
class SpawnPointSpawner : SimObjectSpawner
{
    protected override void DoSpawn(
        SimRoot sim,
        Rand rand,
        int wholeSpawnSeed, int index, int totalCount, object spawnData,
        Vector2 loc,
        List<SpawnedObject> parentTree,
        SpawnedObjectCollection spawnedObjects,
        float areaRadius,
        bool loadInstantly,
        List<(ObjectID?, Ship, StasisSpawner, int?)> spawned )
    {
        // Outside career mode nothing is stored and only the empty entry below is added.
        if ( sim.Game.Mode is CareerGameModeManager careerMode )
        {
            var data = careerMode.GetMapNodeData( sim.MapNode );
            data.SpawnPoint = loc;
        }

        spawned.Add( default );
    }
}
