namespace Garvetix.Ships
{
	/// <summary>
	/// Simulation fixed-update buckets of ship components, by what they must run before. Buckets
	/// run in ascending order; the ParallelFixedUpdate buckets of SimRoot (-8, -11, -12, -13, -15,
	/// -22, 15) update their ships across threads.
	/// </summary>
	internal enum ShipUpdateBucket
	{
		/// <summary>
		/// Before the crew finds its paths and takes its jobs (FastParallelFixedUpdateBuckets
		/// .JobManager), so both see this tick's path sets.
		/// </summary>
		BeforeCrewPathfinding = -13,
	}
}
