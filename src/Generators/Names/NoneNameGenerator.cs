/*
 * Produces an empty name and draws no random value, so later draws on the same random source are
 * unaffected.
 */
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Base;

namespace Garvetix.Generators.Names;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "None"), TrackMultipleReferences]
internal class NoneNameGenerator : NameGenerator {
    public override string GenerateName(Rand rand, int maxLength) => "";
}
