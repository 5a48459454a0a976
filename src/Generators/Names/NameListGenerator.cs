/*
 * Picks a random name from a fixed list, drawing again until the pick is no longer than maxLength.
 */
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Base;

namespace Garvetix.Generators.Names;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "NameList"), TrackMultipleReferences]
internal class NameListGenerator : NameGenerator {
    [Serialize]
    public readonly string[] Names;

    public override string GenerateName(Rand rand, int maxLength) {
        string name;
        do {
            name = rand.SelectElement(this.Names);
        } while (name.Length > maxLength);
        return name;
    }
}
