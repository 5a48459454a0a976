namespace Garvetix.Ships.Commands
{
	/// <summary>
	/// A command that takes its ship far enough away that it may first wait for its crew, who are
	/// summoned back aboard before it leaves.
	/// </summary>
	internal interface ICrewWaitableCommand
	{
		/// <summary>
		/// When true, the command does not move the ship until its crew is aboard.
		/// </summary>
		bool WaitForCrew { get; set; }

		/// <summary>
		/// How far the ship is from where the command takes it.
		/// </summary>
		float DistToDest { get; }
	}
}
