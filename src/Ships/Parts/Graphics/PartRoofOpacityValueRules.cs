/*
 * Serialized settings for the roof-opacity value: an input and an output range, both defaulting to
 * (0, 1) so the opacity passes through unchanged, plus the factory for the component.
 */
using Halfling.Serialization;
using Halfling;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Graphics;

[SerialDerivedType("RoofOpacity")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class PartRoofOpacityValueRules : PartComponentRules
{
	[Serialize(Optional = true)]
	public Range<float> InputRange = new Range<float>(0, 1);

	[Serialize(Optional = true)]
	public Range<float> OutputRange = new Range<float>(0, 1);

	public override PartComponent CreateComponent()
	{
		return new PartRoofOpacityValue(this);
	}
}
