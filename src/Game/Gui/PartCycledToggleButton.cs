using System;

namespace Garvetix.Game.Gui
{
    /// <summary>
    /// Toggle button that steps to the next choice each time it is clicked.
    /// </summary>
    class PartCycledToggleButton : BasePartToggleButton
    {
        public PartCycledToggleButton(BaseCommandCard commandCard, PartToggleGuiRules rules)
            : base(commandCard, rules, ShipGui.SHIP_COMMAND_BUTTON)
        {
            Clicked += OnClicked;
        }

        private void OnClicked(object sender, EventArgs e)
        {
            CycleMode();
        }
    }
}
