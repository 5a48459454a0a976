using Garvetix.Ships.Rendering;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Graphics
{
	partial class PartBlendSpriteGrid
	{
		/// <summary>
		/// Each cell's code depends on the parts around it, so the codes are worked out again on a
		/// geometry refresh; cell (x, y) of the grid is the part's cell CellOffset + (x, y).
		/// </summary>
		void IGeometryRefreshable.RefreshGeometry(Ship callingShip)
		{
			for (int y = 0; y < _grid.Height; y++)
			{
				for (int x = 0; x < _grid.Width; x++)
				{
					_grid[x, y].SitCode = Rules.CalculateSitCode(Part, Rules.CellOffset + new IntVector2(x, y));
				}
			}
			UpdateSprites();
		}

		/// <summary>
		/// The ship-space center of the grid's cell: the grid is centered on the component, a cell
		/// plus GridSpacing from one sprite to the next, along the component's facing.
		/// </summary>
		Vector2 GetSpriteLocation(int x, int y)
		{
			var offset = new Vector2((x - (_grid.Width - 1) / 2f) * (1f + Rules.GridSpacing.X), (y - (_grid.Height - 1) / 2f) * (1f + Rules.GridSpacing.Y));
			return Part.TransformPointFromRules(RulesLocation + offset.RotateAroundOrigin(RulesRotation));
		}
	}
}
