/*
 * Lets the player give weapons an explicit target by clicking in the world. On each update before
 * input, the button shows itself when a selected targeter is on a commandable ship and enables
 * itself when one is usable. It also toggles its selection when the rules' hotkey is pressed.
 * While the button is selected, its nested selection state does the work: each input step it finds
 * the part or ship under the cursor through GetTarget and sets the cursor. On click release it
 * enqueues one MPEnqueueTargetsInput, with a WeaponTarget for each weapon of each usable targeter
 * that may hit that target. DrawOverlay draws the tentative target marker and optional lines from
 * each targeter.
 */
using System;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Input;
using Halfling.Pooling;
using Garvetix.Simulation.Overlays;

namespace Garvetix.Game.Gui;

/// <summary>
/// Command button that enters a targeting mode for one targeter ID: while it is selected, clicking
/// a ship or part gives it as the explicit target of the weapons of the targeters on the selected
/// parts, or on the selected ships when no parts are selected. The button shares the GUI's state
/// selection, so selecting another state leaves the mode.
/// </summary>
internal class PartTargeterButton : ToggledImageButton
{
    public GameRoot Game { get; }
    public SimRoot Sim => Game.Sim;

    public PartTargeterGuiRules Rules { get; }

    /// <summary>
    /// The targeting mode, registered for this button in GameGui.SelectionStates.
    /// </summary>
    public ISelectionState SelectionState { get; }

    public PartTargeterButton(BaseCommandCard commandCard, PartTargeterGuiRules rules)
        : base(rules.ButtonSprite, ShipGui.SHIP_COMMAND_SWITCH)
    {
        if (commandCard == null)
            throw new ArgumentNullException(nameof(commandCard));
        Game = commandCard.Game;
        Rules = rules ?? throw new ArgumentNullException(nameof(rules));
        TextProvider = rules.ButtonTextKey;
        ToolTips.TextProvider = rules.ButtonToolTipKey;
        StateNormalTextRenderer.XmlFormatting = true;
        StateHighlightedTextRenderer.XmlFormatting = true;
        StatePressedTextRenderer.XmlFormatting = true;
        StateDisabledTextRenderer.XmlFormatting = true;
        UserData = rules.SortOrder;
        // Clicking the selected button again deselects it, and it is also deselected when it is
        // deactivated, so the mode can be left either way.
        SelectionController.EnableDeselect = true;
        SelectionController.DeselectWhenDeactivated = true;
        // The state holds a reference back to this button and reads its rules and the selected
        // targeters on every call, so it follows selection changes while the mode is active.
        SelectionState = new PartTargeterState(this);
        commandCard.BeforeInputWhileActive(OnUpdatingUIState);
    }

    /// <summary>
    /// Selected parts take precedence: if any part is selected, only their targeters with this ID
    /// are used and parts without one are skipped; otherwise every matching targeter on each
    /// selected ship is appended. The list is only appended to, so callers pass a fresh one.
    /// </summary>
    private void GetTargeters(TempList<PartUITargeter> targeters)
    {
        if (Sim.PlayerInput.SelectedParts.Count > 0)
        {
            foreach (Part part in Sim.PlayerInput.SelectedParts)
            {
                PartUITargeter targeter = PartUITargeter.GetOnPart(part, Rules.TargeterID);
                if (targeter != null)
                    targeters.Add(targeter);
            }
        }
        else
        {
            foreach (Ship ship in Sim.PlayerInput.SelectedShips)
                PartUITargeter.GetAllOnShip(ship, Rules.TargeterID, targeters);
        }
    }

    /// <summary>
    /// A targeter is usable when its ship is commandable by the local player and it is operational;
    /// targeters whose rules require command also need the ship to accept the local player's
    /// commands right now.
    /// </summary>
    private static bool CanUse(PartUITargeter targeter) =>
        targeter.Ship.Commands.IsCommandableByLocalPlayer && targeter.IsOperational &&
        (!targeter.Rules.RequiresCommand || targeter.Ship.Commands.CanExecuteCommandsFromLocalPlayer);

