/*
 * Serialized, portably hashed settings for the oscillator component, which CreateComponent builds
 * from them.
 */
using Garvetix.Ships.Parts.Weapons;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Oscillator")]
[ReflectivePortableHashing(Explicit = true)]
class OscillatorRules : OperationalChainablePartComponentRules
{
	[PortableHash, Serialize] public Angle Angle;
	[PortableHash, Serialize] public Time Interval;
	/// <summary>
	/// Chooses per-frame updates on the clock instead of fixed updates on logical time.
	/// </summary>
	[PortableHash, Serialize(Optional = true)] public bool Interpolate;
	[PortableHash, Serialize(Optional = true)] public bool ResetWhenOperational;
	/// <summary>
	/// A reset zeroes the phase when the part stops, and otherwise the phase is frozen.
	/// </summary>
	[PortableHash, Serialize(Optional = true)] public bool ResetWhenNonOperational;

	public override PartComponent CreateComponent() => new Oscillator(this);
}
