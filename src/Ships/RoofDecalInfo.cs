/*
 * Holds one roof decal's texture rectangle, its size at rotation 0 and a sub-layer index. Only the
 * size field takes part in the portable hash.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using System;

namespace Garvetix.Ships
{
	[ReflectivePortableHashing(Explicit = true)]
	struct RoofDecalInfo
	{
		public Rect UVRect;
		[PortableHash] public IntVector2 Rot0Size;
		public readonly int SubLayerIndex;

		public RoofDecalInfo(Rect uvRect, IntVector2 rot0Size, int subLayerIndex)
		{
			this.UVRect = uvRect;
			this.Rot0Size = rot0Size;
			this.SubLayerIndex = subLayerIndex;
		}

		public readonly IntVector2 GetSize(int rot)
		{
			if (rot < 0 || rot >= 4)
				throw new ArgumentOutOfRangeException(nameof(rot));
			// Only the parity of rot matters: 1 or 3 swaps the axes, so a Rot0Size of (2, 3) gives
			// (3, 2), while 0 or 2 keeps (2, 3).
			switch (Mathx.Abs(rot % 2))
			{
				case 0: return Rot0Size;
				case 1: return new IntVector2(Rot0Size.Y, Rot0Size.X);
				default: throw new Exception("Internal error.");
			}
		}
	}
}
