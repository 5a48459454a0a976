namespace Garvetix.Ships.Parts
{
	/// <summary>
	/// Simulation fixed-update buckets of part callbacks that must follow a ship system;
	/// buckets run in ascending order.
	/// </summary>
	internal enum PartFixedUpdatePriorities
	{
		/// <summary>
		/// Aim indicators of directly controlled weapons, after the weapons have aimed (15) and the
		/// fan arcs have moved (16).
		/// </summary>
		DirectionalIndicators = 17,
	}
}
