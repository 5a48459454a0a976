namespace Garvetix.Ships.Crew.Jobs;

/// <summary>
/// Whether a job may take crew standing in an area of the ship that has no walkable path to the
/// job (Job.AllowNonContiguousCrewSearch), and whether those crew then need an airlock to get out
/// and go round through space.
/// </summary>
internal enum NonContiguousCrewSearchMode
{
	/// <summary>Only crew who can walk to the job.</summary>
	Disabled,
	/// <summary>Also crew in other areas, if both their area and the job's have an airlock.</summary>
	EnabledRequireAirlock,
	/// <summary>Also crew in other areas, with or without airlocks.</summary>
	EnabledWithoutAirlock,
}
