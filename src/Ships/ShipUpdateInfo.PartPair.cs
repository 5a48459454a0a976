using Garvetix.Ships.Parts;

namespace Garvetix.Ships
{
	partial class ShipUpdateInfo
	{
		/// <summary>
		/// The parts on the two sides of a door location; null for open space.
		/// </summary>
		private struct PartPair
		{
			public PartInfo? pi1;
			public PartInfo? pi2;
		}
	}
}
