namespace Garvetix.Simulation
{
	/// <summary>
	/// Fixed-update buckets that SimRoot updates across threads (ParallelFixedUpdate), so their
	/// components may only touch their own ship.
	/// </summary>
	internal static class FastParallelFixedUpdateBuckets
	{
		/// <summary>
		/// The crew job managers, after the path sets are up to date (ShipUpdateBucket
		/// .BeforeCrewPathfinding).
		/// </summary>
		public const int JobManager = -12;
	}
}
