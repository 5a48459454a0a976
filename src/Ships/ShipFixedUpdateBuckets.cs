namespace Garvetix.Ships
{
	/// <summary>
	/// Simulation fixed-update buckets of ship-wide managers; buckets run in ascending order.
	/// </summary>
	internal enum ShipFixedUpdateBuckets
	{
		/// <summary>
		/// The FTL manager, after the ship's commands (-9) and thrusters (-7) and before the FTL
		/// drives' spin (PartFixedUpdateBuckets.Ftl).
		/// </summary>
		Ftl = -6,
	}
}
