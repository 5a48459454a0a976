/*
 * Clears formation fallbacks from a ship's confirmed commands: each command whose RevertToCommand
 * is a FollowCommand with IsFormation loses that fallback, once the sender is shown to command the
 * ship or force is set.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "MakeLeadShip")]
class MPMakeLeadShipInput : MPInput
{
    [Serialize]
    public Ship Ship { get; private set; }
    
    /// <summary>
    /// The constructor rejects null, so IsEmpty can only be true for an instance whose Ship was
    /// read back as null.
    /// </summary>
    public override bool IsEmpty => Ship == null;

    public MPMakeLeadShipInput(Ship ship)
    {
        if (ship == null)
        {
            throw new ArgumentNullException(nameof(ship));
        }
        
        Ship = ship;
    }

    public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
    {
        if (force || (Ship != null && Ship.Commands.CanExecuteCommandsFrom(playerIndex) && Ship.ExistsInSim(game.Sim)))
        {
            foreach (var command in Ship.Commands.ConfirmedCommands)
            {
                // Only formation follows are cleared; a non-formation FollowCommand or any other
                // revert command is kept.
                if (command.RevertToCommand is FollowCommand followCommand && followCommand.IsFormation)
                {
                    command.RevertToCommand = null;
                }
            }
        }
    }
}
