/*
 * Builds and steers a pending rotation command for each selected ship. On an update it copies the
 * ship's currently displayed move or follow command, or makes a new move command, and remembers
 * which displayed command each copy came from. The copy is rebuilt only when that displayed
 * command changes. It is then aimed at a ship or part under the cursor, or else at the minimap or
 * world mouse location. Holding the click re-aims it once the mouse has moved past a scaled pixel
 * threshold.
 */
using System.Runtime.CompilerServices;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Windows;
using static Halfling.App;

namespace Garvetix.Game.SelectionStates;

internal class RotateCommandState : BaseCommandState<Command>
{
    /// <summary>
    /// Maps each pending command to the displayed command it was copied from. The weak keys let an
    /// entry drop once its pending command is no longer referenced.
    /// </summary>
    private readonly ConditionalWeakTable<Command, Command> _correspondingCommands = new();

    public RotateCommandState(GameRoot game)
        : base(game)
    {
    }

    protected override void UpdatePendingCommand(Ship ship, ref Command command)
    {
        // Don't start manual adjustment until the user has release the click button, to avoid a misfire when e.g.
        // rotating a selected group of ships and the command gets attached to a new ship that happens to be under the
        // cursor.
        if (Inputs.General.UIEitherClick.WasDown)
            return;

        Command? curCommand;
        // Rebuild when there is no pending command, its source is unknown, or the ship now
        // displays a different command; otherwise the existing copy keeps being adjusted.
        if (command is null || !_correspondingCommands.TryGetValue(command, out curCommand) ||
            curCommand != ship.Commands.CurDisplayedCommand)
        {
            curCommand = ship.Commands.CurDisplayedCommand;
            // Only a valid move or follow command is copied; anything else falls back to a fresh
            // MoveCommand.
            if (curCommand is not MoveCommand and not BaseFollowCommand)
                curCommand = null;
            else if (!curCommand.IsValid())
                curCommand = null;
            command = curCommand?.Clone(ship.Commands.AllocLocalCommandID()) ??
                      new MoveCommand(ship, ship.Commands.AllocLocalCommandID(), null, null, false, false);
            // The displayed command is stored even when a fresh MoveCommand was made, so that
            // command is not recreated on every update while the same command stays displayed.
            _correspondingCommands.AddOrUpdate(command, ship.Commands.CurDisplayedCommand);
            command.AdjustingSince = Clock.Time;
        }

        switch (command)
        {
        case MoveCommand moveCommand:
            var rotationTarget = GetRotationTarget(ship);
            moveCommand.RotationTarget = rotationTarget;
            moveCommand.PointAt(rotationTarget?.WorldCenter ?? Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc);
            return;
        case BaseFollowCommand followCommand:
            var followTarget = GetRotationTarget(ship);
            // A target other than the one being followed makes the ship hold its angle relative to
            // that target.
            if (followTarget is not null && followTarget != followCommand.Target)
            {
                followCommand.RotationMode = FollowRotationMode.FollowAngleRelative;
                followCommand.RotationTarget = followTarget;
            }
            else
            {
                // Preserve whatever rotation mode we were already using, since targets will generally be attacked from
                // that direction rather than with the rotation stopped at the point we aimed toward.
                followCommand.RotationMode = ((BaseFollowCommand)curCommand!).RotationMode;
                followCommand.RotationTarget = null;
            }
            followCommand.PointAt(followTarget?.WorldCenter ?? Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc);
            return;
        }
    }

    protected override void HoldClickAdjustCommand(Command cmd, Vector2 worldMouseLoc, Vector2 screenMouseLoc,
        Vector2 originScreenMouseLoc)
    {
        switch (cmd)
        {
        case MoveCommand moveCommand:
            // Squared distances avoid a square root; only the threshold is squared, not the scale.
            // With a threshold of 10 and a scale of 2, the limit is 200, about 14.1 pixels.
            if (screenMouseLoc.DistanceSquaredTo(ref originScreenMouseLoc) >=
                moveCommand.Rules.RightClickAdjustPixelThreshold.Squared() * GuiRoot.GlobalUIScale)
            {
                moveCommand.PointAt(worldMouseLoc);
            }

            return;
        case BaseFollowCommand followCommand:
            if (screenMouseLoc.DistanceSquaredTo(ref originScreenMouseLoc) >=
                followCommand.Rules.RightClickAdjustPixelThreshold.Squared() * GuiRoot.GlobalUIScale)
            {
                followCommand.PointAt(worldMouseLoc);
            }

            return;
        }
    }

    private ITarget? GetRotationTarget(Ship sourceShip)
    {
        if (Inputs.Game.SelectParts)
        {
            var part = Sim.PlayerInput.GetPartUnderCursor();
            // A part of the rotating ship itself is never used as its own rotation target.
            return part?.Ship == sourceShip ? null : part;
        }

        // A command context from the GUI takes priority over the one under the world cursor.
        var ctx = Game.Gui.UICommandContext ?? Sim.PlayerInput.GetCommandContext(true);
        var ship = (ctx as CommandContext.ShipContext)?.Ship;
        return ship == null || ship == sourceShip ? null : ship;
    }

    protected override bool UseUpdateMode(Ship ship) => true;

    protected override bool SeparateMoveCommands() => false;

    protected override Cursor GetCursor() => Game.Gui.Rules.RotateCursor;

    /// <summary>
    /// The state also stays active while the rotate input is held, even if the base state would end
    /// it.
    /// </summary>
    protected override bool ShouldKeepStateActive() => base.ShouldKeepStateActive() || Inputs.Game.Rotate;
}
