/*
 * Shared data for collider components: an optional density override, a high-collision flag,
 * per-damage-type resistance ranges and an initial penetration resistance. Subclasses compute the
 * weight from their shape.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Colliders;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal abstract class BaseColliderRules : OperationalChainablePartComponentRules
{
    [Serialize(Optional = true), PortableHash] public float? Density;

    [Serialize(Optional = true), PortableHash]
    public bool IsHigh;

    [Serialize(Optional = true), PortableHash]
    public Dictionary<ID<DamageType>, Range<BuffableFloat>>? DamageResistances;

    [Serialize(Optional = true), PortableHash]
    public Range<BuffableFloat>? InitialPenetrationResistance;

    protected BaseColliderRules()
    {
        IncludeWhenUnderConstruction = true;
    }

    /// <summary>
    /// BaseCollider scales this by the ship's uniform scale squared before adding it as mass.
    /// </summary>
    public abstract float GetWeight();
}
