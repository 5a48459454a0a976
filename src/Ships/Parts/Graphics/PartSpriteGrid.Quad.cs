using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Parts.Graphics;

internal partial class PartSpriteGrid
{
	/// <summary>
	/// The quad of one cell of the grid. With RandomUVRotation, the cell's hash turns the texture by
	/// a fixed number of quarter turns.
	/// </summary>
	private AtlasQuad MakeQuad(AtlasSprite sprite, in SpriteInfo spriteInfo, int x, int y, int uniqueValue, Color color)
	{
		int uvRotation = Rules.RandomUVRotation ? Mathx.Abs(uniqueValue % 4) : 0;
		return AtlasQuad.Create(sprite, GetSpriteLocation(x, y), Vector2.Zero, (Direction)ShipAngle, Ship.WorldUniformScale, Part.FlipX,
			uvRotation, color, Ship.Rules.RenderLayers[Rules.Layer].Inflate, spriteInfo.AnimStartTime, 0f, 1f);
	}

	/// <summary>
	/// The ship-space center of the grid's cell: the grid is centered on the component, a cell
	/// plus GridSpacing from one sprite to the next, along the component's facing.
	/// </summary>
	private Vector2 GetSpriteLocation(int x, int y)
	{
		var offset = new Vector2((x - (_grid.Width - 1) / 2f) * (1f + Rules.GridSpacing.X), (y - (_grid.Height - 1) / 2f) * (1f + Rules.GridSpacing.Y));
		return Part.TransformPointFromRules(RulesLocation + offset.RotateAroundOrigin(RulesRotation));
	}
}
