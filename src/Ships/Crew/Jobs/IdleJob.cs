/*
 * Acts as a fallback job for this ship's crew at a fixed, very low priority. It sends crew to an
 * idle spot in their crew source, or keeps them where they stand. It also keeps crew that are
 * stuck holding a resource, and builds a display name from the crew's state. Only the assigned
 * crew are saved.
 */
using System;
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Crew.Jobs;
class IdleJob : Job {
	public override Part Part => null;
	public override int DesiredCrew => throw new System.NotSupportedException();
	public override bool IsLowPriority => true;

	public override bool IsValidFor(CrewSoul crew) {
		// Crew already idling while carrying something stay valid here, even where the base check
		// would reject them for the resource type.
		if (crew.Job == this && crew.CarriedResource.Quantity > 0) return true;
		return base.IsValidFor(crew);
	}

	/// <summary>
	/// Idle crew go back to their crew source and wait at a spot in it; crew without a source stay
	/// where they stand.
	/// </summary>
	public override Destination GetDestination(CrewSoul crew) {
		// The source counts only if its part is on this job's ship. Otherwise the crew's current
		// part and location on this ship are used, and default is returned when neither applies.
		if (crew.CrewSource is { Part: { } part } source && part.Ship == Ship) return new Destination(part, source.GetIdleLocation());
		if (crew.ShipCrew is { CurrentPart: { } current } sc && sc.Ship == Ship) return new Destination(current, sc.Location);
		return default;
	}

	public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips) {
		throw new NotSupportedException();
	}

	public override int? GetPriority(CrewSoul c, bool maybeBeingReplaced = false) {
		return GetBaseRolePriority(null);
	}

	public sealed override int? GetBaseRolePriority(Role role) {
		return -100000;
	}

	public override string GetJobName(CrewSoul c) {
		if (c.CarriedResource.Quantity > 0) {
			ResourceRules type = c.CarriedResource.TypeRules;
			// A quantity of one or less uses the singular name; more uses the plural, falling back
			// to the singular key when no plural is defined.
			KeyString nameKey = (c.CarriedResource.Quantity <= 1) ? type.NameKey : (type.PluralNameKey ?? type.NameKey);
			return Strings.FormatText("Jobs/IdleStuckFmt", nameKey);
		}
		if (c.CrewSource != null && c.ShipCrew?.CurrentPart == c.CrewSource.Part) return Strings.GetText("Jobs/Idle");
		// Having the source part as destination without standing in it yet means the crew is
		// walking back.
		if (c.CrewSource != null && c.Destination.Part == c.CrewSource.Part) return Strings.GetText("Jobs/IdleReturning");
		return Strings.GetText("Jobs/Idle");
	}

	public void WriteTo(GenericSerialWriter writer) {
		WriteAssignedCrew(writer);
	}

	public void ReadFrom(GenericSerialReader reader) {
		ReadAssignedCrew(reader);
	}

	protected override int GetTypeIntegrityHash() => 243954;
}
