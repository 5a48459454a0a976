/*
 * Cancels some or all of a ship's manual resource transfer job. The job is identified by ship and
 * manual ID so it can be found again on every machine. The local step lowers only the displayed
 * request. The networked step cancels the confirmed job and, if that job fed construction, cancels
 * the ship's constructions too.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Simulation;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "CancelMoveResources")]
	internal class MPCancelMoveResourcesInput : MPInput
	{
		[Serialize]
		public Ship Ship { get; private set; }

		[Serialize]
		public CommandID ManualID { get; private set; }

		[Serialize]
		public int Amount { get; private set; }

		/// <summary>
		/// The amount defaults to int.MaxValue, which is passed as-is to Cancel in Execute.
		/// </summary>
		public MPCancelMoveResourcesInput(ResourceTransferJob job, int amount = int.MaxValue)
		{
			if (job == null)
				throw new ArgumentNullException(nameof(job));

			Ship = job.Ship;
			ManualID = job.ManualID.Value;
			Amount = amount;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
	  var job = Ship.Resources.GetManualTransferJob(ManualID);
			// Only the displayed value drops; the confirmed value is kept. For example, a
			// displayed request of 10 with Amount 4 becomes 6 until Execute runs.
			job.ResourcesRequested = new MPValue<int>(job.ResourcesRequested.Displayed - Amount, job.ResourcesRequested.Confirmed);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Ship == null
				|| !Ship.ExistsInSim(game.Sim)
				|| !Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex))
			{
				return;
			}

	  // If the job is already gone by the time this runs, nothing happens.
	  var job = Ship.Resources.GetManualTransferJob(ManualID);
			if (job != null)
			{
				job.Cancel(Amount);
				// Cancelling a transfer into a construction sink also cancels the ship's
				// construction work, if it has a construction manager.
				if (job.Sink.IsConstructionSink)
				{
					Ship.OptionalConstructionManager?.CancelAll(true, false);
				}
			}
		}
	}
}
