/*
 * Removes one command from a ship and can also auto-cancel the ship's resource jobs. Locally the
 * command is hidden at once. On Execute it is removed if the sender may command the ship or force
 * is set; otherwise it is shown again, undoing the local hide. ClearCommands builds a multi-input
 * holding one removal for each current command.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "RemoveCommand")]
class MPRemoveCommandInput : MPInput
{
    [Serialize]
    public Ship Ship {get; private set;}
    
    [Serialize]
    public CommandID CommandID {get; private set;}
    
    [Serialize]
    public bool AutoCancelSalvageJobs {get; private set;}

    public MPRemoveCommandInput(Ship ship, CommandID commandID, bool autoCancelSalvageJobs)
    {
        if (ship == null)
        {
            throw new ArgumentNullException(nameof(ship));
        }
        
        Ship = ship;
        CommandID = commandID;
        AutoCancelSalvageJobs = autoCancelSalvageJobs;
    }

    public MPRemoveCommandInput(Command command, bool autoCancelSalvageJobs)
    {
        if (command == null)
        {
            throw new ArgumentNullException(nameof(command));
        }
        
        Ship = command.Ship;
        CommandID = command.UniqueID;
        AutoCancelSalvageJobs = autoCancelSalvageJobs;
    }

    /// <summary>
    /// Takes the ship's commands at call time; a ship with no commands yields an empty
    /// MPMultiInput, which reports IsEmpty.
    /// </summary>
    public static MPInput ClearCommands(Ship ship, bool autoCancelSalvageJobs)
    {
        if (ship == null)
        {
            throw new ArgumentNullException(nameof(ship));
        }
        
        var multiInput = new MPMultiInput();
        
        foreach (var command in ship.Commands)
        {
            multiInput.SubInputs.Add(new MPRemoveCommandInput(command, autoCancelSalvageJobs));
        }

        return multiInput;
    }

    public override void ExecuteLocalImmediate(GameRoot game)
    {
        if (Ship != null && Ship.ExistsInSim(game.Sim))
        {
            var existingCommand = Ship.Commands[CommandID];
            
            if (existingCommand != null)
            {
                Ship.Commands.SetDisplayed(existingCommand, false);
            }
            
            if (AutoCancelSalvageJobs)
            {
                // Called with false here and with true in Execute once the removal is accepted.
                Ship.Resources.AutoCancelJobs(false);
            }
        }
    }

    public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
    {
        // Ship can be null only after deserialization, since both constructors reject null.
        if (Ship == null)
        {
            return;
        }
        
        if (force || (Ship.Commands.CanExecuteCommandsFrom(playerIndex) && Ship.ExistsInSim(game.Sim)))
        {
            var existingCommand = Ship.Commands[CommandID];
            
            if (existingCommand != null)
            {
                Ship.Commands.RemoveCommand(existingCommand);
            }

            if (AutoCancelSalvageJobs)
            {
                Ship.Resources.AutoCancelJobs(true);
            }
        }
        else
        {
            // The removal was rejected, so the command hidden by ExecuteLocalImmediate is made
            // visible again.
            var existingCommand = Ship.Commands[CommandID];
            
            if (existingCommand != null)
            {
                Ship.Commands.SetDisplayed(existingCommand, true);
            }
        }
    }
}
