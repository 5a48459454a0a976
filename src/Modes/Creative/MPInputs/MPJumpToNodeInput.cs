using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui.Multiplayer;
using Garvetix.Ships.Commands;
using Garvetix.Localization;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Modes.Creative.MPInputs
{
	/// <summary>
	/// The serialized name keys this input type, so renaming it breaks matching between peers.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), SerialDerivedType("JumpToNode")]
	class MPJumpToNodeInput : MPInput
	{
		[Serialize]
		public MapNode Destination { get; private set; }


		public MPJumpToNodeInput(MapNode dest)
		{
			if(dest == null)
				throw new ArgumentNullException(nameof(dest));

			Destination = dest;
		}


		public override async void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// Prevent that new jumps are requested while the jump is still being processed.
			if(game.IsDoingNodeJump)
				return;

			// If this is a multi-player game, ask the players to vote on whether to jump.
			if(game.NetManager is BaseMPManager mpMgr && game.HumanPlayerCount > 1)
			{
				// Only one vote may run at a time; without a vote there is no jump.
				if(game.Gui.OngoingVotes.Count != 0)
					return;

				string name;
				if(mpMgr.TryGetPlayer(playerID, out MPPlayer? player))
					name = player.Name;
				else
					name = Strings.GetText("Misc/Unknown");

				var voteID = mpMgr.AllocGlobalVoteID(true);
				string question = Strings.FormatText("CreativeMode/GotoNodeVoteFmt", name, Destination.Name);
				var result = await VoteWindow.ShowVote(game, voteID, VoteWindow.VoteMode.Unanimous, question, playerID);
				if(result == VoteWindow.VoteResult.Failed)
				{
					// Vote failed, don't jump.
					return;
				}
			}

			// The vote awaits other players, so a jump may have started meanwhile; checking again
			// stops a second jump.
			if(game.IsDoingNodeJump)
				return;

			// Jumping waits while saving is blocked, keeping the sim unpaused and yielding one
			// tick per pass so the block can clear.
			while(game.IsGameSavingBlocked)
			{
				game.Sim.IsPaused = new MPValue<bool>(false);
				await game.NetManager!.UntilTick(1);
			}

			await game.JumpToNode(Destination, false, null);
		}
	}
}
