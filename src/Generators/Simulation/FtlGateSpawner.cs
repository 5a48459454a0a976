using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Simulation;
using Halfling;
using Halfling.Serialization.Generic;
using Halfling.Serialization;
using Halfling.Random;
using Halfling.PortableHashing;

namespace Garvetix.Generators.Simulation;

/// <summary>
/// Spawns one gate per connection of the current map node; all other behaviour comes from
/// DoodadSpawner.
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
}
