namespace Garvetix.Ships.Parts
{
	/// <summary>
	/// Simulation fixed-update buckets of part callbacks (PartsManager.RegisterFixedUpdateCallback);
	/// buckets run in ascending order.
	/// </summary>
	internal enum PartFixedUpdateBuckets
	{
		/// <summary>FTL drives spinning up or down, after their ship's FTL manager.</summary>
		Ftl = -5,
	}
}
