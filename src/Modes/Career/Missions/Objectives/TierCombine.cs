namespace Garvetix.Modes.Career.Missions.Objectives
{
	/// <summary>
	/// How the tiers of several targets make up the tier of an objective.
	/// </summary>
	internal enum TierCombine
	{
		/// <summary>The highest tier among the targets.</summary>
		Max,
		/// <summary>From the lowest to the highest tier among the targets.</summary>
		Span,
		/// <summary>The targets count as one fleet: their tier values add up, and the fleet has
		/// the tier whose maximum value holds the sum.</summary>
		Fleet,
	}
}
