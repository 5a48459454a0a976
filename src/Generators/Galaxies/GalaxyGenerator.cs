/*
 * Builds a galaxy by running each configured spawner in array order against one map and one shared
 * random source. Order matters: spawners that read map.Nodes only see nodes added by earlier
 * entries, and each spawner's draws shift the random sequence for the spawners after it.
 */
using System;
using Garvetix.Generators.Names;
using Garvetix.GalaxyMap;
using Halfling.Developer.Editing;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Base;

namespace Garvetix.Generators.Galaxies;

[ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true), TrackMultipleReferences, ReflectivePortableHashing(Explicit = true)]
internal class GalaxyGenerator {
    [Serialize, PortableHash, Editable]
    public GalaxySpawner[] Spawners;

    public void Generate(MapRoot map, Rand rand, Action<MapNode>? onNodeCreated = null) {
        if (map is null) throw new ArgumentNullException(nameof(map));
        if (rand is null) throw new ArgumentNullException(nameof(rand));

        foreach (var spawner in Spawners) {
            spawner.Spawn(map, rand, onNodeCreated);
        }
    }
}
