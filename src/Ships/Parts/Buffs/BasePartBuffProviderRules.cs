/*
 * Base rules for part components that hand a buff to other parts. Construction reads the
 * reflective fields first, then resolves the BuffType and the optional ChainsFromBuffType IDs
 * through GameApp.Rules.Buffs. CreateComponent builds a PartBuffProvider, and subclasses supply
 * the geometry: the approximate area, the exact cells and the cell test. They also supply the
 * per-receiver ShouldBuff decision, which the runtime provider forwards to.
 */
using System.Runtime.Serialization;
using Garvetix.Data;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Buffs;
using Garvetix.Ships.Buffs;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Buffs;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal abstract class BasePartBuffProviderRules : OperationalPartComponentRules
{
    [Serialize(Optional = true), PortableHash]
    public BuffableFloat BuffAmount = 1f;

    [PortableHash] public BuffType BuffType;
    /// <summary>
    /// Optional ID of another component on the same part whose value scales the provided buff; when
    /// absent, the factor is 1.
    /// </summary>
    [Serialize(Optional = true), PortableHash] public ID<PartComponentRules>? BuffMultiplier;

    [Serialize(Optional = true)] public bool ShowBuffRange;
    /// <summary>
    /// When set, HasPhysicalComponent is false.
    /// </summary>
    [Serialize(Optional = true)] public bool BlueprintsOnly;

    public BuffType ChainsFromBuffType;

    protected BasePartBuffProviderRules(GenericSerialReader reader, ProgressTracker? pt)
    {
        // BuffType and ChainsFromBuffType are not marked Serialize, so the reflective read skips
        // them and they are resolved by hand below.
        reader.ReflectiveRead(this, false, pt);

        var buffTypeID = reader.ReadFromPath<string>("BuffType");
        BuffType = GameApp.Rules.Buffs[buffTypeID];

        if (reader.HasValueAt("ChainsFromBuffType"))
        {
            var chainsFromBuffTypeID = reader.ReadFromPath<string>("ChainsFromBuffType");
            ChainsFromBuffType = GameApp.Rules.Buffs[chainsFromBuffTypeID];

            // The chained buff type must be one the owning part can itself receive, so the
            // enclosing PartRules is taken from the current serialization operation; a null
            // ReceivableBuffIDs list, or one without the ID, makes loading fail.
            var partRules = SerialState.CurrentOperation.GetCustomObject<PartRules>();
            if (partRules.ReceivableBuffIDs is null || !partRules.ReceivableBuffIDs.Contains(chainsFromBuffTypeID))
            {
                throw new SerializationException(
                    $"ChainsFromBuffType is set to {chainsFromBuffTypeID}" +
                    $" which is not included in the part's ReceivableBuffs list.");
            }
        }
    }

    public sealed override PartComponent CreateComponent() => new PartBuffProvider(this);

    public override BlueprintPartComponent CreateBlueprintComponent() => new BlueprintPartBuffProvider(this);
    public override bool IncludeInLightweightBlueprintUpdates => true;

    public override bool HasPhysicalComponent => !BlueprintsOnly;

    /// <summary>
    /// A factor of 1 leaves BuffAmount unchanged; overrides can scale the value per receiver.
    /// </summary>
    public virtual float GetBuffValueFactor(PartInfo provider, PartInfo receiver) => 1f;

    public abstract IntRect GetApproximateArea(PartInfo provider);
    public abstract void GetExactArea(PartInfo provider, ICollection<IntVector2> cells);
    public abstract bool CanBuffCell(PartInfo provider, IntVector2 cell);

    /// <summary>
    /// Returns <see langword="true"/> if (a) the available buff at the provider's location is applicable to any of
    /// the receiver's cells, and (b) <paramref name="receiver"/> should receive the provider's buff.
    /// </summary>
    public abstract bool ShouldBuff(PartInfo provider, PartInfo receiver);
}
