using Garvetix.Ships.Doors;

namespace Garvetix.Ships
{
	partial class ShipUpdateInfo
	{
		/// <summary>
		/// The location a door placement check looks at.
		/// </summary>
		private struct DoorLocationCheck
		{
			public DoorLocation doorLoc;
		}
	}
}
