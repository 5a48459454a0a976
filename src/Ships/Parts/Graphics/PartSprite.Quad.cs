using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Parts.Graphics;

internal partial class PartSprite
{
	/// <summary>
	/// The quad of the sprite at the component's place and facing, mirrored with the part. With
	/// RandomUVRotation, the cell's hash turns the texture by a fixed number of quarter turns.
	/// </summary>
	private AtlasQuad MakeQuad(AtlasSprite sprite, int uniqueValue)
	{
		int uvRotation = Rules.RandomUVRotation ? Mathx.Abs(uniqueValue % 4) : 0;
		Color color = _getColorFrom?.Color ?? Color.White;
		return AtlasQuad.Create(sprite, ShipLocation, Vector2.Zero, (Direction)ShipAngle, Ship.WorldUniformScale, Part.FlipX,
			uvRotation, color, Ship.Rules.RenderLayers[Rules.Layer].Inflate, _animStartTime, 0f, 1f);
	}
}
