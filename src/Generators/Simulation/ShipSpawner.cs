using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Modes.Career;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Simulation;

/// <summary>
/// Spawns built-in ships: each one picked among those with the spawner's ship tags, of the node's
/// tiers in career mode, and of the faction the ship flies for, then put into the simulation by a
/// stasis ship spawner that gives it its AI, features and cargo (into stasis while stasis runs).
/// Also the steps shared by everything that puts a built-in ship into a simulation: finding room
/// for it and giving it the features, damage and cargo its spawner asks for. The random steps
/// take the spawner's seed, so a ship spawned again comes out the same.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Ships")]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
class ShipSpawner : SimObjectSpawner
{
  /// <summary>
  /// Whom a ship flies for: the military or the civilian player of a faction.
  /// </summary>
  public enum FactionPlayerType
  {
    Military,
    Civilian,
  }

  [Serialize(Optional = true), PortableHash]
  public HashSet<ID<BuiltinShipTag>> ShipTags;

  /// <summary>
  /// With a faction player, each ship is one of a faction of the node, picked by its strength
  /// there, and flies for that faction's player; without, any ship flies for Allegiance.
  /// </summary>
  [Serialize(Optional = true), PortableHash]
  public FactionPlayerType? FactionPlayer;

  [Serialize(Optional = true), PortableHash]
  public int Allegiance = -1;

  [Serialize(Optional = true), PortableHash]
  public ID<ShipAIRules>? AI;

  [Serialize(Optional = true), PortableHash]
  public SpawnedShipFeatures Features;

  [Serialize(Optional = true), PortableHash]
  public List<ResourceTypeLoadoutRules> ResourceLoadout;

  /// <summary>
  /// Whether the ships come filled up; without, they hold only their crew and loadout.
  /// </summary>
  [Serialize(Optional = true), PortableHash]
  public bool InitToMax = true;

  /// <summary>
  /// The ship and its player index.
  /// </summary>
  protected override object GetSpawnData(SimRoot sim, int i, int totalCount, Rand rand)
  {
    FactionRules faction = null;
    if (FactionPlayer != null)
    {
      using var wheel = TempFloatRouletteWheel<FactionRules>.Alloc();
      foreach (FactionRules f in GameApp.Rules.Factions)
        wheel.Add(f, sim.MapNode.GetFactionStrength(f.ID));
      faction = wheel.PickRandom(rand).Object;
    }

    Range<int>? tier = sim.Game.Mode is CareerGameModeManager career ? career.GetMapNodeData(sim.MapNode).TierRange : null;
    BuiltinShipRules ship = GameApp.Rules.BuiltinShips.GetRandomMatchingShip(rand, faction != null ? new[] { faction.ID } : null, tier, null, ShipTags)
      ?? throw new InvalidOperationException("No built-in ships match the spawner's tags, faction and tier.");
    int playerIndex = faction == null ? Allegiance
      : FactionPlayer == FactionPlayerType.Military ? faction.MilitaryPlayerIndex : faction.CivilianPlayerIndex;
    return (ship, playerIndex);
  }

  protected override void DoSpawn(SimRoot sim, Rand rand, int wholeSpawnSeed, int index, int totalCount, object spawnData, Vector2 loc, List<SpawnedObject> parentTree, SpawnedObjectCollection spawnedObjects, float areaRadius, bool loadInstantly, List<(ObjectID?, Ship, StasisSpawner, int?)> spawned)
  {
    var (shipRules, playerIndex) = ((BuiltinShipRules, int))spawnData;
    var spawner = new StasisShipSpawner(sim, shipRules.ID, loc, Features, rand.UInt64())
    {
      AI = AI,
      Direction = rand.Direction(),
      PlayerIndex = playerIndex,
      ResourceLoadout = ResourceLoadout,
      InitToMax = InitToMax,
    };
    if (sim.Stasis.SelfActive)
    {
      sim.Stasis.AddStasisSpawner(spawner);
      spawned.Add((spawner.ReservedObjectID, null, spawner, playerIndex));
    }
    else
    {
      spawner.Spawn(sim);
      Ship ship = sim.Ships[spawner.ReservedObjectID];
      spawned.Add((ship.UniqueID, ship, null, playerIndex));
    }
  }

