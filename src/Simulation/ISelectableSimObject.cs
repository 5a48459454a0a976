using Halfling.Geometry;

namespace Garvetix.Simulation
{
	/// <summary>
	/// An object in the simulation that the player can pick out with a click or a selection
	/// rectangle (creative mode's object selection).
	/// </summary>
	interface ISelectableSimObject
	{
		/// <summary>
		/// The world rectangle drawn around the object while it is selected.
		/// </summary>
		RotRect SelectionRect { get; }

		/// <summary>
		/// Whether a world selection rectangle touches the object.
		/// </summary>
		bool IntersectsWith(RotRect rr);
	}
}
