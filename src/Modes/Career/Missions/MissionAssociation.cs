namespace Garvetix.Modes.Career.Missions
{
	/// <summary>
	/// How a map node, ship or stasis spawner relates to the player's missions, for markers and
	/// tool-tips.
	/// </summary>
	internal enum MissionAssociation
	{
		None,
		/// <summary>An unfinished objective of an accepted mission is there.</summary>
		Objective,
		/// <summary>It offers missions to the player.</summary>
		Provider,
	}
}
