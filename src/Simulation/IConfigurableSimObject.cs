namespace Garvetix.Simulation
{
	/// <summary>
	/// An object in the simulation that has a window of settings (creative mode's object
	/// selection).
	/// </summary>
	interface IConfigurableSimObject
	{
		/// <summary>
		/// Opens the object's settings window, or brings it to the front when it is already open.
		/// </summary>
		void ShowConfigWindow();
	}
}
