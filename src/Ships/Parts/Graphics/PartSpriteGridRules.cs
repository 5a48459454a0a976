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
	/// GridSize is not marked Serialize, yet the constructor of PartSpriteGrid sizes its array from
	/// it.
	/// </summary>
	public IntVector2 GridSize;

	/// <summary>
	/// GridSpacing is optional; when omitted it defaults to zero.
	/// </summary>
	[Serialize(Optional = true)]
	public Vector2 GridSpacing;

	public override PartComponent CreateComponent()
	{
		return new PartSpriteGrid(this);
	}
}
