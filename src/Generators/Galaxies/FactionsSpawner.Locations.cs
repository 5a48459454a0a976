using System.Collections.Generic;
using Garvetix.GalaxyMap;
using Halfling.Geometry;
using Halfling.Random;
using static Halfling.Mathx;

namespace Garvetix.Generators.Galaxies;

internal partial class FactionsSpawner {
    /// <summary>
    /// Where each faction starts spreading from: random points within the map's bounds, moved
    /// apart over AvoidIterations steps. In each step a faction is pushed away from every other
    /// faction (harder the closer they are) by its AvoidOtherFactionsStrength, and toward the middle
    /// (harder the nearer the edge) by its AvoidEdgeStrength, as fractions of the map's radius.
    /// </summary>
    Dictionary<FactionSpawnRules, Vector2> GetFactionLocations(MapRoot map, Rand rand) {
        Circle bounds = map.Nodes.Bounds;
        float radius = Max(bounds.Radius, 1f);
        var locs = new Dictionary<FactionSpawnRules, Vector2>();
        foreach (var fsr in Factions) {
            locs[fsr] = rand.PointInside(bounds);
        }

        for (int iteration = 0; iteration < AvoidIterations; iteration++) {
            var moved = new Dictionary<FactionSpawnRules, Vector2>();
            foreach (var fsr in Factions) {
                Vector2 loc = locs[fsr];
                Vector2 push = Vector2.Zero;
                foreach (var other in Factions) {
                    if (other == fsr) continue;
                    Vector2 away = loc - locs[other];
                    float dist = away.Length;
                    // Factions on the same point are pushed apart in a random direction.
                    Vector2 dir = dist > 0 ? away / dist : Vector2.FromAngle(rand.Direction());
                    push += dir * (fsr.AvoidOtherFactionsStrength * radius * Max(1f - dist / (2 * radius), 0f));
                }
                Vector2 toCenter = bounds.Center - loc;
                push += toCenter * (fsr.AvoidEdgeStrength * Min(toCenter.Length / radius, 1f));
                moved[fsr] = bounds.ClampPoint(loc + push);
            }
            locs = moved;
        }
        return locs;
    }
}
