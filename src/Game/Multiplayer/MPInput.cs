using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;

namespace Garvetix.Game.Multiplayer;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true)]
abstract class MPInput : IDisposable
{
	/// <summary>
	///  Execute the input on a GameRoot! Will not be called locally.
	/// </summary>
	public abstract void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false);
	/// <summary>
	/// Inputs report not empty unless a derived type overrides this.
	/// </summary>
	public virtual bool IsEmpty => false;

	/// <summary>
	/// Executed immediately before queueing the input, for actions that can be done locally before
	///  waiting for others to send the same input.
	/// </summary>
	public virtual void ExecuteLocalImmediate(GameRoot game) { }

	public virtual void Dispose() { }

	/// <summary>
	/// A generic object that the game code can pass from SendLocalInput to InputExecuted.
	/// Useful for saving local state between the two, eg. so that the code can undo actions
	/// that don't get executed due to the game ending after SendInput is called.
	/// </summary>
	public virtual object? GetLocalData() => null;

	public virtual void SetLocalData(object obj) { }
}

// Common inputs
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetPaused")]
class MPSetPausedInput : MPInput
{
	[Serialize]
	public bool Paused { get; private set; }

	public MPSetPausedInput(bool paused)
	{
		Paused = paused;
	}

	/// <summary>
	/// Only the displayed value changes here, so the local UI reacts at once while the confirmed
	/// state waits for the synchronized input.
	/// </summary>
	public override void ExecuteLocalImmediate(GameRoot game)
	{
		MPValue<bool> isPaused = game.Sim.IsPaused;
		isPaused.Displayed = Paused;
		game.Sim.IsPaused = isPaused;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		// Displayed and confirmed are both set, which overwrites any local prediction with the
		// agreed value.
		game.Sim.IsPaused = new MPValue<bool>(Paused);
	}
}

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetClockScale")]
class MPSetClockScaleInput : MPInput
{
	[Serialize]
	public float ClockScale { get; private set; }

	public MPSetClockScaleInput(float clockScale)
	{
		ClockScale = clockScale;
	}

	public override void ExecuteLocalImmediate(GameRoot game)
	{
		MPValue<float> clockScale = game.Sim.ClockScale;
		clockScale.Displayed = ClockScale;
		game.Sim.ClockScale = clockScale;
	}
	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		game.Sim.ClockScale = new MPValue<float>(ClockScale);
	}
}

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "JumpToNode")]
class MPJumpToNodeInput : MPInput
{
	[Serialize]
	public MapNode Destination { get; private set; }

	public MPJumpToNodeInput(MapNode dest)
	{
		if (dest == null)
			throw new ArgumentNullException(nameof(dest));

		Destination = dest;
	}

	public override async void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		// don't create a vote during node jumps
		if (game.IsDoingNodeJump)
			return;

		// Run a unanimous vote to confirm before jumping to a node
		if (game.NetManager is BaseMPManager mpManager &&
			game.HumanPlayerCount > 1)
		{
			// Only one vote may run at a time; without a vote there is no jump.
			if (game.Gui.OngoingVotes.Count != 0)
				return;

			string? playerName = mpManager.TryGetPlayer(playerID, out var player) ? player.Name : Strings.GetText("Misc/Unknown");
			var commandID = mpManager.AllocGlobalVoteID(true);
			string appendedMessage = Strings.FormatText("CreativeMode/GotoNodeVoteFmt", playerName, Destination.Name);

			var voteResult = await VoteWindow.ShowVote(
				game,
				commandID,
				VoteWindow.VoteMode.Unanimous,
				appendedMessage,
				playerID
			);

			if (voteResult == VoteWindow.VoteResult.Failed)
			{
				return;
			}
		}

		// someone else may have jumped while the vote was being done
		if (game.IsDoingNodeJump)
			return;

		// Unpause and wait while game saving is blocked
		while (game.IsGameSavingBlocked)
		{
			// The sim is forced unpaused on every tick, because a blocked save can only clear
			// while the simulation advances.
			game.Sim.IsPaused = new MPValue<bool>(false);
			await game.NetManager.UntilTick();
		}

		await game.JumpToNode(Destination, false, null);
	}
}
