/*
 * Queues movement and other commands on ships, either replacing or appending to each ship's queue.
 * The local step enqueues them unconfirmed and stamps their time, can play the issue sound and can
 * summon crew for far destinations. Execute then confirms, adds or removes each command by its
 * UniqueID. Helpers link the arrival times of commands sent together and build an input that
 * removes commands just given, for double-click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Pooling;
using Halfling.Timing;
using Garvetix.Game.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "EnqueueCommands")]
	internal class MPEnqueueCommandsInput : MPInput
	{
		[Serialize]
		public bool Append { get; private set; }
		/// <summary>
		/// Not serialized, so it only has an effect on the machine that created the input.
		/// </summary>
		public bool PlayLocalSound { get; }

		public override bool IsEmpty => Commands.Count == 0;

		[Serialize(ReadContentOnly = true)]
		public List<Command> Commands { get; } = new List<Command>();

		private MPEnqueueCommandsInput() { }

		public MPEnqueueCommandsInput(bool append, bool playLocalSound)
		{
			Append = append;
			PlayLocalSound = playLocalSound;
		}

		public MPEnqueueCommandsInput(Command command, bool append, bool playLocalSound)
			: this(append, playLocalSound)
		{
			Commands.Add(command);
		}

		public MPEnqueueCommandsInput(IEnumerable<Command> commands, bool append, bool playLocalSound)
			: this(append, playLocalSound)
		{
			Commands.AddRange(commands);
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			for (int i = 0; i < Commands.Count; i++)
			{
				var command = Commands[i];
				if (command.HasShip && command.Ship.ExistsInSim(game.Sim))
				{
					// This timestamp is what CreateRemovePreviousDoubleClickCommandsInput compares
					// against the double-click interval.
					command.PlayerTimeGiven = App.Clock.Time;
					command.Ship.Commands.EnqueueCommand(command, Append, false);
					// A replacing command also auto-cancels the ship's jobs on the displayed side;
					// Execute repeats this on the confirmed side.
					if (!Append)
						command.Ship.Resources.AutoCancelJobs(false);
				}
			}

			if (PlayLocalSound)
				App.Audio.Play(Commands[0].Rules.IssueSound, AudioGroups.Interface);

			if(Settings.AutoRecallCrew)
			using (var ships = TempHashSet<Ship>.Alloc())
			{
				foreach (var command in Commands)
				{
					// Only commands that can wait for crew and whose destination is beyond the
					// lose-home-ship warning distance set WaitForCrew.
					if (command is ICrewWaitableCommand w 
						&& w.DistToDest > GameApp.Rules.Crew.LoseHomeShipWarningDistance
						&& ShipsCard.CanSummonCrew(command.Ship))
					{
						w.WaitForCrew = true;
						ships.Add(command.Ship);
					}
				}

			foreach (Ship ship in ships)
			{
				// Summoning is checked again per ship before SummonCrew is called.
				if (ShipsCard.CanSummonCrew(ship))
					ShipsCard.SummonCrew(ship, true);
			}
			}
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			for (int i = 0; i < Commands.Count; i++)
			{
				var command = Commands[i];
				if (command.HasShip && (force
					|| (command.Ship.Commands.CanExecuteCommandsFrom(playerIndex)
					&& command.Ship.ExistsInSim(game.Sim))))
				{
					if (!Append)
					{
						command.Ship.Commands.ClearConfirmed();
						command.Ship.Resources.AutoCancelJobs(true);
					}

					// A command with the same UniqueID may already be on the ship, for example one
					// added unconfirmed by ExecuteLocalImmediate. It is confirmed if both copies
					// are valid (or if forced), and removed otherwise.
					var prevCommand = command.Ship.Commands[command.UniqueID];
					if (prevCommand != null)
					{
						if (force || (prevCommand.IsValid() && command.IsValid()))
							command.Ship.Commands.SetConfirmed(prevCommand, true);
						else
							command.Ship.Commands.RemoveCommand(prevCommand);
					}
					else if (force || command.IsValid())
					{
						command.Ship.Commands.EnqueueCommand(command, true, true);
					}
				}
				else
				{
					// A rejected command removes any local copy of itself, so the displayed queue
					// doesn't keep a command that was never confirmed.
					var prevCommand = command.HasShip ? command.Ship.Commands[command.UniqueID] : null;
					if (prevCommand != null)
					{
						command.Ship.Commands.RemoveCommand(prevCommand);
					}
				}
			}
		}

		/// <summary>
		/// Links each command to every other command in the input that has the same queue position,
		/// keyed by the other command's ship. When replacing, every position is 0. When appending,
		/// the position counts per ship: with A1 (ship A), B1 (ship B) and A2 (ship A), A1 and B1
		/// are both 0 and link to each other, and A2 is 1 and links to none. Every command also
		/// matches its formation followers.
		/// </summary>
		public void MatchArrivalTimes()
		{
			int _GetQueueIndex(Command cmd)
			{
				if (!Append)
					return 0;

				int i = 0;
				foreach(var c in Commands)
				{
					if (c.Ship == cmd.Ship)
					{
						if (c == cmd)
							return i;

						i++;
					}
				}

				// Only reachable if a command is passed in that is not in Commands; this method
				// always passes commands from the list.
				throw new Exception("Internal error: Command was not in queue.");
			}

			foreach (var command in Commands)
			{
				foreach (var prevCommand in Commands)
				{
					if (command != prevCommand && _GetQueueIndex(command) == _GetQueueIndex(prevCommand))
					{
						command.MatchArrivalTimesOf[prevCommand.Ship.UniqueID] = prevCommand.UniqueID;
					}
				}

				command.MatchArrivalTimesOfFormationFollowers = true;
			}
		}

		/// <summary>
		/// For each command, removes the ship's last displayed command if it came from the same
		/// player and was given within the double-click interval. All removals are gathered into
		/// one multi-input.
		/// </summary>
		public MPInput CreateRemovePreviousDoubleClickCommandsInput(bool autoCancelSalvageJobs)
		{
	  var input = new MPMultiInput();
			foreach (var command in Commands)
			{
		var		prevCommand = command.Ship.Commands.DisplayedCommands.LastOrDefault();
				if (prevCommand != null && prevCommand.UniqueID.PlayerID == command.UniqueID.PlayerID
					&& prevCommand.PlayerTimeGiven >= (App.Clock.Time - Input.Inputs.Game.CommandDoubleClick.MaxPressInterval))
				{
					input.SubInputs.Add(new MPRemoveCommandInput(prevCommand, autoCancelSalvageJobs));
				}
			}
			return input;
		}
	}
}
