using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships.Blueprints
{
	partial class ExternalBlueprintWallsManager
	{
		/// <summary>
		/// The cell's situation code, worked out as for the ship's own walls (see
		/// ExternalWallsManager.CalculateSitCode) from the blueprint part on the cell.
		/// </summary>
		private byte CalculateSitCode( IntVector2 cell )
		{
			return ExternalWallsManager.CalculateSitCode( GetOurWalls( cell ), cell, ShouldNotHaveWall );
		}

		/// <summary>
		/// Puts the wall sprite for the code on the cell, among the blueprint's part quads, or takes
		/// it away from a cell with no walls. Blueprints are not damaged.
		/// </summary>
		private void UpdateCell( IntVector2 cell, byte sitCode )
		{
			if( GetOurWalls( cell ) == AdjacencyFlags.None )
			{
				ExternalWallsManager.RemoveQuad( _walls, cell );
				return;
			}
			ExternalWallsManager.SetQuad( Ship, _walls, Ship.BlueprintRenderer!.PartQuads, 0f, Rules.GetUnambiguousSprite( sitCode ), cell, 0f );
		}

		/// <summary>
		/// The external walls of the blueprint part on the cell; in Delta mode, a part that is
		/// already built or destroyed counts as absent, as in ShouldNotHaveWall.
		/// </summary>
		private AdjacencyFlags GetOurWalls( IntVector2 cell )
		{
			var part = Ship.BlueprintParts[ cell, PartRectType.Physical ];
			if( part == null || ( _mode == BlueprintGraphicsMode.Delta &&
				( part.MatchingPhysicalPart != null || part.MatchingDestroyedPart != null ) ) )
			{
				return AdjacencyFlags.None;
			}
			return part.Rules.GetBlueprintExternalWalls( cell, part.Location, part.Rotation, part.FlipX );
		}
	}
}
