namespace Garvetix.Ships.Commands
{
	/// <summary>
	/// How the value that a command gives with its icon (Command.TryGetIconInfo) is shown beside
	/// the icon on the ships card.
	/// </summary>
	internal enum IconValueMode
	{
		/// <summary>
		/// No value is shown.
		/// </summary>
		None,

		/// <summary>
		/// The value is a distance in world units.
		/// </summary>
		Distance,

		/// <summary>
		/// The value is a fraction from 0 to 1, shown as a percentage.
		/// </summary>
		Percentage,
	}
}
