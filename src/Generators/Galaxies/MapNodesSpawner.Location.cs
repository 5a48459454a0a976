using System.Linq;
using Garvetix.GalaxyMap;
using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Generators.Galaxies;

internal partial class MapNodesSpawner {
    /// <summary>
    /// Tries placed so far before a location that fails ValidateNodeLocation is kept anyway.
    /// </summary>
    const int MaxLocationTries = 1000;

    /// <summary>
    /// The first node goes to the middle of the map. Each later one goes at a distance in the
    /// Distance range, in a random direction, from a node picked at random, tried again until the
    /// location passes ValidateNodeLocation.
    /// </summary>
    Vector2 GetNodeLocation(MapRoot map, Rand rand, uint perlinSeed) {
        if (map.Nodes.NodeCount == 0) {
            return Vector2.Zero;
        }
        Vector2 loc = Vector2.Zero;
        for (int i = 0; i < MaxLocationTries; i++) {
            MapNode from = map.Nodes[rand.Int32(0, map.Nodes.NodeCount - 1)];
            loc = from.Location + Vector2.FromAngle(rand.Direction(), rand.Single(Distance));
            if (ValidateNodeLocation(map, loc, perlinSeed)) {
                break;
            }
        }
        return loc;
    }
}
