/*
 * A spawner that creates nothing: each DoSpawn call records one entry whose four parts are all
 * null.
 */
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;

namespace Garvetix.Generators.Simulation;

[SerialDerivedType(TypeName = "None")]
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
class NoneSpawner : SimObjectSpawner
{
  protected override void DoSpawn(SimRoot sim, Rand rand, int wholeSpawnSeed, int index, int totalCount, object? spawnData, Vector2 loc, List<SpawnedObject> parentTree, SpawnedObjectCollection? spawnedObjects, float areaRadius, bool loadInstantly, List<(ObjectID?, Garvetix.Ships.Ship?, StasisSpawner?, int?)> spawned)
  {
    // An entry is still added, so the spawned list gains one slot per call even though no object,
    // ship, stasis spawner or player index exists.
    spawned.Add((null, null, null, null));
  }
}
