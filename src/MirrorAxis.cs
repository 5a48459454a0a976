/*
 * Bit flags for mirroring across the vertical, horizontal and both diagonal axes, plus a build or
 * paint mirror category.
 */
using System;

namespace Garvetix
{
	[Flags]
	internal enum MirrorAxis
	{
		/// <summary>Not mirrored: the part itself.</summary>
		Original = 0,
		Vertical = 1,
		Horizontal = 2,
		Both = Vertical | Horizontal,
		DiagonalNESW = 4,
		DiagonalNWSE = 8,
		BothDiagonal = DiagonalNESW | DiagonalNWSE,
		All = Both | BothDiagonal,
	}

	internal enum MirrorClass
	{
		Build,
		Paint,
	}
}
