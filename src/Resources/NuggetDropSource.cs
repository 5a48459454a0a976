namespace Garvetix.Resources;

/// <summary>
/// What a dropped nugget came from, which decides its drop chance
/// (<see cref="Modes.SimModeManager.GetNuggetDropChance"/>).
/// </summary>
internal enum NuggetDropSource
{
	/// <summary>The cost of a destroyed or salvaged part.</summary>
	Part,
	/// <summary>The contents of a destroyed or salvaged storage.</summary>
	Storage,
	/// <summary>What a crew member was carrying.</summary>
	Crew,
}
