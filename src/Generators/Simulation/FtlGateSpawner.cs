using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization.Generic;
using Halfling.Serialization;
using Halfling.Random;
using Halfling.PortableHashing;

namespace Garvetix.Generators.Simulation;

/// <summary>
/// Spawns one gate per connection of the current map node, each at the bearing of its own
/// connection; all other behaviour comes from DoodadSpawner.
/// </summary>
[SerialDerivedType(TypeName = "FtlGates")]
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
class FtlGateSpawner : DoodadSpawner
{
  [GenericConstructor]
  protected FtlGateSpawner(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt) { }

  /// <summary>
  /// A node with no connections yields zero gates.
  /// </summary>
  protected override int GetCount(SimRoot sim, Rand rand, List<SpawnedObject> parentTree, float areaRadius)
  {
    return sim.MapNode.Connections.Count;
  }

  /// <summary>
  /// Gate i stands at the distance the base picks, at the bearing of connection i, which
  /// FtlGateDoodadRules.GetConnectionNode then links it to.
  /// </summary>
  protected override Vector2 GetCandidateLocation(SimRoot sim, int i, int totalCount, Rand rand, object spawnData, Vector2 rootLoc, float extraDist, Direction sliceOffset, List<SpawnedObject> parentTree, List<SpawnedObject> cousins, TempList<SpawnedObject> siblings, SpawnedObjectCollection spawnedObjects, float areaRadius)
  {
    float distance = base.GetCandidateLocation(sim, i, totalCount, rand, spawnData, rootLoc, extraDist, sliceOffset, parentTree, cousins, siblings, spawnedObjects, areaRadius).DistanceTo(rootLoc);
    return rootLoc + Vector2.FromAngle(sim.MapNode.Location.DirectionTo(sim.MapNode.Connections.ElementAt(i).Location), distance);
  }
}
