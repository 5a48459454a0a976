using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
namespace Garvetix.Ships.Doors;

/// <summary>
/// Each door lies on one edge of Cell. A horizontal door is on the edge shared with the cell above
/// (Y-1), and a vertical door on the edge shared with the cell to the left. Every edge
/// therefore has exactly one DoorLocation, which equality and CompareTo depend on.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal record struct DoorLocation(IntVector2 Cell, DoorOrientation Orientation) : IComparable<DoorLocation>, IEquatable<DoorLocation>
{
	[Serialize]
	public IntVector2 Cell = Cell;

	[Serialize]
	public DoorOrientation Orientation = Orientation;

	/// <summary>
	/// Example: a horizontal door at (3,5) separates cells (3,5) and (3,4).
	/// </summary>
	public readonly IntVector2 OppositeCell => Orientation switch
	{
		DoorOrientation.Horizontal => new IntVector2(Cell.X, Cell.Y - 1),
		DoorOrientation.Vertical => new IntVector2(Cell.X - 1, Cell.Y),
		_ => throw new NotSupportedException($"Unknown DoorOrientation '{Orientation}'."),
	};

	public readonly Direction Direction => ((Orientation != DoorOrientation.Horizontal) ? Direction.Down : Direction.Right);

	/// <summary>
	/// The middle of the door's edge in ship cells: a horizontal door at (3,5) is centred on (3.5,5).
	/// </summary>
	public readonly Vector2 Center => Orientation == DoorOrientation.Horizontal ? new Vector2(Cell.X + 0.5f, Cell.Y) : new Vector2(Cell.X, Cell.Y + 0.5f);

	/// <summary>
	/// Only Cell is tested against partRect. If Cell is outside, OppositeCell is taken as inside
	/// without a check, so the door should lie on partRect's border.
	/// </summary>
	public readonly void IdentifyCells(IntRect partRect, out IntVector2 insideCell, out IntVector2 outsideCell)
	{
		if (partRect.Contains(in Cell))
		{
			insideCell = Cell;
			outsideCell = OppositeCell;
		}
		else
		{
			insideCell = OppositeCell;
			outsideCell = Cell;
		}
	}

	public readonly IntVector2 IdentifyInsideCell(IntRect partRect)
	{
		if (!partRect.Contains(in Cell))
		{
			return OppositeCell;
		}
		return Cell;
	}

	public readonly IntVector2 IdentifyOutsideCell(IntRect partRect)
	{
		if (!partRect.Contains(in Cell))
		{
			return Cell;
		}
		return OppositeCell;
	}

	/// <summary>
	/// Orders by cell first and then by orientation, so both doors stored on one cell sort next to
	/// each other.
	/// </summary>
	public readonly int CompareTo(DoorLocation other)
	{
		int cellOrder = Cell.CompareTo(in other.Cell);
		if (cellOrder == 0)
		{
			return Orientation.CompareTo(other.Orientation);
		}
		return cellOrder;
	}

	/// <summary>
	/// rotations is first wrapped into 0..3. Some rotations turn the stored left or top edge into a
	/// right or bottom edge. In those cases OppositeCell is rotated instead, so the result again
	/// names the cell whose left or top edge holds the door.
	/// </summary>
	public readonly DoorLocation RotateAround(IntVector2 point, int rotations)
	{
		rotations = Mathx.Wrap(rotations, 0, 3);
		DoorLocation result = default(DoorLocation);
		switch (Orientation)
		{
			case DoorOrientation.Vertical:
				switch (rotations)
				{
					case 1:
						result.Cell = Cell.Rotate90Around(in point, rotations);
						result.Orientation = DoorOrientation.Horizontal;
						break;
					case 2:
						result.Cell = OppositeCell.Rotate90Around(in point, rotations);
						result.Orientation = DoorOrientation.Vertical;
						break;
					case 3:
						result.Cell = OppositeCell.Rotate90Around(in point, rotations);
						result.Orientation = DoorOrientation.Horizontal;
						break;
					default:
						result.Cell = Cell;
						result.Orientation = DoorOrientation.Vertical;
						break;
				}
				break;
			case DoorOrientation.Horizontal:
				switch (rotations)
				{
					case 1:
						result.Cell = OppositeCell.Rotate90Around(in point, rotations);
						result.Orientation = DoorOrientation.Vertical;
						break;
					case 2:
						result.Cell = OppositeCell.Rotate90Around(in point, rotations);
						result.Orientation = DoorOrientation.Horizontal;
						break;
					case 3:
						result.Cell = Cell.Rotate90Around(in point, rotations);
						result.Orientation = DoorOrientation.Vertical;
						break;
					default:
						result.Cell = Cell;
						result.Orientation = DoorOrientation.Horizontal;
						break;
				}
				break;
		}
		return result;
	}

	/// <summary>
	/// A horizontal door spans cell column X, so the column mirrors with -1. A vertical door sits
	/// on the boundary line X, which mirrors without it. With Min 0 and Max 10: horizontal X=2
	/// becomes 7, vertical X=2 becomes 8.
	/// </summary>
	public readonly DoorLocation FlipX(Range<int> shipBounds)
	{
		DoorLocation result = this;
		if (result.Orientation == DoorOrientation.Horizontal)
		{
			result.Cell.X = shipBounds.Min + (shipBounds.Max - result.Cell.X) - 1;
		}
		else
		{
			result.Cell.X = shipBounds.Min + (shipBounds.Max - result.Cell.X);
		}
		return result;
	}

	/// <summary>
	/// Same rule on the Y axis. Here vertical doors span a cell row and take the -1.
	/// </summary>
	public readonly DoorLocation FlipY(Range<int> shipBounds)
	{
		DoorLocation result = this;
		if (result.Orientation == DoorOrientation.Vertical)
		{
			result.Cell.Y = shipBounds.Min + (shipBounds.Max - result.Cell.Y) - 1;
		}
		else
		{
			result.Cell.Y = shipBounds.Min + (shipBounds.Max - result.Cell.Y);
		}
		return result;
	}

	/// <summary>
	/// Swaps axes, so the orientation swaps too. The -1 goes on the coordinate that came from a
	/// cell span rather than a boundary line.
	/// </summary>
	public readonly DoorLocation FlipNESW(Range<int> shipBounds)
	{
		DoorLocation result = default(DoorLocation);
		if (Orientation == DoorOrientation.Vertical)
		{
			result.Cell.X = shipBounds.Min + (shipBounds.Max - Cell.Y) - 1;
			result.Cell.Y = shipBounds.Min + (shipBounds.Max - Cell.X);
			result.Orientation = DoorOrientation.Horizontal;
		}
		else
		{
			result.Cell.X = shipBounds.Min + (shipBounds.Max - Cell.Y);
			result.Cell.Y = shipBounds.Min + (shipBounds.Max - Cell.X) - 1;
			result.Orientation = DoorOrientation.Vertical;
		}
		return result;
	}

	public readonly DoorLocation FlipNWSE(Range<int> shipBounds)
	{
		DoorLocation result = default(DoorLocation);
		if (Orientation == DoorOrientation.Vertical)
		{
			result.Cell.X = Cell.Y - shipBounds.Min - shipBounds.Max;
			result.Cell.Y = shipBounds.Max + Cell.X + shipBounds.Min;
			result.Orientation = DoorOrientation.Horizontal;
		}
		else
		{
			result.Cell.X = Cell.Y - shipBounds.Min - shipBounds.Max;
			result.Cell.Y = shipBounds.Max + Cell.X + shipBounds.Min;
			result.Orientation = DoorOrientation.Vertical;
		}
		return result;
	}

	/// <summary>
	/// cell must be outside rect. Left and top neighbours use the next cell inward, so the door
	/// sits on rect's own edge. X is tested before Y, so a diagonal neighbour gets a vertical door.
	/// A cell inside rect throws.
	/// </summary>
	public static DoorLocation BetweenRectAndCell(IntRect rect, IntVector2 cell)
	{
		if (cell.X < rect.Left)
		{
			return new DoorLocation(new IntVector2(cell.X + 1, cell.Y), DoorOrientation.Vertical);
		}
		if (cell.X >= rect.Right)
		{
			return new DoorLocation(cell, DoorOrientation.Vertical);
		}
		if (cell.Y < rect.Top)
		{
			return new DoorLocation(new IntVector2(cell.X, cell.Y + 1), DoorOrientation.Horizontal);
		}
		if (cell.Y >= rect.Bottom)
		{
			return new DoorLocation(cell, DoorOrientation.Horizontal);
		}
		throw new Exception("Internal Error");
	}
}
