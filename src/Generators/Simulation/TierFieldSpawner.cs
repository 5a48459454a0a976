using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Modes.Career;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Garvetix.Generators.Simulation;

/// <summary>
/// Spawns tier fields that can be retrieved with <see cref="GetTier(SimRoot, Vector2)"/> to get the base tier of a tier field near a specified location.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "TierField")]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
class TierFieldSpawner : SimObjectSpawner
{
    /// <summary>
    /// Gets the tier at a specified location based on the locations of tier fields spawned with this spawner in the specified <see cref="SimRoot"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">If the game mode is not career mode.</exception>
    public static int GetTier(SimRoot sim, Vector2 loc)
    {
        if (sim.Game.Mode is not CareerGameModeManager career)
        {
            throw new InvalidOperationException($"Can only use tier fields in career mode.");
        }

        if (!s_tierFields.TryGetValue(sim, out var tierFields) || tierFields.FieldOrigins.Count < 2)
        {
            throw new InvalidOperationException("Cannot use tier fields without creating at least two tier fields.");
        }

        CareerGameModeManager.MapNodeData data = career.GetMapNodeData(sim.MapNode);
        Range<int> range = data.TierRange ?? throw new InvalidOperationException("Can only use tier fields with nodes that have a tier range.");

        // Sorting happens once, on the first lookup. After it, index order follows the chain
        // outward from the node's spawn point, and DoSpawn refuses new fields so that order stays
        // fixed.
        if (tierFields.NeedsSort)
        {
            SortOrigins(tierFields.FieldOrigins, data.SpawnPoint);
            tierFields.NeedsSort = false;
        }

        // If there are an equal amount of tier fields to tiers, just use the closest one
        int tierCount = range.Max - range.Min + 1;
        if (tierCount == tierFields.FieldOrigins.Count)
        {
            float shortestDistSq = float.PositiveInfinity;
            int shortestIndex = -1;
            for (int i = 0; i < tierFields.FieldOrigins.Count; i++)
            {
                Vector2 field = tierFields.FieldOrigins[i];
                float distSq = field.DistanceSquaredTo(loc);
                if (distSq < shortestDistSq)
                {
                    shortestDistSq = distSq;
                    // The stored value is already the tier, not the list index, so the nearest
                    // field's position in the sorted chain becomes its tier offset from Min.
                    shortestIndex = i + range.Min;
                }
            }

            return shortestIndex;
        }

        // Otherwise, we use a weighted system that uses an inverse distance squared formula to
        // scale the tier linearly.

        double weightSum = 0;
        double totalSum = 0;

        for (int i = 0; i < tierFields.FieldOrigins.Count; i++)
        {
            // Field i's normalized tier in the sorted order: 0 for the field nearest the spawn
            // point, 1 for the farthest, so with 4 fields the values are 0, 1/3, 2/3 and 1. The
            // count of at least two checked above keeps this divisor from being zero.
            double tier = (double)i / (tierFields.FieldOrigins.Count - 1);
            Vector2 fieldLoc = tierFields.FieldOrigins[i];
            // Distance is floored at 1 so a location on top of a field gets weight 1 instead of an
            // infinite weight.
            double distMod = Mathx.Max(loc.DistanceTo(fieldLoc), 1);
            double weight = 1 / distMod.Squared();

            weightSum += tier * weight;
            totalSum += weight;
        }

        double result = weightSum / totalSum;
        // Maps the 0..1 blend onto tierCount equal buckets; a result of exactly 1 would land one
        // past Max, so the clamp pulls it back. With Min 2 and Max 4, a result of 0.5 gives 2 +
        // (int)(3 * 0.5) = 3.
        return Mathx.Clamp(range.Min + (int)((range.Max - range.Min + 1) * result), range);
    }

    /// <summary>
    /// Keyed weakly by SimRoot, so each simulation keeps its own fields and the entry goes away
    /// when that simulation is collected.
    /// </summary>
    static readonly ConditionalWeakTable<SimRoot, TierFields> s_tierFields = [];

    protected override void DoSpawn(SimRoot sim, Rand rand, int wholeSpawnSeed, int index, int totalCount, object? spawnData, Vector2 loc, List<SpawnedObject> parentTree, SpawnedObjectCollection spawnedObjects, float areaRadius, bool loadInstantly, List<(ObjectID?, Garvetix.Ships.Ship, StasisSpawner, int?)> spawned)
    {
        // Fields may only be added while NeedsSort is still true, which means before GetTier has
        // sorted and used them.
        var tierFields = s_tierFields.GetValue(sim, _ => new());

        if (!tierFields.NeedsSort)
        {
            throw new InvalidOperationException("Cannot add a TierField after they have already been used for spawning.");
        }

        tierFields.FieldOrigins.Add(loc);

        // Adds an empty entry so this spawn still produces one result even though no ship is
        // created.
        spawned.Add(default);
    }

    /// <summary>
    /// Greedy nearest-neighbour chain: each pick becomes the reference point for the next, so the
    /// order runs outward from the spawn point along the fields, not by straight-line distance from
    /// it.
    /// </summary>
    private static void SortOrigins(List<Vector2> origins, Vector2 spawnPoint)
    {
        int originalCount = origins.Count;
        List<Vector2> available = new(origins);
        origins.Clear();

        while (available.Count > 0)
        {
            Vector2 closest = GetClosestInList(spawnPoint, ref available);
            origins.Add(closest);
            spawnPoint = closest;
        }
    }

    private static Vector2 GetClosestInList(Vector2 closestTo, ref List<Vector2> available)
    {
        // If two points are equally close, MinBy returns the first one and Remove takes out its
        // first equal value.
        Vector2 closest = available.MinBy(p => p.DistanceSquaredTo(closestTo));
        available.Remove(closest);
        return closest;
    }

    class TierFields
    {
        public readonly List<Vector2> FieldOrigins = [];
        public bool NeedsSort = true;
    }
}
