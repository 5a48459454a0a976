/*
 * Serialized base for one kind of effect definition, with an optional delay and intensity flag;
 * each subclass builds its runtime MediaEffect for a node and parameters.
 */
using Garvetix.Ships.Buffs;
using Halfling.Serialization;

namespace Garvetix.Simulation.MediaEffects;

[SerialBaseType(Explicit = true, ValueFieldName = "")]
[ReflectiveSerialization(Explicit = true)]
internal abstract class MediaEffectRules
{
    [Serialize(Optional = true)]
    public BuffableTime Delay;
    [Serialize(Optional = true)]
    public bool IgnoreIntensity;

    public abstract MediaEffect CreateEffect(MultiMediaEffectNode node, MediaEffectParams parameters);
}
