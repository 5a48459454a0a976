/*
 * Cancels the salvage job for one part of a ship. The local step finds the job by its displayed
 * state and cancels it as unconfirmed. The networked step checks that the ship exists and that the
 * sender may give crew commands, then cancels the job found by its confirmed state.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Base;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "CancelSalvagePart")]
	internal class MPCancelSalvagePartInput : MPInput
	{
		[Serialize]
		public Ship Ship { get; private set; }

		[Serialize]
		public Part SalvagePart { get; private set; }

		public MPCancelSalvagePartInput(Ship ship, Part salvagePart)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			if (salvagePart == null)
				throw new ArgumentNullException(nameof(salvagePart));

			Ship = ship;
			SalvagePart = salvagePart;
		}

		/// <summary>
		/// The displayed lookup may find no job; the null-conditional call then does nothing.
		/// </summary>
		public override void ExecuteLocalImmediate(GameRoot game)
		{
	  var job = Ship.Resources.GetSalvageJob(SalvagePart, MPValueType.Displayed);
			job?.Cancel(fromConfirmation: false);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Ship == null
				|| !Ship.ExistsInSim(game.Sim)
				|| !Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex))
			{
				return;
			}
			// The constructor rejects null, so this only applies to a part that was null after
			// deserialization.
			if (SalvagePart == null)
				return;

	  // Looks up the confirmed job, so a job cancelled only locally can still be cancelled here.
	  var job = Ship.Resources.GetSalvageJob(SalvagePart, MPValueType.Confirmed);
			job?.Cancel(fromConfirmation: true);
		}
	}
}
