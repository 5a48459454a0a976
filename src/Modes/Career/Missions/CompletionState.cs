namespace Garvetix.Modes.Career.Missions
{
	/// <summary>
	/// Where an objective, a mission or one line of objective text stands.
	/// </summary>
	internal enum CompletionState
	{
		/// <summary>Not finished; the objective is still waiting for its condition. Objectives start here.</summary>
		InProgress,
		/// <summary>The same unfinished state, by the name some objectives check it with.</summary>
		Inactive = InProgress,
		Completed,
		Failed,
	}
}
