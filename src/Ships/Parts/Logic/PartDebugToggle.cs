/*
 * Exposes an on/off toggle that starts from rules and is flipped by hand with a button in the
 * debug GUI. ToggleChanged is raised only on an actual change.
 */
using Garvetix.Data;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic
{
    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = "DebugToggle")]
    class PartDebugToggleRules : PartComponentRules
    {
        [Serialize(Optional = true)]
        public bool DefaultToggle = false;
        public override PartComponent CreateComponent()
        {
            return new PartDebugToggle(this);
        }
    }

    class PartDebugToggle : PartComponent, IPartComponentToggle
    {
        public event EventHandler<EventArgs> ToggleChanged;

        private bool p_isToggleOn = false;
        public bool IsToggleOn
        {
            get => p_isToggleOn;
            private set
            {
                if (value != p_isToggleOn)
                {
                    p_isToggleOn = value;
                    ToggleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// No prediction is made; the anticipated state is the current one.
        /// </summary>
        bool IPartComponentToggle.IsToggleOnAnticipated 
            => IsToggleOn;

        public PartDebugToggle(PartDebugToggleRules rules)
            : base(rules)
        {
            // Uses the setter, so ToggleChanged fires here only when DefaultToggle is true.
            IsToggleOn = rules.DefaultToggle;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            // The button returns the possibly flipped state on each GUI pass; the setter ignores
            // passes where it is unchanged.
            IsToggleOn = gui.ToggleButton(ToggleButton.Style.Normal, "Toggle On", IsToggleOn);
        }
    }
}
