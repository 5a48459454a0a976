using System;

namespace Garvetix.Ships.Commands
{
	/// <summary>
	/// The movement keys held while a ship is under direct control. The flags fit in a byte, which
	/// is what the integrity hash takes.
	/// </summary>
	[Flags]
	internal enum DirectControlFlags : byte
	{
		None = 0,
		Forward = 1 << 0,
		Reverse = 1 << 1,
		StrafeLeft = 1 << 2,
		StrafeRight = 1 << 3,
		RotateLeft = 1 << 4,
		RotateRight = 1 << 5,

		/// <summary>
		/// Either rotate key; a held rotate key overrides the desired rotation.
		/// </summary>
		RotateEither = RotateLeft | RotateRight,

		/// <summary>
		/// With no rotate key held (or both), the ship brakes its spin.
		/// </summary>
		AutoBrake = 1 << 6,
	}
}
