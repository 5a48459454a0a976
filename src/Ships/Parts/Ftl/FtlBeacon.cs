/*
 * Keeps a per-ship registry of the beacons that are currently operational, so other code can ask
 * whether a ship has any and can enumerate them. A beacon joins its ship's list when it becomes
 * operational and leaves it when it stops. The ship-keyed table holds ships weakly, so a collected
 * ship takes its list with it.
 */
using Halfling.Collections;
using static Halfling.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Ftl;

internal class FtlBeacon : OperationalPartComponent
{
	private static readonly ConditionalWeakTable<Ship, List<FtlBeacon>> s_shipFtlBeacons = new ConditionalWeakTable<Ship, List<FtlBeacon>>();
	
	public FtlBeacon(FtlBeaconRules rules)
		: base(rules)
	{
	}

	public static IEnumerable<FtlBeacon> GetAllOnShip(Ship ship)
	{
		if (ship is null)
			throw new ArgumentNullException(nameof(ship));

		if (s_shipFtlBeacons.TryGetValue(ship, out var beacons))
		{
			return beacons;
		}
		return Enumerable.Empty<FtlBeacon>();
	}
	
	public static bool HasOnShip(Ship ship)
	{
		if (ship is null)
			throw new ArgumentNullException(nameof(ship));

		// The count is checked because a ship's list stays in the table after its last beacon
		// leaves.
		return s_shipFtlBeacons.TryGetValue(ship, out var beacons) && beacons.Count > 0;
	}

	protected sealed override void OnOperational()
	{
		List<FtlBeacon> beacons = s_shipFtlBeacons.GetValue(Ship, _ => new List<FtlBeacon>());
		beacons.Add(this);
	}

	protected sealed override void OnNonOperational()
	{
		if (!s_shipFtlBeacons.TryGetValue(Ship, out var beacons) || !beacons.Remove(this))
		{
			throw new InvalidOperationException("Wasn't associated with a ship.");
		}
	}
}
