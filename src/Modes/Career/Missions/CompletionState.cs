namespace Garvetix.Modes.Career.Missions
{
	/// <summary>
	/// Where an objective, a mission or one line of objective text stands.
	/// </summary>
	internal enum CompletionState
	{
		/// <summary>Not finished; the objective is still waiting for its condition.</summary>
		Inactive,
		/// <summary>Being worked on.</summary>
		InProgress,
		Completed,
		Failed,
	}
}
