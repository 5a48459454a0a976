/*
 * Serialized, hashable rules shared by emitters. They name the components that supply the trigger,
 * target, delay predictor, resource storages and resource scale, and they hold the delay, recoil
 * and burst settings. The constructor reads all marked fields reflectively, then accepts a flat
 * form in which a single storage is written as top-level ResourceStorage, ResourcesUsed and
 * MinResourcesUsed values and is appended to ResourceUsage. Subclasses supply the range and ideal
 * range, each adjusted by a buff dictionary.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
abstract class EmitterRules : OperationalChainablePartComponentRules
{
    /// <summary>
    /// One resource cost: the storage component to draw from, the amount used (1 unless set), and
    /// an optional minimum that Emitter.HasResources uses in place of the scaled amount.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    public class ResourceUsageRules
    {
        [Serialize]
        [PortableHash]
        public Data.ID<PartComponentRules> ResourceStorage;
        [Serialize(Optional = true)]
        [PortableHash]
        public BuffableInt ResourcesUsed = 1;
        [Serialize(Optional = true)]
        [PortableHash]
        public BuffableInt? MinResourcesUsed;
    }

    [Serialize]
    [PortableHash]
    public ID<PartComponentRules>? FireTrigger;
    [Serialize]
    [PortableHash]
    public ID<PartComponentRules>? GetTargetFrom;
    [Serialize(Optional = true)]
    [PortableHash]
    public BuffableTime FireDelay;
    [Serialize(Optional = true)]
    [PortableHash]
    public ID<PartComponentRules>? DynamicDelayPredictor;
    [Serialize(Optional = true)]
    [PortableHash]
    public BuffableFloat Recoil;
    /// <summary>
    /// Order matters, because Emitter keeps its resolved storages at the matching indices.
    /// </summary>
    [Serialize(Optional = true, ReadContentOnly = true)]
    [PortableHash]
    public List<ResourceUsageRules> ResourceUsage = [];
    [Serialize(Optional = true)]
    [PortableHash]
    public Range<BuffableInt> Burst = new(1);
    [Serialize(Optional = true)]
    [PortableHash]
    public BuffableFloat BurstDelay;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool UseResourcePerShotInBurst;
    [Serialize(Optional = true)]
    [PortableHash]
    public ID<PartComponentRules>? ResourceScaleFactor;

    protected EmitterRules(GenericSerialReader reader)
    {
        reader.ReflectiveRead(this);
        // The flat entry is added after the reflective read, so a document that uses both forms
        // ends up with the listed entries followed by the flat one.
        if (reader.HasValueAt("ResourceStorage"))
        {
            ResourceUsage.Add(new()
            {
                ResourceStorage = reader.ReadFromPath<ID<PartComponentRules>>("ResourceStorage"),
                ResourcesUsed = reader.ReadOptionalFromPath<BuffableInt>("ResourcesUsed", 1),
                MinResourcesUsed = reader.ReadOptionalFromPath<BuffableInt?>("MinResourcesUsed", null),
            });
        }
    }

    public abstract float GetRange(IReadOnlyDictionary<BuffType, float>? buffs);
    public abstract float GetIdealRange(float targetRadius, IReadOnlyDictionary<BuffType, float>? buffs);
}
