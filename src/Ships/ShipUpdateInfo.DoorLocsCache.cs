using System.Collections.Generic;
using Halfling.Geometry;

namespace Garvetix.Ships
{
	partial class ShipUpdateInfo
	{
		/// <summary>
		/// What the automatic door search keeps between its steps: the step offsets (a cell minus
		/// the next cell) that its fills do not take, those leading toward the ship centre from the
		/// part being placed.
		/// </summary>
		private sealed class DoorLocsCache
		{
			public readonly HashSet<IntVector2> IntVector2s = new HashSet<IntVector2>();
		}

		private readonly DoorLocsCache doorLocsCache = new DoorLocsCache();
	}
}
