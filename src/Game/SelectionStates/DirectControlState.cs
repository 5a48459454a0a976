/*
 * Runs the direct-control selection state, where the player steers one selected ship with movement
 * keys and aims with the mouse. OnSelected subscribes the fixed-update, camera, focus-change and
 * hotkey handlers and OnDeselected removes the same four, clears the stored rotation offset and
 * target, and queues removal of this player's direct-control commands. Each frame Input updates
 * the cursor and the locked ("hard") target, and the draw methods show target circles and part
 * overlays. The helpers turn held keys, the cursor and the selected parts into movement flags, a
 * desired heading, fire-group bits and a weapon filter. A nested scene node serves as a camera
 * focus and frame of reference that is only valid while this state is selected.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Overlays;
using Halfling;
using static Halfling.App;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Scene2D;
using static Halfling.Access;

namespace Garvetix.Game.SelectionStates {
    partial class DirectControlState : BaseSelectionState {
        /// <summary>
        /// Starts as null! and is null-checked in OnCameraFocusChanged, so it may be unset when
        /// focus changes.
        /// </summary>
        private FocusNode _focus = null!;
        private Ship? _prevShip;
        /// <summary>
        /// Angle between the cursor direction and the ship's rotation, captured in
        /// GetDesiredRotation and then kept as the heading offset.
        /// </summary>
        private Direction? _rotOffset;
        /// <summary>
        /// Ship that _rotOffset belongs to; switching ships resets the offset.
        /// </summary>
        private ObjectID _rotOffsetShipID;
        /// <summary>
        /// Tri-state: null waits until the rotate keys are released, false means idle, true means
        /// capture a new offset once the ship has nearly stopped spinning.
        /// </summary>
        private bool? _setRotOffset;
        private Vector2 _smoothedScreenMouseLoc;
        /// <summary>
        /// Target locked with the lock-target input; it overrides the target nearest the cursor
        /// until released or culled.
        /// </summary>
        private Ship? _hardTarget;
        private bool _hasMovedCursorOffUI;
        public bool IsDirectControlActive {
            // False only while the part-selection input is held and the view is being
            // focus-dragged.
            get { return !IsTempDisabled || !Inputs.View.DragFocus; }
        }
        public bool IsDirectControlInputPressed {
            get { return Inputs.Game.DirectControlRotateLeft || Inputs.Game.DirectControlRotateRight || Inputs.Game.DirectControlForward || Inputs.Game.DirectControlReverse || Inputs.Game.DirectControlStrafeRight || Inputs.Game.DirectControlStrafeLeft; }
        }
        public override bool DisablePanUsingKeys {
            // Key panning is blocked only while a movement key is held, so the keys pan normally
            // when the ship is idle.
            get { return IsDirectControlActive && IsDirectControlInputPressed; }
        }
        public override bool DisablePanUsingMouse {
            get { return IsDirectControlActive && Settings.DirectControlLockCameraToShip; }
        }
        public override bool DisableRotateUsingKeys {
            // Key rotation is also blocked whenever auto-rotate-view is on, even with no movement
            // key held.
            get { return IsDirectControlActive && (IsDirectControlInputPressed || Settings.DirectControlAutoRotateView); }
        }
        public override bool DisableSplitShipSelection {
            get { return true; }
        }
        public override bool AllowShipSelectionHotkeys {
            get { return true; }
        }
        public override bool AllowPartSelectionHotkeys {
            get { return true; }
        }
        public override bool AllowStandardMiniviewInteraction {
            get { return true; }
        }
        public override bool IsTempDisabled => Inputs.Game.SelectParts;
        public DirectControlState(GameRoot game)
            : base(game) {
        }
        public override void OnSelected() {
            Sim.BeforeFixedUpdate += OnFixedUpdate;
            Sim.Camera.ViewController.BeforeUpdate += OnUpdateCamera;
            Sim.Camera.ViewController.FocusChanged += OnCameraFocusChanged;
            Sim.BeforeInput += OnHandleHotkeys;
            // Seeds the smoothed cursor with the current position so smoothing does not start from
            // a stale location.
            _smoothedScreenMouseLoc = Mouse.Location;
            _hasMovedCursorOffUI = false;
            // With the lock setting off, the camera still gets one initial focus on the ship; with
            // it on, OnCameraFocusChanged holds focus on _focus.
            if (!Settings.DirectControlLockCameraToShip) {
                var ship = Sim.PlayerInput.GetSingleSelectedShip();
                if (ship != null) {
                    Sim.Camera.ViewController.FocusOn(ship);
                }
            }
            // Runs the fixed-update handler once now instead of waiting for the next
            // BeforeFixedUpdate.
            OnFixedUpdate(null, null!);
        }
        public override void OnDeselected() {
            Sim.BeforeFixedUpdate -= OnFixedUpdate;
            Sim.Camera.ViewController.BeforeUpdate -= OnUpdateCamera;
            Sim.Camera.ViewController.FocusChanged -= OnCameraFocusChanged;
            Sim.BeforeInput -= OnHandleHotkeys;
            // Clearing the offset state and the hard target means a later OnSelected starts with
            // no stale heading or lock.
            _rotOffset = null;
            _rotOffsetShipID = default;
            _setRotOffset = null;
            _hardTarget = null;
            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship != null) {
                Sim.Camera.ViewController.FocusOn(ship);
            }
            // Drops any ship-relative camera rotation so the camera goes back to world
            // orientation.
            Sim.Camera.ViewController.SetFrameOfRotation(null);
            CancelAllDirectControlCommands();
        }
        public override void Input() {
            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship == null)
                return;
            if (Settings.DirectControlEnableWeapons) {
                Game.Cursor = Game.Gui.Rules.DirectControlAimCursor;
            }
            else {
                Game.Cursor = Game.Gui.Rules.DirectControlAimDisabledCursor;
            }
            // With weapons off, the command input falls back to normal weapon targeting for the
            // context part, but only when that part's ship defaults to attacking.
            if (!Settings.DirectControlEnableWeapons && Inputs.Game.Command.WasPressed) {
                var part = (Sim.PlayerInput.GetCommandContext() as CommandContext.PartContext)?.Part;
                if (part != null && part.Ship.DefaultToAttack)
                    Sim.PlayerInput.HandleWeaponTargetContextClicked(part, Inputs.Game.AppendSelection);
            }
            // Culling first means the lock toggle below never treats a dead or hidden target as
            // still locked.
            CullHardTarget();
            // Toggle: a held lock is released, otherwise the ship nearest the cursor is locked;
            // the sound plays only when the lock actually changes.
            if (Inputs.Game.DirectControlLockTarget.WasPressed) {
                if (_hardTarget != null) {
                    _hardTarget = null;
                    Audio.Play(Game.Rules.GameGui.DirectControlHardTargetSound, AudioGroups.Interface, false);
                }
                else {
                    _hardTarget = GetClosestPotentialShipTarget(ship, Sim.WorldMouseLoc);
                    if (_hardTarget != null)
                        Audio.Play(Game.Rules.GameGui.DirectControlHardTargetSound, AudioGroups.Interface, false);
                }
                // Pushes the new target into the ship's command right away rather than on the next
                // tick.
                OnFixedUpdate(null, null!);
            }
        }
        /// <inheritdoc />
        public override void DrawUnderlay() {
            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship == null)
                return;
            if (Settings.DirectControlShowWeaponCoverage) {
                var command = ship.Commands.CurDisplayedCommand as DirectControlCommand;
                command?.DrawWeaponCoverage();
            }
            // A hard target is always drawn in the enemy color, and the early return hides the
            // soft circle while a lock is held.
            if (_hardTarget != null) {
                float boundingRadius = _hardTarget.GetWorldBoundingRadius(1.5f);
                CircleRendererCache.Draw(Game.Rules.GameGui.DirectControlHardTargetCircle, _hardTarget.WorldCenter, boundingRadius, Sim.Camera.UniformScale, new Halfling.Graphics.Color?(Settings.GetCurrentEnemyColor()));
                return;
            }
            var closestPotentialShipTarget = GetClosestPotentialShipTarget(ship, Sim.WorldMouseLoc);
            if (closestPotentialShipTarget != null) {
                float boundingRadius = closestPotentialShipTarget.GetWorldBoundingRadius(1.5f);
                // The soft circle is enemy-colored only if our ship can damage the candidate,
                // otherwise neutral.
                var circleColor = closestPotentialShipTarget.CanBeDamagedBy(ship, null) ? Settings.GetCurrentEnemyColor() : Settings.GetCurrentNeutralColor();
                CircleRendererCache.Draw(Game.Rules.GameGui.DirectControlSoftTargetCircle, closestPotentialShipTarget.WorldCenter, boundingRadius, Sim.Camera.UniformScale, new Halfling.Graphics.Color?(circleColor));
            }
        }
        /// <inheritdoc />
        public override void DrawOverlay() {
            // With weapons on, the part under the cursor gets status bars and an optional tooltip;
            // with them off, the normal weapon-target overlays are drawn instead.
            if (Settings.DirectControlEnableWeapons) {
                var partUnderCursor = Sim.PlayerInput.GetPartUnderCursor();
                if (partUnderCursor != null) {
                    Sim.Overlays.DrawStatusBarsFor(partUnderCursor);
                    if (Settings.PartToolTips)
                        Game.Gui.SetGameObjectForToolTip(partUnderCursor);
                }
            }
            else {
                Sim.Overlays.DrawWeaponTargetOverlays(Sim.Camera.WorldUniformScale);
                var contextPart = (Sim.PlayerInput.GetCommandContext() as CommandContext.PartContext)?.Part;
                if (contextPart != null)
                    Sim.Overlays.DrawWeaponTargetContextOverlay(contextPart, false, true, true);
            }
        }
        private void OnCameraFocusChanged(object? sender, EventArgs e) {
            // Refocuses only when locking is on and the camera already has focus targets, so an
            // empty focus list is left alone.
            if (_focus != null && Settings.DirectControlLockCameraToShip && Sim.Camera.ViewController.FocusTargets.Count > 0 && !Sim.Camera.ViewController.IsFocusedOn(_focus, true))
                Sim.Camera.ViewController.FocusOn(_focus);
        }
        /// <summary>
        /// Follows the controlled ship in the scene; every validity check returns the owning
        /// state's IsSelected, so deselecting the state makes the camera drop this node and cancel
        /// the frame of reference.
        /// </summary>
        private class FocusNode : SceneNode, IFocusTarget, IFrameOfReference {
            private readonly DirectControlState _dcs;
            public Ship Ship { get; }
            Vector2 IFocusTarget.WorldCenter => base.WorldLocation;
            /// <summary>
            /// A ship with no physics body reports zero velocity.
            /// </summary>
            Vector2 IFocusTarget.WorldVelocity => (Ship.Physics.Body?.LinearVelocity ?? Vector2.Zero);
            bool IFocusTarget.IsSignificant => _dcs.IsSelected;
            bool IFrameOfReference.IsSignificant => _dcs.IsSelected;
            bool IFrameOfReference.AllowZoomAtCursor => false;
            /// <summary>
            /// Selection rectangles use the ship's own frame rather than this node's.
            /// </summary>
            IFrameOfReference IFrameOfReference.SelectionRectFrameOfReference => Ship;
            /// <exception cref="ArgumentNullException">dcs is <see langword="null"/>.</exception>
            /// <exception cref="ArgumentNullException">ship is <see langword="null"/>.</exception>
            public FocusNode(DirectControlState dcs, Ship ship)
                : base("unnamed node") {
                if (dcs == null)
                    throw new ArgumentNullException("dcs");
                if (ship == null)
                    throw new ArgumentNullException("ship");
                _dcs = dcs;
                Ship = ship;
            }
            bool IFocusTarget.ExistsInScene(SceneRoot scene) => _dcs.IsSelected;
            bool IFrameOfReference.ExistsInScene(SceneRoot scene) => _dcs.IsSelected;
            bool IFrameOfReference.ShouldCancel(BaseViewController viewController) => !_dcs.IsSelected;
            Vector2 IFrameOfReference.GetVelocityAtWorldPoint(Vector2 point) {
                return (Ship.Physics.Body?.LinearVelocity ?? Vector2.Zero);
            }
            /// <summary>
            /// Forwards subscriptions to the scene node's transform event so frame-of-reference
            /// listeners follow the node's movement.
            /// </summary>
            event EventHandler<EventArgs>? IFrameOfReference.WorldTransformChanged {
                add {
                    base.WorldTransformChanged += value;
                }
                remove {
                    base.WorldTransformChanged -= value;
                }
            }
            Direction IFrameOfReference.Rotation => base.Rotation;
            Vector2 IFrameOfReference.TransformPointToWorld(Vector2 point) => base.TransformPointToWorld(point);
            Vector2 IFrameOfReference.TransformPointFromWorld(Vector2 point) => base.TransformPointFromWorld(point);
            Vector2 IFrameOfReference.TransformOffsetToWorld(Vector2 offset) => base.TransformOffsetToWorld(offset);
            Vector2 IFrameOfReference.TransformOffsetFromWorld(Vector2 offset) => base.TransformOffsetFromWorld(offset);
            T IFrameOfReference.TransformShapeToWorld<T>(T shape) => base.TransformShapeToWorld(shape);
            T IFrameOfReference.TransformShapeFromWorld<T>(T shape) => base.TransformShapeFromWorld(shape);
            float IFrameOfReference.TransformScaleToWorld(float scale) => base.TransformScaleToWorld(scale);
            float IFrameOfReference.TransformScaleFromWorld(float scale) => base.TransformScaleFromWorld(scale);
        }
        private Ship? GetClosestPotentialShipTarget(Ship ourShip, Vector2 worldMouseLoc) {
            // Candidates exclude our own ship and any ship that does not default to attack or is
            // out of the local player's sight.
            var (ship, num) = Sim.Ships.GetClosest(worldMouseLoc, s => s != ourShip && s.DefaultToAttack && s.IsWithinSightOfLocalPlayer);
            // The cutoff scales with camera zoom: a limit of 50 at UniformScale 2 rejects anything
            // farther than 100 world units.
            return num > Game.Rules.GameGui.DirectControlMaxTargetDistance * Sim.Camera.UniformScale ? null : ship;
        }
        /// <summary>
        /// The hard target wins as-is; the soft candidate is dropped if it is junk or our ship
        /// cannot damage it.
        /// </summary>
        private Ship? GetShipTarget(Ship ourShip, Vector2 worldMouseLoc) {
            CullHardTarget();
            if (_hardTarget != null)
                return _hardTarget;
            var closestPotentialShipTarget = GetClosestPotentialShipTarget(ourShip, worldMouseLoc);
            if (closestPotentialShipTarget != null && (closestPotentialShipTarget.IsJunk || !closestPotentialShipTarget.CanBeDamagedBy(ourShip, null)))
                closestPotentialShipTarget = null;
            return closestPotentialShipTarget;
        }
        private static Part? GetAimAssistTarget(Ship? shipTarget, Vector2 worldMouseLoc) {
            // Aim assist picks the visible part of the target nearest the cursor, and only when
            // both weapons and aim assist are on and a target exists.
            return Settings.DirectControlEnableWeapons && Settings.DirectControlAimAssist && (shipTarget != null) ? shipTarget.Parts.FindClosestToWorldPoint(worldMouseLoc, p => p.IsWithinSightOfLocalPlayer) : null;
        }
        private void CullHardTarget() {
            // Drops the lock when the ship has left the sim, can no longer be attacked by the
            // local player, or is out of sight.
            if (_hardTarget != null && (!_hardTarget.ExistsInSim(Sim) || !_hardTarget.CanBeAttackedByLocalPlayer || !_hardTarget.IsWithinSightOfLocalPlayer))
                _hardTarget = null;
        }
        private static DirectControlFlags GetFlags() {
            var flags = default(DirectControlFlags);
            if (Inputs.Game.DirectControlForward)
                flags |= DirectControlFlags.Forward;
            if (Inputs.Game.DirectControlReverse)
                flags |= DirectControlFlags.Reverse;
            if (Inputs.Game.DirectControlStrafeLeft)
                flags |= DirectControlFlags.StrafeLeft;
            if (Inputs.Game.DirectControlStrafeRight)
                flags |= DirectControlFlags.StrafeRight;
            if (Inputs.Game.DirectControlRotateLeft)
                flags |= DirectControlFlags.RotateLeft;
            if (Inputs.Game.DirectControlRotateRight)
                flags |= DirectControlFlags.RotateRight;
            // The brake key inverts the setting: with auto-brake on, holding brake clears the
            // flag; with it off, holding brake sets it.
            if (Settings.DirectControlAutoBrake != Inputs.Game.DirectControlBrake)
                flags |= DirectControlFlags.AutoBrake;
            return flags;
        }
        private Direction? GetDesiredRotation(Ship ship, Vector2 worldMouseLoc) {
            // A different ship or auto-face turned off resets the capture state, and with
            // auto-face off no heading is returned.
            if (ship.UniqueID != _rotOffsetShipID || !Settings.DirectControlAutoFaceCursor) {
                _rotOffset = null;
                _rotOffsetShipID = ship.UniqueID;
                _setRotOffset = null;
                if (!Settings.DirectControlAutoFaceCursor)
                    return null;
            }
            // After a reset, capture stays disabled until both rotate keys are up, so a key
            // already held when switching ships does not count.
            if (_setRotOffset == null) {
                if (!Inputs.Game.DirectControlRotateLeft && !Inputs.Game.DirectControlRotateRight)
                    _setRotOffset = false;
            }
            else if (Inputs.Game.DirectControlRotateLeft || Inputs.Game.DirectControlRotateRight)
                _setRotOffset = true;
            var direction = ship.WorldCenter.DirectionTo(worldMouseLoc);
            // While a rotate key is held the flag stays true, and the offset is retaken each time
            // angular speed drops below 10 degrees per unit time.
            if (_setRotOffset == true && Mathx.Abs(ship.Physics.Body.AngularVelocity) < (float)Angle.FromDegrees(10f)) {
                _rotOffset = direction - (float)ship.Rotation;
                _setRotOffset = false;
            }
            // Example: cursor at 90 degrees and a stored offset of 30 gives a desired rotation of
            // 60; with no offset, the ship's FlightDirection is used as the offset.
            return direction - (float)(_rotOffset ?? ship.FlightDirection);
        }
        private int GetFireWeaponsFlags() {
            // Returns 0 when the GUI consumed input this frame or weapons are disabled.
            if (Game.Gui.Reacted || !Settings.DirectControlEnableWeapons)
                return 0;
            var fireFlags = 0;
            for (int index = 0; index < Inputs.Game.DirectControlFireWeapons.Length; ++index) {
                if (Inputs.Game.DirectControlFireWeapons[index])
                    fireFlags |= 1 << index;
            }
            return fireFlags;
        }
        private HashSet<IntVector2>? GetFireOnlyWeapons(Ship ship) {
            // Null is returned when no parts are selected, while an empty set is returned when
            // selected parts exist but none are weapons on this ship.
            if (Sim.PlayerInput.SelectedParts.Count == 0)
                return null;
            // Pooled set; returned to the caller unless it matches the current command's set.
            var tempHashSet = TempHashSet<IntVector2>.Alloc();
            foreach (var selectedPart in Sim.PlayerInput.SelectedParts) {
                if (selectedPart.Ship == ship && Weapon.HasOnPart(selectedPart))
                    tempHashSet.Add(selectedPart.Location);
            }
            // If the selection matches the running command's filter, the temp set is disposed and
            // the command's own set instance is returned.
            if (ship.Commands.CurDisplayedCommand is DirectControlCommand curDisplayedCommand && curDisplayedCommand.FireOnlyWeapons != null && tempHashSet.SetEquals(curDisplayedCommand.FireOnlyWeapons)) {
                tempHashSet.Dispose();
                return (HashSet<IntVector2>)curDisplayedCommand.FireOnlyWeapons;
            }
            return tempHashSet;
        }
        private void CancelAllDirectControlCommands() {
            var inputs = new MPMultiInput();
            // Only ships that accept local-player commands and currently show a direct-control
            // command issued by this player get a clear.
            foreach (var ship in Sim.Ships.LocalPlayerShips.Where(s => s.Commands.CanExecuteCommandsFromLocalPlayer)) {
                if (ship.Commands.CurDisplayedCommand is DirectControlCommand curDisplayedCommand && curDisplayedCommand.UniqueID.PlayerID == Game.NetManager.LocalPlayerID)
                    inputs.SubInputs.Add(MPRemoveCommandInput.ClearCommands(ship, true));
            }
            // All clears travel as one batched input, which is enqueued even when it holds no
            // clears.
            Game.NetManager.EnqueueInput(inputs);
        }
        /// <summary>
        /// Static because it only flips global settings, which stay changed after the state is
        /// left.
        /// </summary>
        private static void OnHandleHotkeys(object? sender, InputEventArgs inputEventArgs) {
            if (Garvetix.Input.Inputs.Game.DirectControlToggleWeapons.WasPressed)
                Settings.DirectControlEnableWeapons = !Settings.DirectControlEnableWeapons;
            if (Garvetix.Input.Inputs.Game.DirectControlToggleFaceCursor.WasPressed)
                Settings.DirectControlAutoFaceCursor = !Settings.DirectControlAutoFaceCursor;
        }
    }
}
