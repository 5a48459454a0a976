using System;

namespace Garvetix.Simulation.HitEffects
{
	/// <summary>
	/// How a hit effect is being applied (<see cref="HitEffectParams.Flags"/>); effect filters and
	/// damage effects read them.
	/// </summary>
	[Flags]
	internal enum HitEffectFlags
	{
		None = 0,

		/// <summary>
		/// The hit is a deconstruction of the part rather than an attack on it. Filters with
		/// Deconstruction set affect only such hits, or only other hits.
		/// </summary>
		IsDeconstruction = 1 << 0,

		/// <summary>
		/// A part destroyed by the hit leaves no underlying part behind, even where its rules would
		/// spawn one.
		/// </summary>
		DontSpawnUnderlying = 1 << 1,
	}
}
