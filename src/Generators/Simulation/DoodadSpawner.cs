/*
 * Spawns doodads, choosing one configured type per spawn by weighted chance, then either creating
 * it in the simulation at once or handing it to the stasis system. The constructor builds
 * DoodadTypes and a Parameters array in step, so index j means the same type in both. GetSpawnData
 * picks that index, and GetRadius and DoSpawn get it back as spawnData to look up rules, radius
 * and parameters.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Pooling;
using Garvetix.Ships;
using Halfling.Serialization.Generic;
using Halfling.Serialization;
using Halfling.Random;
using Halfling.ObjectText;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Simulation.Stasis;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Generators.Simulation;

[SerialDerivedType(TypeName = "Doodads")]
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
class DoodadSpawner : SimObjectSpawner
{
  [Serialize(Optional = true)]
  [PortableHash]
  public DynamicValueMode ScaleMode;

  [Serialize(Optional = true)]
  [PortableHash]
  public float ScaleFactor = 1f;


  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  public class DoodadTypeInfo
  {
    [Serialize]
    [PortableHash]
    public ID<DoodadRules> Type;

    [Serialize(Optional = true)]
    [PortableHash]
    public ID<FactionRules>? Faction;

    [Serialize(Optional = true)]
    [PortableHash]
    public float ChanceWeight = 1;

    /// <summary>
    /// A bare field value is read as just the Type ID, which leaves Faction unset and ChanceWeight
    /// at 1. Any other node is read field by field.
    /// </summary>
    [ObjectTextConstructor]
    public DoodadTypeInfo(ObjectTextSerializer s, IOTNode node)
    {
      if (node is OTFieldNode field)
      {
        Type = s.Read<ID<DoodadRules>>(field);
      }
      else
      {
        s.ReflectiveRead(node, this);
      }
    }
  }

  [PortableHash]
  public readonly List<DoodadTypeInfo> DoodadTypes = new();

  [PortableHash]
  public readonly DoodadParameters[] Parameters;

  [GenericConstructor]
  protected DoodadSpawner(GenericSerialReader reader, ProgressTracker pt)
  {
    reader.ReadContent(this, pt: pt);

    // A single DoodadType takes precedence: when it is present, a DoodadTypes list is not read.
    if (reader.HasValueAt("DoodadType"))
    {
      DoodadTypes.Add(reader.ReadFromPath<DoodadTypeInfo>("DoodadType"));
    }
    else if (reader.HasValueAt(nameof(DoodadTypes)))
    {
      DoodadTypes.AddRange(reader.ReadFromPath<DoodadTypeInfo[]>(nameof(DoodadTypes)));
    }

    if (DoodadTypes.Count == 0)
    {
      throw new DeserializeException($"Must specify at least one DoodadType or {nameof(DoodadTypes)}.");
    }

    // Each type's own rules read its parameters from the same reader, so Parameters[i] always
    // belongs to DoodadTypes[i].
    Parameters = new DoodadParameters[DoodadTypes.Count];
    for (int i = 0; i < DoodadTypes.Count; i++)
    {
      Parameters[i] = GameApp.Rules.GetDoodadRules(DoodadTypes[i].Type).ReadParameters(reader);
    }
  }

  protected override object? GetSpawnData(SimRoot sim, int i, int totalCount, Rand rand)
  {
    using var wheel = TempFloatRouletteWheel<int>.Alloc();
    for (int j = 0; j < DoodadTypes.Count; j++)
    {
      var type = DoodadTypes[j];
      // The weight is ChanceWeight, multiplied by the map node's strength for the faction when one
      // is set. For example, weight 2 with strength 0.5 gives 1, and strength 0 gives weight 0.
      var weight = type.ChanceWeight; if (type.Faction is ID<FactionRules> faction)
      {
        weight *= sim.MapNode.GetFactionStrength(faction);
      }
      wheel.Add(j, weight);
    }
    // The chosen index, boxed, becomes spawnData.
    return wheel.PickRandom(rand).Object;
  }

  protected override float GetRadius(SimRoot sim, Rand rand, object? spawnData)
  {
    // spawnData must be the int index from GetSpawnData, or the cast fails.
    var type = DoodadTypes[(int)spawnData!];
    var dr = GameApp.Rules.GetDoodadRules(type.Type);
    return dr.SpawnRadius;
  }

  protected override void DoSpawn(SimRoot sim, Rand rand, int wholeSpawnSeed, int index, int totalCount, object? spawnData, Vector2 loc, List<SpawnedObject> parentTree, SpawnedObjectCollection? spawnedObjects, float areaRadius, bool loadInstantly, List<(ObjectID?, Ship?, StasisSpawner?, int?)> spawned)
  {
    var doodadIndex = (int)spawnData!;
    var type = DoodadTypes[doodadIndex];
    var dr = GameApp.Rules.GetDoodadRules(type.Type);

    var scale = ScaleFactor * GetDynamicValue(ScaleMode, parentTree, areaRadius, 1f);

    var parameters = Parameters[doodadIndex];
    // When the rules allow stasis for these parameters and the simulation's stasis is active, a
    // stasis spawner reserves an object ID and is recorded in place of a real object.
    if (dr.CanSpawnIntoStasis(parameters) && sim.Stasis.SelfActive)
    {
      var stasisSpawner = new StasisDoodadSpawner(sim, type.Type, loc, rand.Direction(), rand.UInt64(), parameters, scale);
      sim.Stasis.AddStasisSpawner(stasisSpawner);
      spawned.Add((stasisSpawner.ReservedObjectID, null, stasisSpawner, null));
    }
    else
    {
      // Otherwise the doodad is created now, and the entry carries the ship and its player index
      // only when the new object is a Ship.
      var spawnedObject = dr.SpawnAt(sim, loc, rand.Direction(), rand, parameters, spawnedObjects, savedData: null, loadInstantly: loadInstantly, scaleFactor: scale).UniqueID;
      var ship = sim[spawnedObject] as Ship;
      spawned.Add((spawnedObject, ship, null, ship?.Metadata.PlayerIndex));
    }
  }
}
