/*
 * Adds drag editing on top of CommandWidget's press tracking. A press creates a clone of the
 * command as its AdjustmentCommand, and holding the press drives OnDragging. Release hands the
 * clone out through replacementCommand so the caller can swap it in. The press location is kept
 * between calls for the hooks.
 */
using Halfling.Geometry;

using Garvetix.Game.Multiplayer;
using Garvetix.Input;

namespace Garvetix.Ships.Commands;

internal abstract class DraggableCommandWidget : CommandWidget
{
    private Vector2 _startWorldMouseLoc;

    protected DraggableCommandWidget(CommandWidgetRules rules, Command command)
        : base(rules, command)
    {
    }

    public override bool Input(float pixelToWorldScale, Vector2 origin, Vector2 worldMouseLoc,
        ref Command replacementCommand, bool alreadyReacted)
    {
        // The state is captured before the base call updates it, so that a release can be detected
        // afterwards.
        bool wasMouseDown = IsMouseDown;
        bool result = base.Input(pixelToWorldScale, origin, worldMouseLoc, ref replacementCommand, alreadyReacted);
        if (IsMouseDown)
        {
            if (Inputs.General.UIClick.WasPressed)
            {
                // The clone gets a fresh local command ID; drag edits go to it while the original
                // command stays unchanged.
                Command.AdjustmentCommand = Command.Clone(Command.Ship.Commands.AllocLocalCommandID());
                _startWorldMouseLoc = worldMouseLoc;
                OnStartDragging(origin, worldMouseLoc);
            }
            else if (Command.AdjustmentCommand != null)
            {
                OnDragging(origin, _startWorldMouseLoc, worldMouseLoc);
                var adjustingCommand = Command.AdjustmentCommand;
                // The adjustment start time is set on the first drag frame only and kept on later
                // frames.
                adjustingCommand.AdjustingSince ??= Halfling.App.Clock.Time;
            }
        }
        else if (wasMouseDown && !IsMouseDown && Command.AdjustmentCommand != null)
        {
            // This also fires when the base call cleared the press because another widget reacted.
            // AdjustmentCommand is cleared so that the next press starts a new clone.
            OnEndDragging(origin, _startWorldMouseLoc, worldMouseLoc);
            replacementCommand = Command.AdjustmentCommand;
            Command.AdjustmentCommand = null;
        }
        return result;
    }

    protected virtual void OnStartDragging(Vector2 origin, Vector2 worldMouseLoc)
    {
    }

    protected virtual void OnDragging(Vector2 origin, Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
    {
    }

    protected virtual void OnEndDragging(Vector2 origin, Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
    {
    }
}
