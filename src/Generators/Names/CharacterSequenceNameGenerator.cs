/*
 * Builds a name of exactly Length characters, each picked at random from AvailableCharacters;
 * maxLength is not consulted.
 */
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using System;

namespace Garvetix.Generators.Names;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "CharacterSequence"), TrackMultipleReferences]
internal class CharacterSequenceNameGenerator : NameGenerator {
    [Serialize]
    public readonly string AvailableCharacters;
    [Serialize]
    public readonly int Length;

    public override string GenerateName(Rand rand, int maxLength) {
        if (rand is null) throw new ArgumentNullException(nameof(rand));
        // The pooled builder is released when the using scope ends, after ToString has copied out
        // the result.
        using var _ = TempStringBuilder.Alloc(out var str);
        for (int i = 0; i < Length; ++i) {
            int index = rand.Int32(0, AvailableCharacters.Length - 1);
            str.Append(AvailableCharacters[index]);
        }
        return str.ToString();
    }
}
