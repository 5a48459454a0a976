/*
 * Keeps copies of the active and available mode sets that the base class reports, and builds a
 * radio-style context menu from them on each click. Each rule choice becomes one item: it is
 * checked if its mode is active, usable only if its mode is available, and sets its mode when
 * clicked. The menu is shown next to the button's screen rectangle.
 */
using System;
using System.Collections.Generic;
using Halfling.Gui;
using Halfling.Gui.Components.Rects;

namespace Garvetix.Game.Gui
{
    /// <summary>
    /// Toggle button that shows the current choice and, when clicked, pops out a menu with one entry
    /// per choice: the shown ones are checked, and those no selected toggle may take are disabled.
    /// </summary>
    class PartPopoutToggleButton : BasePartToggleButton
    {
        private readonly GameGui _gameGui;
        /// <summary>
        /// The sets are copied rather than kept by reference, so the menu reads the values from the
        /// last update even if the caller later changes its own sets.
        /// </summary>
        private readonly HashSet<int> _activeModes = new HashSet<int>();
        private readonly HashSet<int> _availableModes = new HashSet<int>();

        public PartPopoutToggleButton(BaseCommandCard commandCard, GameGui gameGui, PartToggleGuiRules rules)
            : base(commandCard, rules, ShipGui.SHIP_POPOUT_BUTTON)
        {
            _gameGui = gameGui ?? throw new ArgumentNullException(nameof(gameGui));
            Clicked += OnClicked;
        }

        protected override void UpdateDisplayedToggleValues(HashSet<int> activeModes, HashSet<int> availableModes)
        {
            _activeModes.Clear();
            _activeModes.UnionWith(activeModes);
            _availableModes.Clear();
            _availableModes.UnionWith(availableModes);
        }

        private void OnClicked(object sender, EventArgs e)
        {
            var menu = new ContextMenu();
            foreach (PartToggleChoice choice in Rules.Choices)
            {
                int mode = choice.ModeNum;
                MenuToggleItem item = menu.AddToggleItem(ToggleButton.Style.RadioButton, choice.ButtonTextKey,
                    _activeModes.Contains(mode), choice.ButtonSprite);
                item.ToolTips.TextProvider = choice.ButtonToolTipKey;
                item.SelfInputActive = _availableModes.Contains(mode);
                // Each item's handler captures its own mode number, so clicking an item sets that
                // choice and not the last one in the loop.
                item.Clicked += (_, _) => SetMode(mode);
            }
            menu.ShowNear(_gameGui, ScreenRect, Corner.TopLeft, Corner.BottomLeft);
        }
    }
}
