using System;

namespace Garvetix.Ships.Construction;

/// <summary>
/// What <see cref="ShipUpdateInfo.TryConstruct"/> sets out to do. MatchBlueprints and
/// RebuildDestroyed each fill the change sets; when both are set, MatchBlueprints wins.
/// </summary>
[Flags]
internal enum ConstructionFlags
{
	None = 0,
	/// <summary>Build what the blueprint has and the ship lacks, and remove what it lacks.</summary>
	MatchBlueprints = 1 << 0,
	/// <summary>Build again every destroyed part and door, in place of what stands there.</summary>
	RebuildDestroyed = 1 << 1,
	/// <summary>Repair the damaged parts that are not being removed.</summary>
	RepairExisting = 1 << 2,
	/// <summary>Hire crew for the crew capacity the changes add.</summary>
	HireCrew = 1 << 3,
	/// <summary>Fire the crew that the changes leave without room.</summary>
	FireCrew = 1 << 4,

	Default = MatchBlueprints | RepairExisting | HireCrew | FireCrew,
}
