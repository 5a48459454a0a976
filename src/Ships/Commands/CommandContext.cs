/*
 * Represents the closed set of targets a command can be pointed at: a world point, a ship, a part,
 * a nugget, a doodad or a stasis landmark. Each nested type holds one readonly value, and
 * AlreadySatisfiesContext receives these to test whether a command already fits a target.
 */
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using System;

namespace Garvetix.Ships.Commands
{
	internal abstract class CommandContext
	{
		/// <summary>
		/// A private constructor means only the nested classes can derive, which keeps the set of
		/// contexts closed.
		/// </summary>
		private CommandContext()
		{
		}

		public class PointContext : CommandContext
		{
			public readonly Vector2 Location;

			public PointContext(Vector2 location)
			{
				// A NaN coordinate is rejected at construction so later position math never
				// receives it.
				if (float.IsNaN(location.X)) throw new ArgumentException("location.X is NaN");
				if (float.IsNaN(location.Y)) throw new ArgumentException("location.Y is NaN");

				Location = location;
			}
		}

		public class ShipContext : CommandContext
		{
			public readonly Ship Ship;

			public ShipContext(Ship ship)
			{
				// Ship, part, nugget and doodad contexts reject null at construction.
				if (ship == null) throw new ArgumentNullException(nameof(ship));

				Ship = ship;
			}
		}

		public class PartContext : CommandContext
		{
			public readonly Part Part;

			public PartContext(Part part)
			{
				if (part == null) throw new ArgumentNullException(nameof(part));

				Part = part;
			}
		}

		public class NuggetContext : CommandContext
		{
			public readonly Nugget Nugget;

			public NuggetContext(Nugget nugget)
			{
				if (nugget == null) throw new ArgumentNullException(nameof(nugget));

				Nugget = nugget;
			}
		}

		public class DoodadContext : CommandContext
		{
			public readonly Simulation.Doodads.Doodad Doodad;

			public DoodadContext(Simulation.Doodads.Doodad doodad)
			{
				if (doodad == null) throw new ArgumentNullException(nameof(doodad));

				Doodad = doodad;
			}
		}

		public class StasisLandmarkContext : CommandContext
		{
			public readonly Ships.Special.StasisLandmark Landmark;

			public StasisLandmarkContext(Ships.Special.StasisLandmark landmark)
			{
				Landmark = landmark;
			}
		}
	}
}
