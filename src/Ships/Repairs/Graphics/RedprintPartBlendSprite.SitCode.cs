using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships.Repairs.Graphics;

internal partial class RedprintPartBlendSprite {
	private static readonly (IntVector2 Offset, AdjacencyFlags Flag)[] s_neighbors = {
		(new IntVector2(-1, -1), AdjacencyFlags.TopLeft),
		(new IntVector2(0, -1), AdjacencyFlags.Top),
		(new IntVector2(1, -1), AdjacencyFlags.TopRight),
		(new IntVector2(1, 0), AdjacencyFlags.Right),
		(new IntVector2(1, 1), AdjacencyFlags.BottomRight),
		(new IntVector2(0, 1), AdjacencyFlags.Bottom),
		(new IntVector2(-1, 1), AdjacencyFlags.BottomLeft),
		(new IntVector2(-1, 0), AdjacencyFlags.Left),
	};

	/// <summary>
	/// The situation code of the destroyed part's cell at CellOffset, as the blueprint sprite
	/// works it out: one bit for each neighbouring cell it blends with (see CanBlendWith), where
	/// the neighbour's wall must face this cell.
	/// </summary>
	private void RecalculateSitCode() {
		IntVector2 cell = this.Part.Rules.GetShipRelativeCell(this.Rules.CellOffset, this.Part.Location, this.Part.Rotation, this.Part.FlipX);
		byte sitCode = 0;
		foreach (var (offset, flag) in s_neighbors) {
			AdjacencyFlags facingWall = flag.RotateFlip(2, false);
			if (this.CanBlendWith(cell + offset, facingWall)) {
				sitCode |= (byte)flag;
			}
		}
		this._sitCode = sitCode;
	}
}
