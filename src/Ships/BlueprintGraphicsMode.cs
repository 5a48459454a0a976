namespace Garvetix.Ships
{
	/// <summary>
	/// What the blueprint overlay of a ship shows.
	/// </summary>
	internal enum BlueprintGraphicsMode
	{
		/// <summary>
		/// Every blueprint part and door.
		/// </summary>
		Full,

		/// <summary>
		/// Only what differs from the ship as it stands: blueprint parts and doors that no physical
		/// or destroyed part matches.
		/// </summary>
		Delta,

		/// <summary>
		/// The plain blueprint view; an alias of Full, so switching on it reaches the Full case.
		/// </summary>
		Normal = Full,
	}
}
