/*
 * Base for all name generators; GenerateName returns a name and receives maxLength as the caller's
 * requested upper bound.
 */
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Names;

[SerialBaseType(Explicit = true, ValueFieldName = ""), TrackMultipleReferences]
internal abstract class NameGenerator {
    public abstract string GenerateName(Rand rand, int maxLength);
}
