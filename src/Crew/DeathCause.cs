namespace Garvetix.Crew
{
	/// <summary>
	/// Why a crew member died (CrewSoul.Kill).
	/// </summary>
	internal enum DeathCause
	{
		/// <summary>Left in space with no ship, e.g. when the part under them was removed.</summary>
		LostInSpace,
	}
}
