using System;

namespace Garvetix.Resources
{
	/// <summary>
	/// Marks of a nugget floating in space.
	/// </summary>
	[Flags]
	internal enum NuggetFlags
	{
		None = 0,
		/// <summary>Owned by a player; ships searching for free resources leave it out.</summary>
		BelongsToPlayer = 1,
		/// <summary>A refund of a human player's construction, dropped beside their ship.</summary>
		Salvageable = 2,
	}
}
