/*
 * Base for galaxy generation steps: Spawn checks its arguments, rolls SpawnChance, and only then
 * calls the subclass's DoSpawn with the same map, random source and callback.
 */
using System;
using Garvetix.GalaxyMap;
using Halfling.Developer.Editing;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Galaxies;

[ReflectiveSerialization(Explicit = true), SerialBaseType(Explicit = true, ValueFieldName = ""), TrackMultipleReferences, ReflectivePortableHashing(Explicit = true), ReflectiveEditing(Explicit = true)]
internal abstract class GalaxySpawner {
    [Serialize(Optional = true), PortableHash, Editable]
    public float SpawnChance = 1;

    protected abstract void DoSpawn(MapRoot map, Rand rand, Action<MapNode>? onNodeCreated);

    public void Spawn(MapRoot map, Rand rand, Action<MapNode>? onNodeCreated = null) {
        if (map is null) throw new ArgumentNullException(nameof(map));
        if (rand is null) throw new ArgumentNullException(nameof(rand));

        // The SpawnChance > 0 test short-circuits before the draw, so a disabled spawner uses up
        // no random value. Otherwise, with SpawnChance 0.25, a draw of 0.2 runs DoSpawn and a draw
        // of 0.3 skips it.
        if (SpawnChance > 0 && rand.Single() is float f && f <= SpawnChance) {
            DoSpawn(map, rand, onNodeCreated);
        }
    }
}
