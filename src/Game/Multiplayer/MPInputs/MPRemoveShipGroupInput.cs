/*
 * Removes a ship from one of the sending player's control groups, which ship metadata stores under
 * a key for each player. ExecuteLocalImmediate calls Execute directly with the local player, so
 * the change applies without waiting for the network.
 */
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "RemoveShipGroup")]
class MPRemoveShipGroupInput : MPInput
{
    [Serialize]
    public Ship Ship { get; private set; }
    
    [Serialize]
    public int Group { get; private set; }

    protected MPRemoveShipGroupInput()
    {
    }

    public MPRemoveShipGroupInput(Ship ship, int group)
    {
        Ship = ship;
        Group = group;
    }

    public override void ExecuteLocalImmediate(GameRoot game)
    {
        Execute(game, game.LocalPlayerIndex, game.NetManager.LocalPlayerID);
    }

    public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
    {
        if (Ship == null)
        {
            return;
        }

        // The key comes from the game mode for the sender's ID. If the ship has no group entry for
        // that key, nothing changes.
        var playerKey = game.Mode.GetMetadataPlayerKey(playerID);

        if (Ship.Metadata.ControlGroupsByPlayer.TryGetValue(playerKey, out var groups))
        {
            groups.Remove(Group);
        }
    }
}
