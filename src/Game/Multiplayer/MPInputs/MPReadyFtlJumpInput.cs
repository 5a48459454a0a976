using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

/// <summary>
/// A player is ready for the FTL jump to the confirmed destination. Once every human player is
/// ready, their ships jump.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ReadyFtlJump")]
internal class MPReadyFtlJumpInput : MPInput
{
	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		// A vote left over from a cleared destination or from a jump already under way counts for
		// nothing.
		if (game.DestinationMapNode.Confirmed == null || game.IsDoingNodeJump)
			return;

		game.PlayersReadyToJump.Add(playerID);
		// The ready set is cleared when the destination is cleared, which the jump does when it
		// ends.
		foreach (MessengerID humanPlayerID in game.HumanPlayersByID.Keys)
		{
			if (!game.PlayersReadyToJump.Contains(humanPlayerID))
				return;
		}
		game.DoHumanPlayersFtlJump();
	}
}
