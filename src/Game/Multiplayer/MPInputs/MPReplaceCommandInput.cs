/*
 * Replaces one command on a ship with another in a multiplayer session. ExecuteLocalImmediate is a
 * local preview: it hides the old command and inserts the replacement right after it. Execute then
 * settles the result. If the replacement is already in the ship's list, it is confirmed when valid
 * and removed when not. Otherwise it is inserted after the old command, but only when valid.
 * Arrival-time links from other ships are moved to the replacement and the old command is removed.
 * When the sender lacks permission, the preview is undone.
 */
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Collections;
using Halfling.Network;
using Halfling.Serialization;
using Garvetix.Ships.Commands;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "ReplaceCommand")]
	class MPReplaceCommandInput : MPInput
	{
		/// <summary>
		/// Looked up in the command list of ReplaceWithCommand's ship, so both commands must belong
		/// to the same ship.
		/// </summary>
		[Serialize] public CommandID ReplaceCommandID { get; private set; }
		[Serialize] public Command ReplaceWithCommand { get; private set; }
		/// <summary>
		/// Carries no [Serialize], so only ExecuteLocalImmediate reads it.
		/// </summary>
		public bool PlayLocalSound { get; }

		public MPReplaceCommandInput(CommandID replaceCommandID, Command replaceWithCommand, bool playLocalSound)
		{ 
			if (replaceWithCommand == null)
				throw new ArgumentNullException(nameof(replaceWithCommand));

			ReplaceCommandID = replaceCommandID;
			ReplaceWithCommand = replaceWithCommand;
			PlayLocalSound = playLocalSound;
		}
		/// <summary>
		/// Stores only the UniqueID of the command being replaced.
		/// </summary>
		public MPReplaceCommandInput(Command replaceCommand, Command replaceWithCommand, bool playLocalSound)
		{
			if (replaceCommand == null)
				throw new ArgumentNullException(nameof(replaceCommand));
			if (replaceWithCommand == null)
				throw new ArgumentNullException(nameof(replaceWithCommand));

			ReplaceCommandID = replaceCommand.UniqueID;
			ReplaceWithCommand = replaceWithCommand;
			PlayLocalSound = playLocalSound;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			// A replacement with no ship has no command list to work on, so the input does
			// nothing.
			if (!ReplaceWithCommand.HasShip)
				return;

			var ship = ReplaceWithCommand.Ship;
			if (ship.ExistsInSim(game.Sim))
			{
				// Null when the old command is already gone; the preview is then skipped.
				var replaceCommand = ship.Commands[ReplaceCommandID];
				if (replaceCommand != null)
				{
					ReplaceWithCommand.PlayerTimeGiven = App.Clock.Time;

					if (replaceCommand is ICrewWaitableCommand crewWaitable &&
						ReplaceWithCommand is ICrewWaitableCommand replacementCrewWaitable)
					{
						replacementCrewWaitable.WaitForCrew = crewWaitable.WaitForCrew;
					}
					// The old command is hidden, not removed, so the rejection path in Execute can
					// find it by ID and show it again.
					ship.Commands.SetDisplayed(replaceCommand, false);
					ship.Commands.InsertCommandAfter(ReplaceWithCommand, replaceCommand, false);

					if (PlayLocalSound)
					{
						App.Audio.Play(ReplaceWithCommand.Rules.IssueSound, AudioGroups.Interface);
					}
				}
			}
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (!ReplaceWithCommand.HasShip)
				return;

			var ship = ReplaceWithCommand.Ship;

			// force skips both the permission check and the in-sim check.
			if (force || (ship.Commands.CanExecuteCommandsFrom(playerIndex) && ship.ExistsInSim(game.Sim)))
			{
				var existing = ship.Commands[ReplaceCommandID];

				// Non-null when a command with the replacement's ID is already in the list, for
				// example after ExecuteLocalImmediate has inserted it.
				var replacement = ship.Commands[ReplaceWithCommand.UniqueID];

				// Moves arrival-time links from the old command to newCommand. Example: existing
				// maps ship B to command 7, and B's confirmed command 7 maps this ship to
				// ReplaceCommandID. That entry is rewritten to newCommand.UniqueID, and newCommand
				// then takes a copy of existing's map.
				void _UpdateArrivalTimeMatches(Command newCommand)
				{
					foreach (var (otherShipId, otherCommandId) in existing.MatchArrivalTimesOf)
					{
						var otherShip = game.Sim.Ships[otherShipId];
						// Partners whose ship is missing, or whose command is not confirmed, are
						// skipped.
						var otherCmd = otherShip?.Commands.GetConfirmedCommand(otherCommandId);
						if (otherCmd != null)
						{
							if (otherCmd.MatchArrivalTimesOf.TryGetValue(ship.UniqueID, out var value) &&
								value == ReplaceCommandID)
							{
								otherCmd.MatchArrivalTimesOf[ship.UniqueID] = newCommand.UniqueID;
							}
						}
					}

					// Cleared first so no earlier entries of the new command survive next to the
					// copied ones.
					newCommand.MatchArrivalTimesOf.Clear();
					newCommand.MatchArrivalTimesOf.AddRange(existing.MatchArrivalTimesOf);
				}

				if (existing != null)
				{
					if (replacement != null)
					{
						if (replacement.IsValid())
						{
							ship.Commands.SetConfirmed(replacement, true);
						}
						else
						{
							ship.Commands.RemoveCommand(replacement);
						}

						_UpdateArrivalTimeMatches(replacement);
					}
					else if (ReplaceWithCommand.IsValid())
					{
						ship.Commands.SetDisplayed(existing, false);
						ship.Commands.SetConfirmed(existing, false);
						ship.Commands.InsertCommandAfter(ReplaceWithCommand, existing, true);

						_UpdateArrivalTimeMatches(ReplaceWithCommand);
					}

					// Runs in every branch where the old command was found, so it is deleted even
					// when the replacement was rejected.
					ship.Commands.RemoveCommand(existing);
				}
				else if (replacement != null)
				{
					// With the old command already gone, a previewed replacement has nothing to
					// replace and is discarded.
					ship.Commands.RemoveCommand(replacement);
				}
			}
			else
			{
				// If this destroys a local player's command that has already been verified,
				// make sure to undestroy it from his point of view.
				if (ship.Commands[ReplaceCommandID] is Command commandToDisplay)
				{
					ship.Commands.SetDisplayed(commandToDisplay, true);
				}

				// The replace command can always be removed.
				if (ship.Commands[ReplaceWithCommand.UniqueID] is Command replacement)
				{
					ship.Commands.RemoveCommand(replacement);
				}
			}
		}
	}
}
