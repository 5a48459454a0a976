using Garvetix.Ships.Doors;

namespace Garvetix.Ships
{
	partial class ShipUpdateInfo
	{
		/// <summary>
		/// The door whose location a door check looks at.
		/// </summary>
		private struct DoorCheck
		{
			public DoorInfo di;
		}
	}
}
