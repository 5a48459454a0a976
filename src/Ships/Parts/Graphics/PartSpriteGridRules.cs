using Garvetix.Ships.Rendering;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Graphics;

[SerialDerivedType("SpriteGrid")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class PartSpriteGridRules : PartSpriteRules
{
	/// <summary>
	/// Not read from the data: one sprite for each cell of the part.
	/// </summary>
	public IntVector2 GridSize;

	/// <summary>
	/// The gap between neighbouring sprites, on top of one cell; when omitted it is zero.
	/// </summary>
	[Serialize(Optional = true)]
	public Vector2 GridSpacing;

	[GenericConstructor]
	public PartSpriteGridRules(GenericSerialReader reader, ProgressTracker pt)
		: base(reader, pt)
	{
		GridSize = PartRules.Size;
	}

	public override PartComponent CreateComponent()
	{
		return new PartSpriteGrid(this);
	}
}
