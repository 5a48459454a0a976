using Garvetix.Ships.Parts;

namespace Garvetix.Ships
{
	partial class ShipUpdateInfo
	{
		/// <summary>
		/// The part on the far side of a door location; null for open space.
		/// </summary>
		private struct AdjacentPartCheck
		{
			public PartInfo? adjPart;
		}
	}
}
