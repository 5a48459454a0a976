/*
 * Provides the base layout box for command cards, holding the game root and exposing its
 * simulation and GUI rules. CreatePartCommandButtons walks the GUI rules' part triggers,
 * targeters, toggles and colors in that order and appends one button per rule to the given box, so
 * buttons come out grouped by kind in rule order. Targeter buttons are also linked to the game
 * GUI's state selection manager and registered in its selection states, and toggle buttons come
 * from BasePartToggleButton.Create, which picks a subclass by style.
 */
#nullable enable

using System;
using Garvetix.Ships.Parts.UI;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Gui;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;

namespace Garvetix.Game.Gui
{
    /// <summary>
    /// Contains logic for command cards, which are the widgets found on
    /// tooltips and in the Commands menu from which players can perform
    /// actions like moving the mouse to a location on the ship, or clicking
    /// a button, or toggling a setting.
    /// </summary>
    abstract class BaseCommandCard : LayoutBox
    {
        public GameRoot Game { get; }
        public Garvetix.Simulation.SimRoot Sim => Game.Sim;
        /// <summary>
        /// Goes through Game.Rules on every access rather than keeping its own copy of the GUI
        /// rules.
        /// </summary>
        public GameGuiRules Rules => Game.Rules.GameGui;

        protected BaseCommandCard(GameRoot game)
        {
            if (game == null)
            {
                throw new ArgumentNullException(nameof(game));
            }

            Game = game;
        }

        //
        //  Command Buttons
        //

        protected void CreatePartCommandButtons(GameGui gameGui, LayoutBox commandsBox,
            bool requireShowWithShipCommands = false)
        {
            // With requireShowWithShipCommands true, only rules flagged ShowWithShipCommands get
            // buttons; with false, every rule does whatever its flag.
            foreach (PartTriggerGuiRules trigger in Rules.PartTriggers)
            {
                if (requireShowWithShipCommands && !trigger.ShowWithShipCommands)
                {
                    continue;
                }
                commandsBox.AddChild(new PartTriggerButton(this, trigger));
            }

            foreach (PartTargeterGuiRules targeter in Rules.PartTargeters)
            {
                if (requireShowWithShipCommands && !targeter.ShowWithShipCommands)
                {
                    continue;
                }
                PartTargeterButton button = new PartTargeterButton(this, targeter);
                // Links the button to the GUI's shared selection manager and registers its
                // selection state under the button, so the targeter takes part in the GUI's
                // selection handling.
                button.SelectionController.SelectionManager = gameGui.StateSelectionManager;
                commandsBox.AddChild(button);
                gameGui.SelectionStates.Add(button, button.SelectionState);
                if (targeter.HasCancelButton)
                {
                    // The cancel button is added right after its targeter, keeping the pair
                    // adjacent in the box.
                    commandsBox.AddChild(new PartTargeterCancelButton(this, targeter));
                }
            }

            foreach (PartToggleGuiRules toggle in Rules.PartToggles)
            {
                if (requireShowWithShipCommands && !toggle.ShowWithShipCommands)
                {
                    continue;
                }
                commandsBox.AddChild(BasePartToggleButton.Create(this, gameGui, toggle));
            }

            foreach (PartColorGuiRules color in Rules.PartColors)
            {
                if (requireShowWithShipCommands && !color.ShowWithShipCommands)
                {
                    continue;
                }
                commandsBox.AddChild(new PartColorPickerButton(this, gameGui, color));
            }
        }
    }
}
