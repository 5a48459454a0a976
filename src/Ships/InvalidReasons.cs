using System;

namespace Garvetix.Ships
{
	/// <summary>
	/// Why a change to a ship's blueprints was refused. Several reasons can hold at once; the build
	/// box shows the text of one of them ("BuildBox/InvalidReasons/" and the flag's name).
	/// </summary>
	[Flags]
	internal enum InvalidReasons
	{
		None = 0,

		/// <summary>
		/// A blueprint part already stands on a cell of the new part.
		/// </summary>
		ExistingPart = 1 << 0,

		/// <summary>
		/// A part lies outside the ship rules' MaxBorders.
		/// </summary>
		MaxBordersExceeded = 1 << 1,

		/// <summary>
		/// A part stands in a zone that another part prohibits for its category.
		/// </summary>
		ProhibitedZones = 1 << 2,

		/// <summary>
		/// The blueprint parts no longer form one connected ship.
		/// </summary>
		NotContiguous = 1 << 3,

		/// <summary>
		/// More parts of a category than the ship rules' CategoryLimits allow.
		/// </summary>
		CategorySlotsExceeded = 1 << 4,

		/// <summary>
		/// Something in the simulation (a ship, crew or an obstacle) is in the way.
		/// </summary>
		Blocked = 1 << 5,

		/// <summary>
		/// The part or door is not buildable here, or the game mode does not allow it.
		/// </summary>
		NotAllowed = 1 << 6,

		/// <summary>
		/// Removing the parts would leave the ship with no blueprint part at all.
		/// </summary>
		CantRemoveLastPart = 1 << 7,
	}
}
