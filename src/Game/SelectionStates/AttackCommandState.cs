/*
 * Handles the attack-command input state. For each selected ship it builds a pending AttackCommand
 * aimed at the ship under the cursor. If there is no valid target there, it clones the ship's
 * current attack command so that dragging can re-aim it. The base class calls UpdatePendingCommand
 * on each refresh and HoldClickAdjustCommand while the click is held, and the
 * _adjustingCurrentCommand flag tells both which of the two modes produced the pending command.
 * DrawUnderlay draws a ring around each distinct visible target in the enemy color.
 */
using System.Linq;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Pooling;
using Halfling.Windows;

namespace Garvetix.Game.SelectionStates
{
    class AttackCommandState : BaseCommandState<AttackCommand>
    {
        /// <summary>
        /// True when the pending command is a clone of the ship's current attack command rather
        /// than a new one. Switching mode in either direction replaces the command.
        /// </summary>
        bool _adjustingCurrentCommand = false;

        public AttackCommandState(GameRoot game) : base(game)
        {
        }

        public override void DrawUnderlay()
        {
            base.DrawUnderlay();

            // A set, so a target shared by several selected ships is drawn only once.
            using (var targetShips = TempHashSet<Ship>.Alloc())
            {
                foreach (var sourceShip in Sim.PlayerInput.SelectedShips)
                {
                    var targetShip = GetTargetShip(sourceShip);
                    if (targetShip != null)
                    {
                        targetShips.Add(targetShip);
                    }
                }

                foreach (var ship in targetShips)
                {
                    // Targets the local player cannot see get no ring.
                    if (!ship.IsWithinSightOfLocalPlayer)
                        continue;

                    float radius = ship.GetWorldBoundingRadius(1.5f);
                    CircleRendererCache.Draw(Sim.Rules.SimGui.TentativeAttackCommandCircle, ship.WorldCenter, radius, Sim.Camera.UniformScale, Settings.GetCurrentEnemyColor());
                }
            }
        }

        protected override void UpdatePendingCommand(Ship ship, ref AttackCommand command)
        {
            // The XOR flips the setting while the invert input is held. For example, with
            // avoidance enabled and the input down, the result is false.
            var invertCollisionAvoidance = Inputs.Game.InvertCollisionAvoidance ^ Settings.EnableCollisionAvoidance;

            var targetShip = GetTargetShip(ship);
            if (targetShip != null)
            {
                // If a command already exists for this target, don't re-create it,
                // just in case there were parameters originating from the old command we want to keep.
                if (command == null || command.Target != targetShip || _adjustingCurrentCommand)
                {
                    command = new AttackCommand(ship, ship.Commands.AllocLocalCommandID(), targetShip, false, false, false);
                    // Clearing the flag here means that pointing at a new target always ends clone
                    // mode.
                    _adjustingCurrentCommand = false;
                }
                command.CollisionAvoidance = invertCollisionAvoidance;
            }
            else
            {
                var curAttackCmd = ship.Commands.CurDisplayedCommand as AttackCommand;
                if (curAttackCmd != null && curAttackCmd.IsValid())
                {
                    // Clones only on entering adjust mode, so later refreshes keep adjusting the
                    // same clone instead of restarting from the current command.
                    if (command == null || !_adjustingCurrentCommand)
                    {
                        // Clone the command so we can adjust it.
                        command = (AttackCommand)curAttackCmd.Clone(ship.Commands.AllocLocalCommandID());
                        _adjustingCurrentCommand = true;
                    }

                    // Re-aims the clone from the cursor, passing the target's screen position as
                    // the drag origin.
                    command.HoldClickAdjust(
                        Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc,
                        App.Mouse.Location,
                        Sim.Viewport.TransformScreenPointFromWorld(command.Target!.WorldCenter));

                    command.CollisionAvoidance = invertCollisionAvoidance;
                }
                else
                {
                    // There is no target and no valid current attack, so the base class drops this
                    // ship's pending entry.
                    command = null;
                }
            }
        }

        protected override bool UseUpdateMode(Ship ship)
        {
            var curAttackCmd = ship.Commands.CurDisplayedCommand as AttackCommand;
            // A valid current attack puts the ship in update mode, so the base class sends a
            // replace input for it instead of queueing a new command.
            return curAttackCmd != null && curAttackCmd.IsValid();
        }

        protected override void HoldClickAdjustCommand(AttackCommand cmd, Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2 originScreenMouseLoc)
        {
            if (_adjustingCurrentCommand)
            {
                // Acts only past the drag threshold, scaled by the UI scale. For example, a 10 px
                // threshold at scale 2 needs 20 px, compared squared as 400, before PointAt is
                // used.
                if (screenMouseLoc.DistanceSquaredTo(ref originScreenMouseLoc) >= (cmd.Rules.RightClickAdjustPixelThreshold * GuiRoot.GlobalUIScale).Squared())
                {
                    // Use point-at so the target ship doesn't move after finalizing.
                    cmd.PointAt(Sim.WorldMouseLoc);
                }
            }
            else
            {
                base.HoldClickAdjustCommand(cmd, worldMouseLoc, screenMouseLoc, originScreenMouseLoc);
            }
        }

        /// <summary>
        /// Takes the ship from the GUI's command context, or from the simulation's if the GUI has
        /// none. Returns null when there is no ship, when it is the source ship itself, or when the
        /// source cannot attack it.
        /// </summary>
        private Ship? GetTargetShip(Ship sourceShip)
        {
            var commandContext = Game.Gui.UICommandContext ?? Sim.PlayerInput.GetCommandContext();
            var targetShip = (commandContext as CommandContext.ShipContext)?.Ship;
            if (targetShip == null || targetShip == sourceShip || !targetShip.CanBeAttackedBy(sourceShip, false))
                return null;
            return targetShip;
        }

        protected override Cursor? GetCursor()
        {
            return Game.Gui.Rules.AttackCursor;
        }

        protected override bool ShouldKeepStateActive()
        {
            // Holding the attack input also keeps the state active after the commands are issued.
            return base.ShouldKeepStateActive() || Inputs.Game.Attack;
        }
    }
}
