/*
 * Holds the settings for a search over spawned objects picked by spawner Tag: a search mode, a
 * result cap, a distance limit, batch and fleet restrictions, and faction filters. It carries only
 * data that is serialized and hashed.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Halfling.Geometry;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using System.Collections.Generic;

namespace Garvetix.Generators.Simulation;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class MultiSpawnedObjectSearch
{
  [Serialize]
  [PortableHash]
  public ID<SimObjectSpawner> Tag { get; set; }

  [Serialize(Optional = true)]
  [PortableHash]
  public SpawnedObjectSearchMode Mode { get; set; } = SpawnedObjectSearchMode.Latest;

  /// <summary>
  /// With the defaults the search is unbounded, with no cap on count and an infinite distance.
  /// </summary>
  [Serialize(Optional = true)]
  [PortableHash]
  public int Max { get; set; } = int.MaxValue;

  [Serialize(Optional = true)]
  [PortableHash]
  public float Distance { get; set; } = float.PositiveInfinity;

  [Serialize(Optional = true)]
  [PortableHash]
  public bool LimitToBatch { get; set; }

  [Serialize(Optional = true)]
  [PortableHash]
  public bool LimitToFleet { get; set; }

  [Serialize(Optional = true)]
  [PortableHash]
  public HashSet<ID<FactionRules>>? OnlyFactions { get; set; }

  [Serialize(Optional = true)]
  [PortableHash]
  public bool OnlyOpposingFactions { get; set; }

  [ObjectTextConstructor]
  protected MultiSpawnedObjectSearch(ObjectTextSerializer s, IOTNode node)
  {
    // A bare field value is taken as just the Tag, with every other setting at its default. Any
    // other node is read field by field.
    if (node is OTFieldNode field)
    {
      this.Tag = s.Read<ID<SimObjectSpawner>>(field);
    }
    else
    {
      s.ReflectiveRead(node, this);
    }
  }

  public override string ToString()
  {
    // Produces text such as {Mode: ..., Tag: ..., Max: ...}, and OnlyFactions is not included.
    return $"{{{nameof(Mode)}: {Mode}, {nameof(Tag)}: {Tag}, {nameof(Max)}: {Max}, {nameof(LimitToBatch)}: {LimitToBatch}, {nameof(LimitToFleet)}: {LimitToFleet}, {nameof(Distance)}: {Distance}, {nameof(OnlyOpposingFactions)}: {OnlyOpposingFactions}}}";
  }
}
