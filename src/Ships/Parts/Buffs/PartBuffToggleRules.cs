using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

// ReSharper disable once CheckNamespace
namespace Garvetix.Ships.Parts.Buffs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("BuffToggle")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartBuffToggleRules : PartComponentRules
{
    [PortableHash] public BuffType BuffType;
    [Serialize(Optional = true), PortableHash] public bool Invert;

    /// <summary>
    /// Lowest buff value at which the toggle's conditions are met.
    /// </summary>
    [Serialize(Optional = true), PortableHash] public float MinBuffValue = float.NegativeInfinity;

    /// <summary>
    /// Highest buff value at which the toggle's conditions are met.
    /// </summary>
    [Serialize(Optional = true), PortableHash] public float MaxBuffValue = float.PositiveInfinity;

    [GenericConstructor]
    protected PartBuffToggleRules(GenericSerialReader reader, ProgressTracker? pt)
    {
        // The buff type is read by ID after the reflective read and resolved in the loaded rules.
        reader.ReflectiveRead(this, false, pt);

        var buffTypeID = reader.ReadFromPath<string>("BuffType");
        BuffType = GameApp.Rules.Buffs[buffTypeID];
    }

    public override PartComponent CreateComponent() => new PartBuffToggle(this);
}
