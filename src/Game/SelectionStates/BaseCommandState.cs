/*
 * Serves as the base for selection states that issue one type of command to the selected ships.
 * While no click is held, each Input call rebuilds Sim.PlayerInput.PendingCommands, one entry per
 * commandable selected ship, through the subclass's UpdatePendingCommand. While a click is held,
 * those commands are adjusted from the drag. On release they are finalized and sent to the net
 * manager, either as a per-ship input for update-mode ships or batched into one enqueue input.
 * DrawUnderlay and DrawOverlay show each pending command, drawn after the ship's existing queue
 * when appending.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Windows;

namespace Garvetix.Game.SelectionStates
{
    abstract class BaseCommandState<TCommand> : BaseSelectionState
        where TCommand : Command
    {
        public override bool DisableMinimapClicking => true;

        /// <summary>
        /// The screen position where the current click began. A non-null value means a click is in
        /// progress, and RefreshCommands then stops rebuilding commands.
        /// </summary>
        Vector2? _screenMouseLocOnPress = null;

        /// <summary>
        /// Set after issuing while the keep-active condition holds; the state is then cleared as
        /// soon as that condition stops holding.
        /// </summary>
        bool _autoClearState = false;

        protected BaseCommandState(GameRoot game) : base(game)
        {

        }

        public override void OnSelected()
        {
            // Starts from an empty map, because entries are later cast one by one to TCommand.
            Sim.PlayerInput.PendingCommands.Clear();
            RefreshCommands();
        }

        public override void OnDeselected()
        {
            Sim.PlayerInput.PendingCommands.Clear();

            _screenMouseLocOnPress = null;
            _autoClearState = false;
        }

        public override void Input()
        {
            var cursor = GetCursor();
            if (cursor != null)
                Game.Cursor = cursor;

            // Refreshed every frame before the click checks; during a held click this only prunes
            // ships from the map.
            RefreshCommands();

            if (Inputs.General.UIEitherClick.WasPressed)
                _screenMouseLocOnPress = App.Mouse.Location;

            if (_screenMouseLocOnPress != null)
            {
                // While the click is held, each pending command is re-aimed from the drag, using
                // the minimap's world point when the cursor is over the minimap.
                if (Inputs.General.UIEitherClick)
                {
                    var worldMouseLoc = Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;

                    foreach (var cmd in Sim.PlayerInput.PendingCommands.Values)
                    {
                        HoldClickAdjustCommand((TCommand)cmd, worldMouseLoc, App.Mouse.Location, _screenMouseLocOnPress.Value);
                    }
                }
                else if (Inputs.General.UIEitherClick.WasReleased)
                {
                    MPEnqueueCommandsInput? queueCommandsInput = null;

                    if (Sim.PlayerInput.PendingCommands.Count > 0)
                    {
                        // Only the first command sent from this release gets replace mode true;
                        // every later one, in either branch, is sent with false.
                        var useReplaceCommandMode = true;

                        foreach (var cmd in Sim.PlayerInput.PendingCommands.Values)
                        {
                            var typedCmd = (TCommand)cmd;
                            // Each command is stamped with the release time before finalizing.
                            typedCmd.PlayerTimeGiven = App.Clock.Time;

                            FinalizeCommand(ref typedCmd);

                            // Commands that are invalid after finalizing, or whose ship does not
                            // accept the local player's commands, are dropped without an input.
                            if (typedCmd.IsValid() && typedCmd.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
                            {
                                if (UseUpdateMode(typedCmd.Ship))
                                {
                                    // Can't append commands. Update the current command.
                                    MPInput input;
                                    if (cmd.Ship.Commands.CurDisplayedCommand == null)
                                    {
                                        // Single player legacy madness. If we're in command mode, but the ship really has no commands,
                                        // it means the AI issued a command just now, before the update tick.
                                        input = new MPEnqueueCommandsInput(typedCmd, false, useReplaceCommandMode);
                                    }
                                    else
                                    {
                                        input = new MPReplaceCommandInput(cmd.Ship.Commands.CurDisplayedCommand, typedCmd, useReplaceCommandMode);
                                    }
                                    Game.NetManager.EnqueueInput(input);
                                    useReplaceCommandMode = false;
                                }
                                else
                                {
                                    // All non-update commands share one enqueue input, created on
                                    // first use; its append flag comes from the append-selection
                                    // input.
                                    queueCommandsInput ??= new MPEnqueueCommandsInput(Inputs.Game.AppendSelection, useReplaceCommandMode);
                                    queueCommandsInput.Commands.Add(typedCmd);
                                    useReplaceCommandMode = false;
                                }
                            }
                        }

                        if (queueCommandsInput != null)
                        {
                            // The XOR means a double-click release flips the arrival-matching
                            // setting. For example, with the setting on and no double-click, times
                            // are matched; with the setting on and a double-click, they are not.
                            if (Inputs.Game.CommandDoubleClick.WasReleased != Settings.EnableArrivalMatching)
                            {
                                queueCommandsInput.MatchArrivalTimes();
                            }

                            if (Inputs.Game.AppendSelection && Inputs.Game.CommandDoubleClick.WasReleased)
                            {
                                // When appending with a double-click, a removal input is enqueued
                                // ahead of the new batch.
                                Game.NetManager.EnqueueInput(queueCommandsInput.CreateRemovePreviousDoubleClickCommandsInput(true));
                            }

                            Game.NetManager.EnqueueInput(queueCommandsInput);
                        }

                        Sim.PlayerInput.PendingCommands.Clear();

                        // By default this holds while append-selection is down; the state then
                        // stays until the check further below fails.
                        if (ShouldKeepStateActive())
                        {
                            _autoClearState = true;
                        }
                        else
                        {
                            Game.Gui.StateSelectionManager.ClearSelected();
                        }
                    }

                    // Reset even when there were no pending commands, so the next press starts a
                    // new drag.
                    _screenMouseLocOnPress = null;
                }
            }

            // Checked every frame, so releasing the keep-active input after issuing leaves the
            // state.
            if (_autoClearState && !ShouldKeepStateActive())
            {
                Game.Gui.StateSelectionManager.ClearSelected();
            }
        }

        public override void NoInput()
        {
            var cursor = GetCursor();
            if (cursor != null)
                Game.Cursor = cursor;
            // Without input, pending commands and any half-finished click are discarded.
            Sim.PlayerInput.PendingCommands.Clear();
            _screenMouseLocOnPress = null;
        }

        public override void DrawUnderlay()
        {
            var uniformScale = Sim.Camera.UniformScale;
            var pixelToWorldScale = Sim.PixelToWorldScale;
            var worldMouseLoc = Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;

            foreach (var ship in Sim.PlayerInput.SelectedCommandExecutableShips)
            {
                if (Sim.PlayerInput.PendingCommands.TryGetValue(ship, out var pendingCmd) && pendingCmd.IsValid())
                {
                    // When appending to the queue, the existing commands are drawn first and the
                    // pending one starts at the end of the queue; otherwise it starts at the
                    // ship's center.
                    if (Inputs.Game.AppendSelection && !UseUpdateMode(ship))
                    {
                        ship.Commands.DrawCommandUnderlays(worldMouseLoc, uniformScale, pixelToWorldScale, false);
                        pendingCmd.DrawUnderlay(ship.Commands.NextDisplayedCommandOrigin, worldMouseLoc, Sim.Camera.UniformScale, pixelToWorldScale, widgetMode: false, isPending: true);
                    }
                    else
                    {
                        pendingCmd.DrawUnderlay(ship.WorldCenter, worldMouseLoc, Sim.Camera.UniformScale, pixelToWorldScale, widgetMode: false, isPending: true);
                    }

                }
                else
                {
                    // Ships without a valid pending command still show their current command
                    // queue.
                    ship.Commands.DrawCommandUnderlays(worldMouseLoc, uniformScale, pixelToWorldScale, false);
                }
            }
        }

        public override void DrawOverlay()
        {
            var uniformScale = Sim.Camera.UniformScale;
            var pixelToWorldScale = Sim.PixelToWorldScale;
            var worldMouseLoc = Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;

            foreach (var ship in Sim.PlayerInput.SelectedCommandExecutableShips)
            {
                if (Sim.PlayerInput.PendingCommands.TryGetValue(ship, out var pendingCmd) && pendingCmd.IsValid())
                {
                    if (Inputs.Game.AppendSelection && !UseUpdateMode(ship))
                    {
                        // Same choice as in DrawUnderlay, for the overlay layer.
                        ship.Commands.DrawCommandOverlays(worldMouseLoc, uniformScale, pixelToWorldScale, false);
                        pendingCmd.DrawOverlay(ship.Commands.NextDisplayedCommandOrigin, worldMouseLoc, Sim.Camera.UniformScale, pixelToWorldScale, widgetMode: false, isPending: true);
                    }
                    else
                    {
                        pendingCmd.DrawOverlay(ship.WorldCenter, worldMouseLoc, Sim.Camera.UniformScale, pixelToWorldScale, widgetMode: false, isPending: true);
                    }
                }
                else
                {
                    ship.Commands.DrawCommandOverlays(worldMouseLoc, uniformScale, pixelToWorldScale, false);
                }
            }
        }

        private void RefreshCommands()
        {
            // A ship shown as following in formation among the selected ships gets no command of
            // its own.
            bool _IsCommandable(Ship ship) => !ship.Commands.IsFollowingInFormationDisplayed(Sim.PlayerInput.SelectedCommandExecutableShips);

            // Removals are collected first because the dictionary cannot change while it is being
            // enumerated.
            using (var removeShips = TempList<Ship>.Alloc())
            {
                // Pending commands for ships we aren't telling to do stuff.
                foreach (var (ship, cmd) in Sim.PlayerInput.PendingCommands)
                {
                    if (!ship.IsSelected || !_IsCommandable(ship))
                        removeShips.Add(ship);
                }

                foreach (var removeShip in removeShips)
                {
                    Sim.PlayerInput.PendingCommands.Remove(removeShip);
                }

                // Commands are rebuilt only while no click is held, so a drag adjusts a fixed set
                // of commands.
                if (_screenMouseLocOnPress == null)
                {
                    foreach (var ship in Sim.PlayerInput.SelectedCommandExecutableShips)
                    {
                        if (!_IsCommandable(ship))
                            continue;

                        // Give each ship generic command.
                        TCommand? cmd = Sim.PlayerInput.PendingCommands.TryGetValue(ship, out var oldCmd) ? (TCommand)oldCmd : null;
                        // Receives the previous command, so the subclass can keep or replace it; a
                        // null result removes the entry.
                        UpdatePendingCommand(ship, ref cmd);

                        if (cmd != null)
                            Sim.PlayerInput.PendingCommands[ship] = cmd;
                        else
                            Sim.PlayerInput.PendingCommands.Remove(ship);
                    }

                    if (SeparateMoveCommands())
                    {
                        // Applied once after every ship has been updated, so it sees the full set
                        // of pending commands.
                        Command.SeparateCommands(Sim.PlayerInput.PendingCommands.Values, Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc);
                    }
                }
            }
        }

        // May be overridden to process UI-specific modifiers.
        protected virtual void HoldClickAdjustCommand(TCommand cmd, Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2 originScreenMouseLoc)
        {
            // By default the drag is passed straight to the command.
            cmd.HoldClickAdjust(worldMouseLoc, screenMouseLoc, originScreenMouseLoc);
        }

        // May be overridden to finalize UI-specific modifiers.
        protected virtual void FinalizeCommand(ref TCommand command)
        {

        }

        // Instead of enqueueing the command, may want to modify the currently playing command,
        // by using the single player update mode, or via the new MPReplaceCommandInput class.
        protected virtual bool UseUpdateMode(Ship ship) => false;

        /// <summary>
        /// Subclasses return false to skip Command.SeparateCommands.
        /// </summary>
        protected virtual bool SeparateMoveCommands() => true;

        protected virtual Cursor? GetCursor() => null;

        /// <summary>
        /// By default the state stays active while append-selection is held.
        /// </summary>
        protected virtual bool ShouldKeepStateActive() => Inputs.Game.AppendSelection;

        /// <summary>
        /// Called for each commandable ship on every refresh outside a click; setting command to
        /// null gives that ship no pending command.
        /// </summary>
        protected abstract void UpdatePendingCommand(Ship ship, ref TCommand command);
    }
}
