using System;
using Garvetix.Gui;

namespace Garvetix.Game.Gui
{
    /// <summary>
    /// Toggle button shown as a switch between its choices; clicking flips it to the next choice.
    /// With the OffAlertSwitch style, the icon pulses while the switch is on its first choice, to
    /// warn that something is off.
    /// </summary>
    class PartSwitchedToggleButton : BasePartToggleButton
    {
        public PartSwitchedToggleButton(BaseCommandCard commandCard, PartToggleGuiRules rules)
            : base(commandCard, rules, ShipGui.SHIP_COMMAND_SWITCH)
        {
            Clicked += OnClicked;
        }

        private void OnClicked(object sender, EventArgs e)
        {
            CycleMode();
        }

        protected override void OnModeChanged()
        {
            // Also runs from the base constructor, once Rules is set, for the first choice.
            bool alert = Rules.Style == PartToggleGuiStyle.OffAlertSwitch && Mode == Rules.Choices[0].ModeNum;
            ImageSprite.Shader = alert ? WidgetRules.Instance.PulsingIconShader : null;
        }
    }
}
