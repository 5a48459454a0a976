using System;

namespace Garvetix.Ships.Parts;

/// <summary>
/// The eight neighbours of a cell or rect, one bit each, going clockwise from the top left, so that
/// a quarter turn moves every flag by two bits (see <see cref="Extensions.RotateFlip"/>).
/// </summary>
[Flags]
internal enum AdjacencyFlags
{
	None = 0,
	TopLeft = 1 << 0,
	Top = 1 << 1,
	TopRight = 1 << 2,
	Right = 1 << 3,
	BottomRight = 1 << 4,
	Bottom = 1 << 5,
	BottomLeft = 1 << 6,
	Left = 1 << 7,

	/// <summary>The four neighbours that share an edge.</summary>
	Sides = Top | Right | Bottom | Left,
	/// <summary>The four diagonal neighbours, which share only a corner; no door can stand between them.</summary>
	DoorNotAllowed = TopLeft | TopRight | BottomRight | BottomLeft,
	All = Sides | DoorNotAllowed,
}
