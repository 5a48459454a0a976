/*
 * Handles a multiplayer input that gives up control of a list of ships. For each ship that is
 * non-null and either forced or commandable by the sending player and present in the simulation,
 * it unassigns every crew member, clears all manual transfer and salvage jobs, and sets the ship's
 * player index to -3. An empty list makes Execute throw.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "AbandonShips")]
	internal class MPAbandonShipsInput : MPInput
	{
		public override bool IsEmpty => Ships.Count == 0;

		[Serialize(ReadContentOnly = true)]
		public List<Ship> Ships { get; } = new List<Ship>();

		public MPAbandonShipsInput() { }

		public MPAbandonShipsInput(Ship ship)
		{
			Ships.Add(ship);
		}

		public MPAbandonShipsInput(IEnumerable<Ship> ships)
		{
			Ships.AddRange(ships);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// Unlike the clear-destroyed input, an empty list is an error here rather than a
			// no-op.
			if (Ships.Count == 0)
				throw new Exception("Expected at least one ship.");

			for (int i = 0; i < Ships.Count; i++)
			{
	  var	shipGroup = Ships[i];
				if (shipGroup != null)
				{
					// With force set, the commandability and existence checks are skipped, but
					// null entries are still skipped.
					if (force || (shipGroup.Commands.IsCommandableBy(playerIndex) && shipGroup.ExistsInSim(game.Sim)))
					{
				// The assigned crew is copied into a pooled temporary list first, so UnassignCrew
				// cannot change the collection being enumerated; the list is disposed when the
				// block ends.
				using(var crew = TempList<Crew.CrewSoul>.Alloc(shipGroup.Crew.Assigned))
					{
					foreach (var soul in crew)
						{
							shipGroup.Crew.UnassignCrew(soul, moveHome: false, fromMultiplayer: true);
						}
							shipGroup.Resources.ClearAllManualTransferJobs();
							shipGroup.Resources.ClearAllSalvageJobs();
							shipGroup.Metadata.PlayerIndex = -3;
					}
					}
				}
			}
		}
	}
}
