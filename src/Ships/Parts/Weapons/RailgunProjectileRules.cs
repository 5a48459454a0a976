/*
 * Serialized, portably hashed settings for the railgun projectile component: four optional
 * buffable offsets, required buffable start and end speeds, and an interpolation flag.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Weapons;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "RailgunProjectile")]
[ReflectivePortableHashing(Explicit = true)]
class RailgunProjectileRules : OperationalChainablePartComponentRules
{
	[PortableHash, Serialize(Optional = true)]
	public BuffableFloat XStartOffset;
	[PortableHash, Serialize(Optional = true)]
	public BuffableFloat YStartOffset;
	[PortableHash, Serialize(Optional = true)]
	public BuffableFloat XEndOffset;
	[PortableHash, Serialize(Optional = true)]
	public BuffableFloat YEndOffset;
	/// <summary>
	/// The projectile blends its speed from SpeedStart to SpeedEnd by its progress toward the
	/// destination.
	/// </summary>
	[PortableHash, Serialize] public BuffableFloat SpeedStart;
	[PortableHash, Serialize] public BuffableFloat SpeedEnd;
	[PortableHash, Serialize(Optional = true)]
	public bool Interpolate;

	public override PartComponent CreateComponent() => new RailgunProjectile(this);
}
