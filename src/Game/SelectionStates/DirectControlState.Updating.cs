#nullable enable
using System;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling;
using static Halfling.App;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Game.SelectionStates {
    partial class DirectControlState {
        /// <summary>
        /// Each fixed update, turns the held direct control keys, the cursor and the fire inputs
        /// into a direct control command for the single selected ship. A new command is sent only
        /// when one of its values differs from the command the ship already shows.
        /// </summary>
        private void OnFixedUpdate(object? sender, FixedUpdateEventArgs e) {
            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship != _prevShip) {
                _prevShip = ship;
                // A new ship gets a new focus node; with camera locking on, the view moves to it.
                _focus = ship != null ? new FocusNode(this, ship) : null!;
                if (ship != null && Settings.DirectControlLockCameraToShip)
                    Sim.Camera.ViewController.FocusOn(_focus, setFrameOfReference: true);
            }
            if (ship == null || !IsDirectControlActive || !ship.Commands.CanExecuteCommandsFromLocalPlayer)
                return;
            // The cursor counts only once it has left the GUI after the state was selected, so the
            // click on the direct control button does not turn or aim the ship.
            if (Inputs.WorldMouseInputEnabled)
                _hasMovedCursorOffUI = true;
            var worldMouseLoc = Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;
            var flags = GetFlags();
            var desiredRot = _hasMovedCursorOffUI ? GetDesiredRotation(ship, worldMouseLoc) : null;
            Vector2? aimAtShipLoc = Settings.DirectControlEnableWeapons && _hasMovedCursorOffUI ? ship.TransformPointFromWorld(worldMouseLoc) : null;
            var fireFlags = GetFireWeaponsFlags();
            var shipTarget = GetShipTarget(ship, worldMouseLoc);
            var aimAssistTargetLoc = GetAimAssistTarget(shipTarget, worldMouseLoc)?.Location;
            var fireOnlyWeapons = GetFireOnlyWeapons(ship);
            if (ship.Commands.CurDisplayedCommand is DirectControlCommand cur && cur.Flags == flags && cur.DesiredRotation == desiredRot &&
                cur.AimWeaponsAtShipLoc == aimAtShipLoc && cur.FireWeaponsFlags == fireFlags && cur.ShipTarget == shipTarget &&
                cur.AimAssistTargetLoc == aimAssistTargetLoc && ReferenceEquals(cur.FireOnlyWeapons, fireOnlyWeapons))
                return;
            var command = new DirectControlCommand(ship, ship.Commands.AllocLocalCommandID(), flags, desiredRot, aimAtShipLoc, fireFlags, fireOnlyWeapons!, shipTarget!, aimAssistTargetLoc);
            Game.NetManager.EnqueueInput(new MPEnqueueCommandsInput(command, false, false));
        }

        /// <summary>
        /// Before the camera updates, moves the focus node to the ship (ahead toward the cursor
        /// when the view follows it) and applies the camera settings of direct control.
        /// </summary>
        private void OnUpdateCamera(object? sender, UpdateEventArgs e) {
            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship == null || _focus == null || _focus.Ship != ship)
                return;
            var viewController = Sim.Camera.ViewController;
            var rules = viewController.Rules;
            // The screen cursor is smoothed, so the view does not jump with every mouse twitch.
            _smoothedScreenMouseLoc = Vector2.Lerp(_smoothedScreenMouseLoc, Mouse.Location, rules.DirectControlSmoothStrength * Clock.DeltaTime);
            var focusLoc = ship.WorldCenter;
            if (Settings.DirectControlViewFollowsCursor) {
                var smoothedWorldMouseLoc = Sim.Viewport.TransformScreenPointToWorld(_smoothedScreenMouseLoc);
                focusLoc += (smoothedWorldMouseLoc - focusLoc) * rules.DirectControlOffsetFactor;
            }
            _focus.WorldLocation = focusLoc;
            _focus.WorldRotation = ship.WorldRotation;
            if (Settings.DirectControlLockCameraToShip && !viewController.IsFocusedOn(_focus, true))
                viewController.FocusOn(_focus, setFrameOfReference: true);
            if (Settings.DirectControlAutoRotateView) {
                if (viewController.FrameOfRotation != ship)
                    viewController.SetFrameOfRotation(ship);
            }
            if (Settings.DirectControlAutoZoomView) {
                // The view is fitted to the ship only once the zoom strays out of the dead zone
                // around the fitted zoom, so small size changes do not keep the zoom moving.
                float fitScale = viewController.GetZoomToFitFRScale(ship.WorldBoundingRadius * 2f * rules.DirectControlZoomFactor);
                if (Mathx.Abs(viewController.FRTargetZoomScale / fitScale - 1f) > rules.DirectControlZoomDeadZone)
                    viewController.FRTargetZoomScale = Mathx.Clamp(fitScale, viewController.FRMinZoomScale, viewController.FRMaxZoomScale);
            }
        }
    }
}
