/*
 * Joins the output of several name generators into one name. Each entry is included with its own
 * chance, and parts are separated by an optional comma and space.
 */
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using System;
using System.Text;

namespace Garvetix.Generators.Names;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Multi"), TrackMultipleReferences]
internal class MultiNameGenerator : NameGenerator {
    [Serialize]
    public readonly Entry[] SubGenerators;
    [Serialize(Optional = true)]
    public readonly bool AddComma;
    [Serialize(Optional = true)]
    public readonly bool AddSpace = true;

    public override string GenerateName(Rand rand, int maxLength) {
        var str = new StringBuilder();
        foreach (var entry in SubGenerators) {
            // A fresh draw for each entry: with Chance 0.3, a draw of 0.5 skips the entry.
            if (rand.Single() > entry.Chance) continue;
            // Separators go only between parts, so with both flags set the result reads like "A,
            // B".
            if (str.Length > 0) {
                if (AddComma) str.Append(",");
                if (AddSpace) str.Append(' ');
            }
            // Each sub-generator gets whatever length budget is left after the text built so far.
            str.Append(entry.Generator.GenerateName(rand, maxLength - str.Length));
        }
        return str.ToString();
    }

    [ReflectiveSerialization(Explicit = true)]
    public class Entry {
        [Serialize(Alias = "")]
        public NameGenerator Generator;
        [Serialize(Optional = true)]
        public float Chance = 1;
    }
}
