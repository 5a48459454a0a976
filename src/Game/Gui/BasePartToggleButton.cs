/*
 * Implements an image button that shows and changes one part toggle, identified by Rules.ToggleID,
 * across the player's selection: the selected parts if any, otherwise every toggle on the selected
 * ships. Each frame the handler registered on the command card gathers those toggles, works out
 * which modes are active and which are available, picks the mode to display, handles choice
 * hotkeys and sets the button's active and input-active flags. SetMode, RevertMode and CycleMode
 * change toggles by queuing an MPSetUITogglesInput on the network manager, while the Mode property
 * changes only this button's sprite, text and tooltip. Create chooses the concrete subclass from
 * the rules' style, and subclasses react through UpdateDisplayedToggleValues and OnModeChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Halfling;
using Halfling.Collections;
using Halfling.Gui;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;

namespace Garvetix.Game.Gui
{
    abstract class BasePartToggleButton : ImageButton
    {
        public GameRoot Game { get; }
        public Garvetix.Simulation.SimRoot Sim => Game.Sim;

        public PartToggleGuiRules Rules { get; }

        /// <summary>
        /// Displayed mode; setting it touches only this button's look and OnModeChanged, never the
        /// toggles themselves.
        /// </summary>
        public int Mode
        {
            get { return p_mode; }
            private set
            {
                // Unchanged values are skipped, so the per-frame update can assign Mode every
                // frame while OnModeChanged fires only on real changes.
                if (value != p_mode)
                {
                    p_mode = value;
                    // First throws when no choice has this ModeNum, so every value assigned must
                    // come from Rules.Choices.
                    PartToggleChoice choice = Rules.Choices.First(c => c.ModeNum == value);
                    ImageSprite.CopySpriteFrom(choice.ButtonSprite);
                    TextProvider = choice.ButtonTextKey;
                    // A null text key clears the button text.
                    if (TextProvider == null) Text = "";
                    ToolTips.TextProvider = choice.ButtonToolTipKey;
                    if (ToolTips.TextProvider == null) Text = "";
                    OnModeChanged();
                }
            }
        }
        /// <summary>
        /// Starting at int.MinValue makes the constructor's first assignment count as a change, so
        /// sprite, text and tooltip get set, as long as no choice uses that number.
        /// </summary>
        private int p_mode = int.MinValue;

        protected BasePartToggleButton(BaseCommandCard commandCard, PartToggleGuiRules rules,
            ImageButton copySettingsFrom) : base(copySettingsFrom)
        {
            if (commandCard == null)
            {
                throw new ArgumentNullException(nameof(commandCard));
            }
            if (rules == null)
            {
                throw new ArgumentNullException(nameof(rules));
            }

            Game = commandCard.Game;

            Rules = rules;
            UserData = rules.SortOrder;
            ClickController.HotkeyMode = ClickMode.Activate;

            StateNormalTextRenderer.XmlFormatting = true;
            StateHighlightedTextRenderer.XmlFormatting = true;
            StatePressedTextRenderer.XmlFormatting = true;
            StateDisabledTextRenderer.XmlFormatting = true;

            // Needs at least one choice; index 0 is also what the update shows when no selected
            // toggle is commandable.
            Mode = rules.Choices[0].ModeNum;

            // Registered on the owning command card; this handler is what later sets this button's
            // SelfActive and SelfInputActive.
            commandCard.BeforeInputWhileActive(OnUpdatingUIState);
        }

        public static BasePartToggleButton Create(BaseCommandCard commandCard,
            GameGui gameGui, PartToggleGuiRules rules)
        {
            // Switch and OffAlertSwitch share one class, only Popout receives gameGui, and any
            // other style throws.
            switch (rules.Style)
            {
                case PartToggleGuiStyle.CycledButton:
                    return new PartCycledToggleButton(commandCard, rules);
                case PartToggleGuiStyle.Switch:
                case PartToggleGuiStyle.OffAlertSwitch:
                    return new PartSwitchedToggleButton(commandCard, rules);
                case PartToggleGuiStyle.Popout:
                    return new PartPopoutToggleButton(commandCard, gameGui, rules);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        #region Updating UI State

        /// <summary>
        /// Derives the displayed mode, hotkey actions and the two activity flags from the toggles
        /// in the current selection, in one pass each frame.
        /// </summary>
        private void OnUpdatingUIState(object sender, EventArgs e)
        {
            // Both flags stay false when no relevant toggle is selected or none is commandable,
            // leaving the button inactive with input off.
            bool isActive = false;
            bool canBeActivated = false;

            using (TempList<PartUIToggle> toggles = TempList<PartUIToggle>.Alloc())
            {
                // Selected parts take priority; ships are read only when no part is selected, and
                // parts without this toggle are skipped.
                if (Sim.PlayerInput.SelectedParts.Count > 0)
                {
                    foreach (Part part in Sim.PlayerInput.SelectedParts)
                    {
                        PartUIToggle toggle = PartUIToggle.GetOnPart(part, Rules.ToggleID);
                        if (toggle != null)
                        {
                            toggles.Add(toggle);
                        }
                    }
                }
                else
                {
                    foreach (Ship ship in Sim.PlayerInput.SelectedShips)
                    {
                        PartUIToggle.GetAllOnShip(ship, Rules.ToggleID, toggles);
                    }
                }

                if (toggles.Count > 0)
                {
                    using (TempHashSet<int> activeModes = TempHashSet<int>.Alloc())
                    using (TempHashSet<int> activeButDisabledModes = TempHashSet<int>.Alloc())
                    using (TempHashSet<int> availableModes = TempHashSet<int>.Alloc())
                    {
                        foreach (PartUIToggle toggle in toggles)
                        {
                            // Toggles on ships the local player cannot command are ignored
                            // entirely: they neither activate the button nor add modes.
                            if (toggle.Ship.Commands.IsCommandableByLocalPlayer)
                            {
                                isActive = true;
                                // A commandable toggle is usable only if operational and, when its
                                // rules require a command, its ship can currently execute local
                                // commands; otherwise its mode is kept aside as active but
                                // disabled.
                                if (toggle.IsOperational &&
                                    (!toggle.Rules.RequiresCommand || toggle.Ship.Commands.CanExecuteCommandsFromLocalPlayer))
                                {
                                    canBeActivated = true;
                                    activeModes.Add(toggle.Mode);
                                }
                                else
                                {
                                    activeButDisabledModes.Add(toggle.Mode);
                                }
                                // Available modes are the toggle's own choice list, or every entry
                                // of Rules.Choices when it has none, minus any mode the game mode
                                // locks for that part and ship.
                                if (toggle.Rules.AvailableChoices != null)
                                {
                                    for (int i = 0; i < toggle.Rules.AvailableChoices.Count; i++)
                                    {
                                        int mode = toggle.Rules.AvailableChoices[i];
                                        if (!Game.Mode.IsToggleChoiceLocked(toggle.Part.Rules, Rules.ToggleID,
                                                mode, toggle.Ship))
                                        {
                                            availableModes.Add(mode);
                                        }
                                    }
                                }
                                else
                                {
                                    // if there are no available modes list, assume all modes are available
                                    for (int i = 0; i < Rules.Choices.Length; i++)
                                    {
                                        int mode = Rules.Choices[i].ModeNum;
                                        if (!Game.Mode.IsToggleChoiceLocked(toggle.Part.Rules, Rules.ToggleID, mode,
                                                toggle.Ship))
                                        {
                                            availableModes.Add(mode);
                                        }
                                    }
                                }
                            }
                        }

                        // Falls back to the disabled toggles' modes so the button still reflects
                        // the selection when none is usable. Example: toggles in modes 1 and 2
                        // with only the mode-2 one disabled give active {1}; with both disabled
                        // they give {1, 2}.
                        if (activeModes.Count == 0)
                        {
                            foreach (int mode in activeButDisabledModes)
                            {
                                activeModes.Add(mode);
                            }
                        }

                        if (isActive)
                        {
                            // With mixed modes in the selection, First shows the earliest active
                            // mode in Rules.Choices order and Last the latest. Example: choices
                            // ordered 0, 1, 2 with active {2, 0} show 0 under First and 2 under
                            // Last.
                            PartToggleDisplayOrder displayOrder = Rules.MultipleModesDisplayOrder;
                            switch (displayOrder)
                            {
                                case PartToggleDisplayOrder.First:
                                    for (int i = 0; i < Rules.Choices.Length; i++)
                                    {
                                        int mode = Rules.Choices[i].ModeNum;
                                        if (activeModes.Contains(mode))
                                        {
                                            Mode = mode;
                                            break;
                                        }
                                    }
                                    break;

                                case PartToggleDisplayOrder.Last:
                                    for (int i = Rules.Choices.Length - 1; i >= 0; i--)
                                    {
                                        int mode = Rules.Choices[i].ModeNum;
                                        if (activeModes.Contains(mode))
                                        {
                                            Mode = mode;
                                            break;
                                        }
                                    }
                                    break;

                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            // Hotkeys are read only when at least one gathered toggle can actually
                            // be changed.
                            if (canBeActivated)
                            {
                                using (TempHashSet<int> modePressed = TempHashSet<int>.Alloc())
                                {
                                    for (int i = 0; i < Rules.Choices.Length; i++)
                                    {
                                        PartToggleChoice choice = Rules.Choices[i];
                                        // A hotkey counts only when its mode is available on some
                                        // gathered toggle; several hotkeys pressed in one frame
                                        // all land in the set.
                                        if (Inputs.GetPartToggleHotkey(choice).WasPressed && availableModes.Contains(choice.ModeNum))
                                        {
                                            modePressed.Add(choice.ModeNum);
                                        }
                                    }

                                    // CycleMode takes the first pressed mode after the current one
                                    // in choice order, wrapping around; it returns false when the
                                    // only pressed mode is the current one, and then the current
                                    // choice's AllowHotkeyRevert decides between restoring
                                    // previous modes and re-sending the current mode. Example:
                                    // choices 0, 1, 2, current 1, hotkeys for 0 and 1 pressed: it
                                    // checks 2 then 0 and sends 0.
                                    if (modePressed.Count > 0 && !CycleMode(modePressed))
                                    {
                                        if (Rules.Choices.First(c => c.ModeNum == Mode).AllowHotkeyRevert)
                                        {
                                            RevertMode(Mode);
                                        }
                                        else
                                        {
                                            SetMode(Mode);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // No commandable toggle: the first choice is shown.
                            Mode = Rules.Choices[0].ModeNum;
                        }

                        // Called whenever any toggle was gathered, even when none is commandable,
                        // with the sets as built above.
                        UpdateDisplayedToggleValues(activeModes, availableModes);
                    }
                }
            }

            // Active whenever some selected toggle is commandable; input-active only when one of
            // them can be changed right now.
            SelfActive = isActive;
            SelfInputActive = canBeActivated;
        }

        /// <summary>
        /// Subclass hook given the final active and available mode sets; both are pooled
        /// temporaries disposed once the update returns, so references must not be kept.
        /// </summary>
        protected virtual void UpdateDisplayedToggleValues(HashSet<int> activeModes, HashSet<int> availableModes)
        {
        }

        /// <summary>
        /// Gathers the selection's toggles the same way as the update, but picks one check per
        /// toggle: ships able to execute local commands when its rules require a command, merely
        /// commandable ships otherwise. The union of unlocked modes from those toggles feeds
        /// CycleMode(legalModes).
        /// </summary>
        protected void CycleMode()
        {
            using (TempList<PartUIToggle> toggles = TempList<PartUIToggle>.Alloc())
            {
                if (Sim.PlayerInput.SelectedParts.Count > 0)
                {
                    foreach (Part part in Sim.PlayerInput.SelectedParts)
                    {
                        PartUIToggle toggle = PartUIToggle.GetOnPart(part, Rules.ToggleID);
                        if (toggle != null)
                        {
                            toggles.Add(toggle);
                        }
                    }
                }
                else
                {
                    foreach (Ship ship in Sim.PlayerInput.SelectedShips)
                    {
                        PartUIToggle.GetAllOnShip(ship, Rules.ToggleID, toggles);
                    }
                }

                using (TempHashSet<int> legalModes = TempHashSet<int>.Alloc())
                {
                    foreach (PartUIToggle toggle in toggles)
                    {
                        if (toggle.Rules.RequiresCommand
                            ? toggle.Ship.Commands.CanExecuteCommandsFromLocalPlayer
                            : toggle.Ship.Commands.IsCommandableByLocalPlayer)
                        {
                            if (toggle.Rules.AvailableChoices != null)
                            {
                                for (int i = 0; i < toggle.Rules.AvailableChoices.Count; i++)
                                {
                                    int mode = toggle.Rules.AvailableChoices[i];
                                    if (!Game.Mode.IsToggleChoiceLocked(toggle.Part.Rules, toggle.Rules.ToggleID, mode,
                                            toggle.Ship))
                                    {
                                        legalModes.Add(mode);
                                    }
                                }
                            }
                            else
                            {
                                // if there are no available modes list, assume all modes are available
                                for (int i = 0; i < Rules.Choices.Length; i++)
                                {
                                    int mode = Rules.Choices[i].ModeNum;
                                    if (!Game.Mode.IsToggleChoiceLocked(toggle.Part.Rules, toggle.Rules.ToggleID, mode,
                                            toggle.Ship))
                                    {
                                        legalModes.Add(mode);
                                    }
                                }
                            }
                        }
                    }
                    CycleMode(legalModes);
                }
            }
        }

        protected bool CycleMode(ICollection<int> legalModes)
        {
            if (legalModes == null)
            {
                throw new ArgumentNullException(nameof(legalModes));
            }

            // Find current mode index
            int curIndex = Algorithms.FindIndex(Rules.Choices, c => c.ModeNum == Mode);
            // Search from there forward for next legal mode
            for (int i = 1; i < Rules.Choices.Length; i++)
            {
                int nextIndex = (curIndex + i) % Rules.Choices.Length;
                int mode = Rules.Choices[nextIndex].ModeNum;
                if (legalModes.Contains(mode))
                {
                    SetMode(mode);
                    return true;
                }
            }

            // Returned when no other choice is legal, including for an empty set; nothing is
            // queued in that case.
            return false;
        }

        /// <summary>
        /// Sends each gathered toggle that is in modeToRevert and has a different previous mode
        /// back to PrevMode, provided its command requirement is met.
        /// </summary>
        protected void RevertMode(int modeToRevert)
        {
            using (TempList<PartUIToggle> toggles = TempList<PartUIToggle>.Alloc())
            {
                if (Sim.PlayerInput.SelectedParts.Count > 0)
                {
                    foreach (Part part in Sim.PlayerInput.SelectedParts)
                    {
                        PartUIToggle toggle = PartUIToggle.GetOnPart(part, Rules.ToggleID);
                        if (toggle != null)
                        {
                            toggles.Add(toggle);
                        }
                    }
                }
                else
                {
                    foreach (Ship ship in Sim.PlayerInput.SelectedShips)
                    {
                        PartUIToggle.GetAllOnShip(ship, Rules.ToggleID, toggles);
                    }
                }

                if (toggles.Count > 0)
                {
                    MPSetUITogglesInput input = new MPSetUITogglesInput();

                    foreach (PartUIToggle toggle in toggles)
                    {
                        if (toggle.Mode == modeToRevert && toggle.PrevMode != toggle.Mode)
                        {
                            if (!toggle.Rules.RequiresCommand || toggle.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
                            {
                                input.ToggleValues.Add((toggle, toggle.PrevMode));
                            }
                        }
                    }
                    // Queued whenever any toggle was gathered, so the input may carry an empty
                    // list if none passed the filters.
                    Game.NetManager.EnqueueInput(input);
                }
            }
        }

        /// <summary>
        /// Sends mode to each gathered toggle that meets its command requirement, lists the mode
        /// among its available choices or has no list, and is not locked by the game mode. The Mode
        /// property is not assigned here; the display follows the toggles' own modes on later
        /// updates.
        /// </summary>
        protected void SetMode(int mode)
        {
            using (TempList<PartUIToggle> toggles = TempList<PartUIToggle>.Alloc())
            {
                if (Sim.PlayerInput.SelectedParts.Count > 0)
                {
                    foreach (Part part in Sim.PlayerInput.SelectedParts)
                    {
                        PartUIToggle toggle = PartUIToggle.GetOnPart(part, Rules.ToggleID);
                        if (toggle != null)
                        {
                            toggles.Add(toggle);
                        }
                    }
                }
                else
                {
                    foreach (Ship ship in Sim.PlayerInput.SelectedShips)
                    {
                        PartUIToggle.GetAllOnShip(ship, Rules.ToggleID, toggles);
                    }
                }

                if (toggles.Count > 0)
                {
                    MPSetUITogglesInput input = new MPSetUITogglesInput();

                    foreach (PartUIToggle toggle in toggles)
                    {
                        if (!toggle.Rules.RequiresCommand || toggle.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
                        {
                            if (toggle.Rules.AvailableChoices == null ||
                                toggle.Rules.AvailableChoices.Contains(mode))
                            {
                                if (!Game.Mode.IsToggleChoiceLocked(toggle.Part.Rules, toggle.Rules.ToggleID, mode,
                                        toggle.Ship))
                                {
                                    input.ToggleValues.Add((toggle, mode));
                                }
                            }
                        }
                    }
                    Game.NetManager.EnqueueInput(input);
                }
            }
        }

        /// <summary>
        /// Called from the Mode setter after sprite, text and tooltip change, including the first
        /// assignment in the base constructor, which runs before any subclass constructor body.
        /// </summary>
        protected virtual void OnModeChanged()
        {
        }
        #endregion
    }
}
