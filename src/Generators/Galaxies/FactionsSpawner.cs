/*
 * Assigns faction strengths to map nodes that already exist. DoSpawn gets a starting location for
 * each FactionSpawnRules entry from GetFactionLocations. SpawnFaction then claims nodes outward
 * from the node nearest that point, with strength falling from 1 toward 0. Finally
 * SpawnRemainderFaction tops up weakly held nodes with a remainder faction. Factions run in array
 * order and all write into the same nodes, so the remainder pass must run last to see their summed
 * strengths.
 */
using System;
using System.Linq;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.GalaxyMap;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using static Halfling.Mathx;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Galaxies;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Factions"), TrackMultipleReferences, ReflectivePortableHashing(Explicit = true)]
internal partial class FactionsSpawner : GalaxySpawner {
    [Serialize, PortableHash]
    public FactionSpawnRules[] Factions;
    /// <summary>
    /// Faction given to nodes whose summed strength is below RemainderFactionThreshold; when null,
    /// the remainder pass does nothing.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public ID<FactionRules>? RemainderFaction;
    [Serialize(Optional = true), PortableHash]
    public float RemainderFactionThreshold = 0.5f;
    [Serialize(Optional = true), PortableHash]
    public float MinRemainderFactionStrength;
    [Serialize(Optional = true), PortableHash]
    public int AvoidIterations = 10;

    protected override void DoSpawn(MapRoot map, Rand rand, Action<MapNode>? onNodeCreated) {
        var factionStartingLocs = GetFactionLocations(map, rand);
        foreach (var fsr in Factions) {
            var startingLoc = factionStartingLocs[fsr];
            SpawnFaction(map, startingLoc, fsr);
        }
        SpawnRemainderFaction(map);
    }

    void SpawnFaction(MapRoot map, Vector2 startingLoc, FactionSpawnRules fsr) {
        var startingNode = map.Nodes.GetNodeClosestTo(startingLoc, null);
        // Number of nodes this faction claims, rounded up: 100 nodes at ratio 0.05 gives 5.
        int totalSpawnedNodes = (int)Ceiling(map.Nodes.NodeCount * fsr.TerritoryRatio);
        int currentSpawnNodes = totalSpawnedNodes;

        foreach (var (node, _) in map.Nodes.SearchAllNodesFrom(startingNode, false)) {
            // Strength falls linearly with visit order: with 5 claimed nodes the strengths are 1,
            // 0.8, 0.6, 0.4 and 0.2 before the exponent, and exponent 2 turns them into 1, 0.64,
            // 0.36, 0.16 and 0.04.
            float factionStrength = (float)currentSpawnNodes / totalSpawnedNodes;
            factionStrength = Pow(factionStrength, fsr.FactionStrengthExponent);
            if (factionStrength >= fsr.MinFactionStrength) {
                node.SetFactionStrength(fsr.FactionID, factionStrength, false);
            }
            // The budget shrinks for every visited node, including ones skipped by
            // MinFactionStrength, so the territory never grows past the rounded-up count above.
            if (--currentSpawnNodes <= 0) {
                return;
            }
        }
    }

    void SpawnRemainderFaction(MapRoot map) {
        if (RemainderFaction is not ID<FactionRules> remainderFaction) return;
        foreach (var node in map.Nodes) {
            float str = node.FactionStrengths.Values.Sum();
            // Only the shortfall below the threshold is added: with threshold 0.5 and an existing
            // sum of 0.3 the remainder faction gets 0.2, while nodes at or above the threshold are
            // left alone.
            if (str < RemainderFactionThreshold) {
                float remainder = RemainderFactionThreshold - str;
                if (remainder >= MinRemainderFactionStrength) {
                    node.SetFactionStrength(remainderFaction, remainder, false);
                }
            }
        }
    }

    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    public class FactionSpawnRules {
        [Serialize, PortableHash] public ID<FactionRules> FactionID;
        [Serialize, PortableHash] public float TerritoryRatio;
        [Serialize(Optional = true), PortableHash] public float MinFactionStrength;
        [Serialize(Optional = true), PortableHash] public float AvoidOtherFactionsStrength = 0.2f;
        [Serialize(Optional = true), PortableHash] public float AvoidEdgeStrength = 0.2f;
        [Serialize(Optional = true), PortableHash] public float FactionStrengthExponent = 1;
    }
}
