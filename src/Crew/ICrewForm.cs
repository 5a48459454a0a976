using Garvetix.Game;
using Garvetix.Simulation;
using Halfling.Geometry;

namespace Garvetix.Crew
{
	/// <summary>
	/// The body a crew member has at the moment (CrewSoul.Form): a ShipCrew walking inside a ship,
	/// or a SpaceCrew floating in space.
	/// </summary>
	internal interface ICrewForm
	{
		CrewSoul Soul { get; }

		SimRoot? Sim { get; }

		/// <summary>
		/// Where the simulation has the crew member, the same for every player.
		/// </summary>
		Vector2 DetWorldLocation { get; }

		/// <summary>
		/// Where the crew member is drawn.
		/// </summary>
		Vector2 WorldVisualLocation { get; }

		/// <summary>
		/// The ID to queue deterministic actions about this crew member under.
		/// </summary>
		ObjectID EnqueueDeterministicID { get; }
	}
}
