namespace Garvetix.Simulation
{
	/// <summary>
	/// An object in the simulation that the player can delete (creative mode's object selection).
	/// </summary>
	interface IDeletableSimObject
	{
		/// <summary>
		/// Takes the object out of its simulation.
		/// </summary>
		void DeleteSelf();
	}
}
