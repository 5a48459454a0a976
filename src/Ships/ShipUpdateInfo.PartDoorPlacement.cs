using System.Collections.Generic;
using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships
{
	partial class ShipUpdateInfo
	{
		/// <summary>
		/// A part whose doors are being placed, and the door counts of the parts around it, cached
		/// as doors are placed in the same pass.
		/// </summary>
		private struct PartDoorPlacement
		{
			public PartRules part;
			public IntVector2 partLoc;
			public int partRot;
			public bool partFlipX;
			public Dictionary<PartInfo, int> partDoorCounts;
		}
	}
}
