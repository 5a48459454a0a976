/*
 * Handles a player leaving: it removes the human player by ID, marked as disconnected, then
 * notifies the sim mode and then the game mode, in that order.
 */
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "PlayerLeft")]
class MPPlayerLeftInput : MPInput
{
    public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
    {
        game.RemoveHumanPlayerIndex(playerID, disconnected: true);
        
        game.Sim.Mode.OnPlayerLeft(playerIndex, playerID);
        
        game.Mode.OnPlayerLeft(playerIndex, playerID);
    }
}
