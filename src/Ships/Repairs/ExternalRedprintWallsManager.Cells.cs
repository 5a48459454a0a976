using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships.Repairs;

internal partial class ExternalRedprintWallsManager {
	/// <summary>
	/// The cell's situation code, worked out as for the ship's own walls (see
	/// ExternalWallsManager.CalculateSitCode) from the destroyed part on the cell.
	/// </summary>
	private byte CalculateSitCode(IntVector2 cell) {
		return ExternalWallsManager.CalculateSitCode(this.GetOurWalls(cell), cell, this.ShouldNotHaveWall);
	}

	/// <summary>
	/// Puts the wall sprite for the code on the cell, among the redprint's part quads, or takes it
	/// away from a cell with no walls.
	/// </summary>
	private void UpdateCell(IntVector2 cell, byte sitCode) {
		if (this.GetOurWalls(cell) == AdjacencyFlags.None) {
			ExternalWallsManager.RemoveQuad(this._walls, cell);
			return;
		}
		ExternalWallsManager.SetQuad(this.Ship, this._walls, this.Ship.RedprintRenderer.PartQuads, 0f, this.Rules.GetUnambiguousSprite(sitCode), cell, 0f);
	}

	/// <summary>
	/// The blueprint external walls of the destroyed part on the cell.
	/// </summary>
	private AdjacencyFlags GetOurWalls(IntVector2 cell) {
		var part = this.Ship.DestroyedParts[cell, PartRectType.Physical];
		return part?.Rules.GetBlueprintExternalWalls(cell, part.Location, part.Rotation, part.FlipX) ?? AdjacencyFlags.None;
	}
}
