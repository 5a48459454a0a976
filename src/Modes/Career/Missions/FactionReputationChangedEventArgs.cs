/*
 * Carries the faction ID with the old and new reputation, which the base class holds, for
 * reputation-change subscribers.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Halfling.Events;

namespace Garvetix.Modes.Career.Missions;

internal class FactionReputationChangedEventArgs : ValueChangedEventArgs<int>
{
	public ID<FactionRules> Faction { get; }

	public FactionReputationChangedEventArgs(ID<FactionRules> faction, int oldValue, int newValue)
		: base(oldValue, newValue)
	{
		this.Faction = faction;
	}
}
