/*
 * Serialized list of effect definitions that one node creates and plays together.
 */
using Halfling.Serialization;

namespace Garvetix.Simulation.MediaEffects;

[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
internal class MultiMediaEffectRules
{
    [Serialize(Alias = "")]
    public MediaEffectRules[] Effects;
}