    /// <summary>
    /// Shown while a selected targeter is on a ship the local player commands, usable while one of
    /// those can act now. The hotkey toggles the mode.
    /// </summary>
    private void OnUpdatingUIState(object sender, EventArgs e)
    {
        bool shipCommandable = false;
        bool active = false;
        using (TempList<PartUITargeter> targeters = TempList<PartUITargeter>.Alloc())
        {
            GetTargeters(targeters);
            foreach (PartUITargeter targeter in targeters)
            {
                if (targeter.Ship.Commands.IsCommandableByLocalPlayer)
                {
                    shipCommandable = true;
                    if (CanUse(targeter))
                    {
                        active = true;
                        // Both flags are true at this point, so the search stops; before that,
                        // commandable but unusable targeters only set shipCommandable.
                        break;
                    }
                }
            }
        }
        // The hotkey toggles the mode only while the button is usable, using the flags computed
        // just above rather than the previous update's state.
        if (shipCommandable && active && Inputs.GetPartTargeterHotkey(Rules).WasPressed)
            IsSelected = !IsSelected;
        SelfActive = shipCommandable;
        SelfInputActive = active;
    }

    /// <summary>
    /// The targeting mode of a PartTargeterButton.
    /// </summary>
    private class PartTargeterState : BaseSelectionState
    {
        private readonly PartTargeterButton _button;

        private PartTargeterGuiRules Rules => _button.Rules;

        /// <summary>
        /// While targeting, a right click clears the mode.
        /// </summary>
        public override bool ClearOnRightClick => true;

        public override bool DisableMinimapClicking => true;

        public PartTargeterState(PartTargeterButton button)
            : base(button.Game)
        {
            _button = button;
        }

        public override void Input()
        {
            ITarget? target = GetTarget();
            // Over a valid target the rules' target cursor is shown, falling back to the normal
            // cursor when the rules set none.
            Game.Cursor = target != null ? Rules.TargetObjectCursor ?? Rules.Cursor : Rules.Cursor;
            // Nothing is sent unless there is a valid target and a UI click was released in this
            // step.
            if (target == null || !Inputs.General.UIEitherClick.WasReleased)
                return;

            // Append is used only when the rules allow it and the append-selection input is held.
            bool append = Rules.AllowAppend && Inputs.Game.AppendSelection;
            var input = new MPEnqueueTargetsInput(append, true);
            using (TempList<PartUITargeter> targeters = TempList<PartUITargeter>.Alloc())
            {
                _button.GetTargeters(targeters);
                foreach (PartUITargeter targeter in targeters)
                {
                    // Each targeter is checked against the target again, so a targeter that cannot
                    // hit it, such as one on the target's own ship, adds nothing even though
                    // GetTarget accepted the target because of another targeter.
                    if (!CanUse(targeter) || !CanTarget(targeter, target))
                        continue;
                    foreach (ID<PartComponentRules> weaponID in targeter.Rules.Weapons)
                    {
                        Weapon weapon = targeter.Part.GetComponent<Weapon>(weaponID);
                        // Each listed weapon of the targeter's part gets its own WeaponTarget with
                        // a fresh local target ID from its ship's weapons. Example: two usable
                        // targeters with three weapons each give six entries.
                        input.Targets.Add((weapon, new WeaponTarget(weapon, target, weapon.Ship.Weapons.AllocLocalTargetID())));
                    }
                }
            }
            Game.NetManager.EnqueueInput(input);
            // Holding the append key keeps the mode for more targets.
            if (!append)
                Game.Gui.StateSelectionManager.ClearSelected();
        }

