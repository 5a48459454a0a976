/*
 * Wipes the destroyed-part records of a list of ships. For each ship that is non-null and either
 * forced or commandable and in the simulation, it clears destroyed doors, destroyed parts and
 * build history. It resets the killed-crew count only when the game mode says repairs hire crew
 * for that ship.
 */
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Base;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "ClearDestroyed")]
	internal class MPClearDestroyedInput : MPInput
	{
		/// <summary>
		/// Empty inputs are dropped by the single-player manager's EnqueueInput before they are
		/// executed.
		/// </summary>
		public override bool IsEmpty => Ships.Count == 0;

		[Serialize(ReadContentOnly = true)]
		public List<Ship> Ships { get; } = new List<Ship>();

		public MPClearDestroyedInput() { }

		public MPClearDestroyedInput(Ship ship)
		{
			Ships.Add(ship);
		}

		public MPClearDestroyedInput(IEnumerable<Ship> ships)
		{
			Ships.AddRange(ships);
		}

		/// <summary>
		/// An empty list is a no-op here, not an error.
		/// </summary>
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			for (int i = 0; i < Ships.Count; i++)
			{
	  var	ship = Ships[i];
				if (ship != null)
				{
					if (force || (ship.Commands.IsCommandableBy(playerIndex) && ship.ExistsInSim(game.Sim)))
					{
						ship.DestroyedDoors.Clear();
						ship.DestroyedParts.Clear();
						// When the mode does not hire crew on repair, KilledCrew keeps its value
						// while the other records are cleared.
						if (game.Sim.Mode.RepairHiresCrew(ship)) 
							ship.Crew.KilledCrew = 0;
						ship.BuildHistory.Clear();
					}
				}
			}
		}
	}
}
