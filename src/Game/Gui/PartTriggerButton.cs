/*
 * Turns a command-card button into a way to fire UI triggers on parts of the player's selection.
 * Before input on each active frame, OnUpdatingUIState collects this rule's triggers from the
 * selected parts, or from the selected ships when no parts are selected. It uses them to set
 * visibility, set enablement and poll the hotkey. OnClicked collects triggers the same way and
 * filters them by command permission and operational state. When Rules.OnlyOne is set, it keeps a
 * single random one. It then sends an MPUITriggersInput through the net manager.
 */
using System;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Simulation;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Input;
using Halfling.Pooling;

namespace Garvetix.Game.Gui;

internal class PartTriggerButton : ImageButton
{
    public GameRoot Game { get; }
    public SimRoot Sim => Game.Sim;

    public PartTriggerGuiRules Rules { get; }

    /// <summary>
    /// Null arguments throw. The sprite, text, tooltip and sort value all come from the rules.
    /// </summary>
    public PartTriggerButton(BaseCommandCard commandCard, PartTriggerGuiRules rules) : base(rules.ButtonSprite, ShipGui.SHIP_COMMAND_BUTTON)
    {
        if ((commandCard == null))
            throw new ArgumentNullException("commandCard");
        if ((rules == null))
            throw new ArgumentNullException("rules");
        Game = commandCard.Game;
        Rules = rules;
        TextProvider = (Halfling.Gui.Components.Text.ITextProvider)rules.ButtonTextKey;
        ToolTips.TextProvider = (Halfling.Gui.Components.Text.ITextProvider)rules.ButtonToolTipKey;
        UserData = rules.SortOrder;
        ClickController.HotkeyMode = ClickMode.OnPress;
        // Markup is enabled on every state's text renderer so tagged text shows identically in all
        // button states.
        StateNormalTextRenderer.XmlFormatting = true;
        StateHighlightedTextRenderer.XmlFormatting = true;
        StatePressedTextRenderer.XmlFormatting = true;
        StateDisabledTextRenderer.XmlFormatting = true;
        Clicked += OnClicked;
        // The state update is registered with the card and therefore runs only while the card is
        // active.
        commandCard.BeforeInputWhileActive(OnUpdatingUIState);
    }

    private void OnClicked(object sender, EventArgs e)
    {
        using (TempList<PartUITrigger> triggers = TempList<PartUITrigger>.Alloc())
        {
            // A non-empty part selection overrides ship selection, and parts without a matching
            // trigger are skipped.
            if (Sim.PlayerInput.SelectedParts.Count > 0)
            {
                foreach (Part part in Sim.PlayerInput.SelectedParts)
                {
                    PartUITrigger trigger = PartUITrigger.GetOnPart(part, Rules.TriggerID);
                    if (trigger != null)
                        triggers.Add(trigger);
                }
            }
            else
            {
                foreach (Ship ship in Sim.PlayerInput.SelectedShips)
                {
                    // Triggers from every selected ship are appended into the same pooled list.
                    PartUITrigger.GetAllOnShip(ship, Rules.TriggerID, triggers);
                }
            }
            // Nothing is sent when the selection holds no matching trigger. If triggers exist but
            // none qualifies, an empty input is still enqueued.
            if (triggers.Count > 0)
            {
                // With OnlyOne, the list is shuffled and the loop breaks after the first
                // qualifying trigger. Example: of three triggers with two operational, whichever
                // operational one lands first after the shuffle is the only one sent.
                if (Rules.OnlyOne)
                    App.Rand.RandomizeOrder(triggers);
                MPUITriggersInput input = new MPUITriggersInput();
                foreach (PartUITrigger trigger in triggers)
                {
                    // Unlike the state update, this loop does not test IsCommandableByLocalPlayer.
                    // It checks only the command requirement and the operational state.
                    if (!trigger.Rules.RequiresCommand || trigger.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
                    {
                        if (trigger.IsOperational)
                        {
                            input.Triggers.Add(trigger);
                            if (Rules.OnlyOne)
                                break;
                        }
                    }
                }
                Game.NetManager.EnqueueInput(input);
            }
        }
    }

    private void OnUpdatingUIState(object sender, EventArgs e)
    {
        bool shipCommandable = false;
        bool active = false;
        using (TempList<PartUITrigger> triggers = TempList<PartUITrigger>.Alloc())
        {
            if (Sim.PlayerInput.SelectedParts.Count > 0)
            {
                foreach (Part part in Sim.PlayerInput.SelectedParts)
                {
                    PartUITrigger trigger = PartUITrigger.GetOnPart(part, Rules.TriggerID);
                    if (trigger != null)
                        triggers.Add(trigger);
                }
            }
            else
            {
                foreach (Ship ship in Sim.PlayerInput.SelectedShips)
                {
                    PartUITrigger.GetAllOnShip(ship, Rules.TriggerID, triggers);
                }
            }
            foreach (PartUITrigger trigger in triggers)
            {
                // Triggers on ships the local player cannot command neither show nor enable the
                // button.
                if (trigger.Ship.Commands.IsCommandableByLocalPlayer)
                {
                    shipCommandable = true;
                    // Enabling stops at the first operational trigger whose command requirement is
                    // met.
                    if (trigger.IsOperational && (!trigger.Rules.RequiresCommand || trigger.Ship.Commands.CanExecuteCommandsFromLocalPlayer))
                    {
                        active = true;
                        break;
                    }
                }
            }
            // The hotkey fires only when the button is visible and enabled, and it routes through
            // the click controller as a press would.
            if (shipCommandable && active && Inputs.GetPartTriggerHotkey(Rules).WasPressed)
            {
                ClickController.InvokeClicked();
            }
            SelfActive = shipCommandable;
            SelfInputActive = active;
        }
    }
}
