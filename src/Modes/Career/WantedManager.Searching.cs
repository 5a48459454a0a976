using Garvetix.Factions;
using Garvetix.Data;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Modes.Career;

internal partial class WantedManager
{
	/// <summary>
	/// Called once police reach a place where they expected a wanted ship: the closest entry of
	/// that faction that is out of sight, within aggro radius of the place, starts being searched
	/// for, which widens its search area from the last known location to the search radius.
	/// </summary>
	public void SwitchToSearching(ID<FactionRules> wantedBy, Vector2 lastKnownLoc)
	{
		if (!_wantedShips.TryGetValue(wantedBy, out var list))
		{
			return;
		}
		WantedInfo closest = null;
		float closestDistance = Rules.Wanted.AggroRadius.Squared();
		foreach (WantedInfo item in list)
		{
			// Ships still in sight are chased where they are, not searched for.
			if (!item.LastSeenTime.HasValue)
			{
				continue;
			}
			float distance = item.LastKnownLocation.DistanceSquaredTo(lastKnownLoc);
			if (distance < closestDistance)
			{
				closest = item;
				closestDistance = distance;
			}
		}
		if (closest != null)
		{
			closest.IsSearching = true;
		}
	}

	/// <summary>
	/// Police jump in at the edge of the aggro radius around the place they are sent to, in a
	/// random direction from it.
	/// </summary>
	private Vector2 GetPoliceSpawnLoc(Vector2 nearLoc)
	{
		return nearLoc + Rand.Direction().ToVector2() * Rules.Wanted.AggroRadius;
	}
}
