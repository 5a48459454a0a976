/*
 * Turns a command-card button into a way to clear explicit weapon targets on the player's current
 * selection. While the card is active, OnUpdatingUIState runs before input each frame and gathers
 * this rule's targeters from the selected parts, or from the selected ships if no parts are
 * selected. From them it sets visibility, sets input enablement and polls the hotkey. OnClicked
 * gathers the same way and filters the same way. It then sends one MPClearTargetsInput listing the
 * weapons to clear through the net manager, rather than changing any weapon directly.
 */
using System;
using System.Linq;
using Garvetix;
using Garvetix.Data;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Input;
using Halfling.Pooling;

namespace Garvetix.Game.Gui;

internal class PartTargeterCancelButton : ImageButton
{
    public GameRoot Game { get; }
    public SimRoot Sim => Game.Sim;

    public PartTargeterGuiRules Rules { get; }

    /// <summary>
    /// Both arguments are required and throw when null. The game comes from the command card, and
    /// the text, tooltip and sort value come from the rules.
    /// </summary>
    public PartTargeterCancelButton(BaseCommandCard commandCard, PartTargeterGuiRules rules) : base(rules.CancelButtonSprite, ShipGui.SHIP_COMMAND_BUTTON)
    {
        if ((commandCard == null))
            throw new ArgumentNullException("commandCard");
        if ((rules == null))
            throw new ArgumentNullException("rules");
        Game = commandCard.Game;
        Rules = rules;
        TextProvider = (Halfling.Gui.Components.Text.ITextProvider)rules.CancelButtonTextKey;
        // Markup is enabled on all four state renderers so the label text renders its tags the
        // same way in every button state.
        StateNormalTextRenderer.XmlFormatting = true;
        StateHighlightedTextRenderer.XmlFormatting = true;
        StatePressedTextRenderer.XmlFormatting = true;
        StateDisabledTextRenderer.XmlFormatting = true;
        ToolTips.TextProvider = (Halfling.Gui.Components.Text.ITextProvider)rules.CancelButtonToolTipKey;
        UserData = rules.SortOrder;
        ClickController.HotkeyMode = ClickMode.OnPress;
        Clicked += OnClicked;
        // Registers the per-frame state update with the card, so visibility, enablement and the
        // hotkey are only evaluated while the card is active.
        commandCard.BeforeInputWhileActive(OnUpdatingUIState);
    }

    private void OnClicked(object sender, EventArgs e)
    {
        // The pooled list is disposed when the using block ends, so targeters must not be kept
        // past this handler.
        using (TempList<PartUITargeter> targeters = TempList<PartUITargeter>.Alloc())
        {
            // Selected parts take priority: when any part is selected, selected ships are ignored.
            // GetOnPart yields null for parts without a targeter of this ID, and those parts are
            // skipped.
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
                {
                    // GetAllOnShip appends into the shared list, so targeters from every selected
                    // ship accumulate.
                    PartUITargeter.GetAllOnShip(ship, Rules.TargeterID, targeters);
                }
            }
            MPClearTargetsInput input = new MPClearTargetsInput();
            foreach (PartUITargeter targeter in targeters)
            {
                // Uses the same three conditions as the enable check: the ship is commandable
                // locally, the targeter is operational, and either no command is required or the
                // local player may currently command the ship.
                if (targeter.Ship.Commands.IsCommandableByLocalPlayer && targeter.IsOperational && (!targeter.Rules.RequiresCommand || targeter.Ship.Commands.CanExecuteCommandsFromLocalPlayer))
                {
                    foreach (ID<PartComponentRules> weaponID in targeter.Rules.Weapons)
                    {
                        Weapon weapon = targeter.Part.GetComponent<Weapon>(weaponID);
                        // Only weapons that still show explicit targets are listed. The input is
                        // still enqueued when the list ends up empty.
                        if (weapon.ExplicitTargets.DisplayedCount > 0)
                            input.Weapons.Add(weapon);
                    }
                }
            }
            Game.NetManager.EnqueueInput(input);
        }
    }

    private void OnUpdatingUIState(object sender, EventArgs e)
    {
        bool shipCommandable = false;
        bool active = false;
        using (TempList<PartUITargeter> targeters = TempList<PartUITargeter>.Alloc())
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
                {
                    PartUITargeter.GetAllOnShip(ship, Rules.TargeterID, targeters);
                }
            }
            foreach (PartUITargeter targeter in targeters)
            {
                if (targeter.Ship.Commands.IsCommandableByLocalPlayer)
                {
                    shipCommandable = true;
                    // Any stops at the first weapon with displayed targets, and the break stops at
                    // the first qualifying targeter, since both flags are already settled by then.
                    if (targeter.IsOperational && (!targeter.Rules.RequiresCommand || targeter.Ship.Commands.CanExecuteCommandsFromLocalPlayer) && targeter.Rules.Weapons.Any((id) => targeter.Part.GetComponent<Weapon>(id).ExplicitTargets.DisplayedCount > 0))
                    {
                        active = true;
                        break;
                    }
                }
            }
            // The hotkey only acts when the button is both visible and enabled, and it goes
            // through the click controller so it has the same effect as a press.
            if (shipCommandable && active && Inputs.GetPartTargeterCancelHotkey(Rules).WasPressed)
            {
                ClickController.InvokeClicked();
            }
            // Example: two selected ships are both locally commandable, but neither has a weapon
            // showing targets. The button is then shown (SelfActive true) but cannot be pressed
            // (SelfInputActive false).
            SelfActive = shipCommandable;
            SelfInputActive = active;
        }
    }
}