  /// <summary>
  /// Rings searched around the wanted location, each a ship's diameter further out, and the tries
  /// on each ring.
  /// </summary>
  private const int MAX_RINGS = 8;
  private const int TRIES_PER_RING = 8;

  /// <summary>
  /// A center near loc where a ship of this bounding radius overlaps no other ship: loc itself when
  /// it is free, else the first free random point on rings around it. If every try is taken, the
  /// point past the last ring is used.
  /// </summary>
  public static Vector2 GetSpawnLocation(SimRoot sim, Vector2 loc, float radius, Rand rand)
  {
    if (!sim.Ships.DetHasIntersectingWith(new Circle(loc, radius), approximate: true))
      return loc;

    for (int ring = 1; ring <= MAX_RINGS; ring++)
    {
      for (int i = 0; i < TRIES_PER_RING; i++)
      {
        Vector2 candidate = loc + Vector2.FromAngle(rand.Direction()) * (radius * 2 * ring);
        if (!sim.Ships.DetHasIntersectingWith(new Circle(candidate, radius), approximate: true))
          return candidate;
      }
    }
    return loc + Vector2.FromAngle(rand.Direction()) * (radius * 2 * (MAX_RINGS + 1));
  }

  /// <summary>
  /// Gives the ship the special component of its features: a space station (operating or not), or
  /// a landmark. Both start discovered unless HideUntilDiscovered is set.
  /// </summary>
  public static void AddFeatures(Ship ship, SpawnedShipFeatures features)
  {
    bool isDiscovered = (features & SpawnedShipFeatures.HideUntilDiscovered) == 0;
    if ((features & SpawnedShipFeatures.Station) != 0 ||
        (features & SpawnedShipFeatures.OperationalStation) != 0)
    {
      ship.AddSpecialComponent(new SpaceStation
      {
        IsDiscovered = isDiscovered,
        IsOperating = (features & SpawnedShipFeatures.OperationalStation) != 0,
      });
    }
    else if ((features & SpawnedShipFeatures.Landmark) != 0)
    {
      ship.AddSpecialComponent(new Landmark(default(ID<DoodadRules>))
      {
        IsDiscovered = isDiscovered,
      });
    }
  }

  /// <summary>
  /// Sets each part's health to a random fraction of its maximum from the range. A part keeps at
  /// least 1 health, so the ship comes damaged but whole. No range leaves the ship as it is.
  /// </summary>
  public static void SetRandomHealth(Ship ship, Range<float>? healthRange, ulong randSeed)
  {
    if (healthRange is not { } range)
      return;

    var rand = new FastRand(randSeed);
    foreach (Part part in ship.Parts)
    {
      int health = (int)Mathx.Ceiling(rand.Single(range) * part.Rules.MaxHealth);
      part.Health = Mathx.Max(health, 1);
    }
  }

  /// <summary>
  /// Stores the loadout's resources in the ship, each entry once, in a random order weighted by
  /// RandomWeight: the entries picked first get the storage first, and each stores a random
  /// quantity from its range (by default as much as fits).
  /// </summary>
  public static void AddResourceLoadout(Ship ship, List<ResourceTypeLoadoutRules> loadout, ulong randSeed)
  {
    var rand = new FastRand(randSeed);
    var remaining = new List<ResourceTypeLoadoutRules>(loadout);
    while (remaining.Count > 0)
    {
      float totalWeight = 0;
      foreach (var entry in remaining)
        totalWeight += entry.RandomWeight;

      // A pick past the last weight (all weights zero, or rounding) takes the last entry.
      float pick = rand.Single() * totalWeight;
      int index = remaining.Count - 1;
      for (int i = 0; i < remaining.Count; i++)
      {
        pick -= remaining[i].RandomWeight;
        if (pick < 0)
        {
          index = i;
          break;
        }
      }

      ResourceTypeLoadoutRules picked = remaining[index];
      remaining.RemoveAt(index);
      int quantity = rand.Int32(picked.Quantity);
      if (quantity > 0)
        ship.Resources.AddResources(picked.ResourceType, quantity);
    }
  }
}
