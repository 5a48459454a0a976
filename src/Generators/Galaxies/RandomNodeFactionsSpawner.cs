/*
 * Gives every existing node random strengths for the factions in the game rules. For each node and
 * each faction, a strength is drawn from that faction's configured range, or from -1 to 1 when no
 * ranges are set, and only positive results are stored. When a dictionary is set, factions missing
 * from it are skipped.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using System.Linq;

namespace Garvetix.Generators.Galaxies;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "RandomNodeFactions"), TrackMultipleReferences, ReflectivePortableHashing(Explicit = true)]
internal class RandomNodeFactionsSpawner : GalaxySpawner {
    [Serialize(Optional = true), PortableHash]
    public Dictionary<ID<FactionRules>, Range<float>>? FactionStrengths;
    [Serialize(Optional = true), PortableHash] public bool GuaranteeFactions = true;

    protected override void DoSpawn(MapRoot map, Rand rand, Action<MapNode>? onNodeCreated) {
        foreach (var node in map.Nodes) {
            do {
                foreach (var faction in GameApp.Rules.Factions) {
                    if (FactionStrengths is not null) {
                        if (FactionStrengths.TryGetValue(faction.ID, out var range)) {
                            float fStr = rand.Single(range);
                            if (fStr > 0) {
                                node.SetFactionStrength(faction.ID, fStr, false);
                            }
                        }
                    } else {
                        float fStr = rand.Single(-1, 1);
                        if (fStr > 0) {
                            node.SetFactionStrength(faction.ID, fStr, false);
                        }
                    }
                }
            } while (GuaranteeFactions && node.FactionStrengths.Count == 0);
        }
    }
}
