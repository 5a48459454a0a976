/*
 * Places a random number of map nodes and links each new node to earlier nodes nearby. For every
 * node, DoSpawn takes a location, an optional name and a 64-bit random value from the shared
 * random source, and adds the node to the map. It then connects the node to nodes within
 * ConnectionRadius unless the link would cross an existing connection. ValidateNodeLocation holds
 * the placement rules: an optional Perlin noise band and a minimum spacing.
 */
using System;
using Garvetix.GalaxyMap;
using Garvetix.Generators.Names;
using Halfling;
using Halfling.Serialization;
using static Halfling.Mathx;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Generation;
using Halfling.Developer.Editing;

namespace Garvetix.Generators.Galaxies;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "MapNodes"), TrackMultipleReferences, ReflectivePortableHashing(Explicit = true)]
internal partial class MapNodesSpawner : GalaxySpawner {
    [Serialize, PortableHash, Editable]
    public Range<int> Count;
    [Serialize, PortableHash, Editable]
    public Range<float> Distance;
    [Serialize(Optional = true), PortableHash, Editable]
    public Range<float> NoiseRange = new Range<float>(0, float.MaxValue);
    [Serialize, PortableHash, Editable]
    public float ConnectionRadius;
    [Serialize(Optional = true), PortableHash, Editable]
    public PerlinNoise2D? PerlinNoise;
    [Serialize(Optional = true), Editable]
    public NameGenerator? NameGenerator;

    protected override void DoSpawn(MapRoot map, Rand rand, Action<MapNode>? onNodeCreated) {
        int totalNodes = rand.Int32(Count);
        // Drawn once per spawn so every node location in this run samples the same noise field.
        uint perlinSeed = rand.UInt32();
        for (int i = 0; i < totalNodes; ++i) {
            var location = GetNodeLocation(map, rand, perlinSeed);
            string? name = NameGenerator?.GenerateName(rand, 30);
            // Each node draws its location, then its name, then this UInt64; reordering these
            // draws changes every galaxy produced from a given seed.
            var node = new MapNode(map.Game, location, name, rand.UInt64());
            map.Nodes.AddNode(node);

            // The node was added just above, so this search finds it too; connections made earlier
            // in this loop already count in later overlap checks.
            foreach (var adjNode in map.Nodes.FindNodesWithin(new Circle(location, ConnectionRadius))) {
                // We don't want to connect a node with itself...
                if (ReferenceEquals(adjNode, node)) continue;
                // Don't connect nodes if they have overlapping connections
                if (CheckOverlappingConnections(map, node, adjNode)) continue;
                map.Nodes.AddConnection(node, adjNode);
            }

            onNodeCreated?.Invoke(node);
        }
    }

    /// <summary>
    /// The candidate is not in the map yet, so it is compared only against nodes that already
    /// exist.
    /// </summary>
    bool ValidateNodeLocation(MapRoot map, Vector2 loc, uint perlinSeed) {
        if (PerlinNoise is not null) {
            float noise = PerlinNoise.GetValue(loc, perlinSeed);
            // With the default NoiseRange of 0 to float.MaxValue, any negative noise value rejects
            // the location.
            if (noise < NoiseRange.Min || noise > NoiseRange.Max) {
                return false;
            }
        }

        // Compares squared distances to avoid square roots: Distance.Min 3 gives 9, so an existing
        // node 2 units away (squared 4) rejects the location. Distance.Max plays no part here.
        float distance = Distance.Min.Squared();
        foreach (var node in map.Nodes) {
            if (node.Location.DistanceSquaredTo(loc) < distance) {
                return false;
            }
        }

        return true;
    }

    static bool CheckOverlappingConnections(MapRoot map, MapNode curNode, MapNode adjNode) {
        var nodeConnection = new Segment(curNode.Location, adjNode.Location);
        foreach (var otherNode in map.Nodes) {
            // Segments that share an endpoint with the candidate are skipped, because they meet it
            // at that node and would otherwise always count as crossing.
            if (ReferenceEquals(otherNode, curNode) || ReferenceEquals(otherNode, adjNode)) continue;
            foreach (var otherConnectedNode in otherNode.Connections) {
                if (ReferenceEquals(otherConnectedNode, curNode) || ReferenceEquals(otherConnectedNode, adjNode)) continue;
                var otherConnection = new Segment(otherNode.Location, otherConnectedNode.Location);
                if (nodeConnection.IntersectsWith(otherConnection)) {
                    return true;
                }
            }
        }
        return false;
    }
}
