using System.Collections.Generic;
using Garvetix.Data;
using Halfling.Geometry;

namespace Garvetix.Simulation.Doodads
{
	/// <summary>
	/// An area that ships steer around (a planet's danger zone, a space station), registered with
	/// <see cref="SimDoodadsManager.AddAvoidableDoodad"/>. Ships avoid it when their avoidance
	/// tags match it.
	/// </summary>
	internal interface IAvoidableDoodad
	{
		/// <summary>
		/// The area to stay out of, in world coordinates.
		/// </summary>
		Circle WorldCircle { get; }

		/// <summary>
		/// Its mass in the avoidance calculation; infinite for something that never gives way.
		/// </summary>
		float Mass { get; }

		/// <summary>
		/// How fast the area moves through the world.
		/// </summary>
		Vector2 LinearVelocity { get; }

		/// <summary>
		/// Whether a ship with these avoidance tags should avoid it.
		/// </summary>
		bool MatchesTags(HashSet<ID<IAvoidableDoodad>> tags);
	}
}