        public override void DrawOverlay()
        {
            ITarget? target = GetTarget();
            if (target == null)
                return;
            // Markers for both parts and ships use the current enemy colour.
            Color color = Settings.GetCurrentEnemyColor();
            if (target is Part part)
            {
                // The part marker is a nine-slice stretched over the part's world rectangle,
                // rotated with its ship and scaled by the ship's uniform scale; a nine-slice from
                // the rules replaces the game-wide default.
                Rect rect = Rect.CenteredOn(part.WorldCenter, part.WorldSize);
                var nineSlice = Rules.OverrideTentativeTargetNineSlice ?? GameApp.Rules.Commands.WeaponTarget.TentativeTargetNineSlice;
                nineSlice.Draw(rect, part.Ship.Rotation, color, 0, part.Ship.UniformScale);
                if (Settings.PartToolTips)
                    Game.Gui.SetGameObjectForToolTip(part);
            }
            else if (target is Ship ship)
            {
                CircleRenderer circle = Rules.OverrideTentativeTargetCircle ?? Sim.Rules.SimGui.TentativeAttackCommandCircle;
                // The ship marker is a circle around the ship's world centre, sized from its world
                // bounding radius and drawn at the camera's scale; a circle from the rules
                // replaces the simulation default.
                CircleRendererCache.Draw(circle, ship.WorldCenter, ship.GetWorldBoundingRadius(1.5f), Sim.Camera.UniformScale, color);
            }

            // Lines are drawn only if the rules define one: a line goes from each usable
            // targeter's part that may hit the target.
            if (Rules.TentativeTargetLine != null)
            {
                using (TempList<PartUITargeter> targeters = TempList<PartUITargeter>.Alloc())
                {
                    _button.GetTargeters(targeters);
                    foreach (PartUITargeter targeter in targeters)
                    {
                        if (CanUse(targeter) && CanTarget(targeter, target))
                            Rules.TentativeTargetLine.Draw(targeter.Part.WorldCenter, target.WorldCenter, color);
                    }
                }
            }
        }

        /// <summary>
        /// The part or ship under the cursor that at least one usable targeter may target: a part
        /// when parts may be targeted (and it is of one of the allowed categories), else its ship
        /// when ships may be.
        /// </summary>
        private ITarget? GetTarget()
        {
            using (TempList<PartUITargeter> targeters = TempList<PartUITargeter>.Alloc())
            {
                _button.GetTargeters(targeters);
                // Parts are tried first, so when both types are allowed, a valid part under the
                // cursor is chosen over its ship.
                if ((Rules.TargetTypes & PartTargeterTypes.Parts) != 0)
                {
                    Part? part = Sim.PlayerInput.GetPartUnderCursor();
                    if (part != null && IsAllowedCategory(part) && targeters.Any(t => CanUse(t) && CanTarget(t, part)))
                        return part;
                }
                if ((Rules.TargetTypes & PartTargeterTypes.Ships) != 0)
                {
                    // While the GUI's command context is a ship context, that ship is used instead
                    // of a lookup at the mouse position.
                    Ship? ship = Game.Gui.UICommandContext is Ships.Commands.CommandContext.ShipContext context
                        ? context.Ship
                        : Sim.Ships.FindUnderPoint(Sim.WorldMouseLoc);
                    // A ship is returned only if some usable targeter may target it; otherwise the
                    // result is null even when a ship is there.
                    if (ship != null && targeters.Any(t => CanUse(t) && CanTarget(t, ship)))
                        return ship;
                }
            }
            return null;
        }

        /// <summary>
        /// A null category list allows every part; otherwise the part needs at least one of its
        /// type categories in the list.
        /// </summary>
        private bool IsAllowedCategory(Part part) =>
            Rules.TargetPartCategories == null || Rules.TargetPartCategories.Any(c => part.Rules.TypeCategories.Contains(c));

        private bool CanTarget(PartUITargeter targeter, ITarget target)
        {
            // GetTarget returns only parts or ships, and for a part, the part's ship counts as the
            // target ship.
            Ship targetShip = target is Part part ? part.Ship : (Ship)target;
            if (!Rules.AllowSameShipTarget && targetShip == targeter.Ship)
                return false;
            // Example: with AllowSameShipTarget set, a targeter may aim at another part of its own
            // ship or at the ship itself, but never at its own part.
            return target != targeter.Part;
        }
    }
}
