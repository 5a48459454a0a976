namespace Garvetix.Simulation.Cameras
{
	/// <summary>
	/// Something that shakes the screen while it is registered with the
	/// <see cref="ScreenShakeController"/>; the amounts of all shakers add up.
	/// </summary>
	internal interface IScreenShaker
	{
		/// <summary>
		/// The shake this source adds, where 1 is the most the controller applies.
		/// </summary>
		float ScreenShakeAmount { get; }
	}
}
