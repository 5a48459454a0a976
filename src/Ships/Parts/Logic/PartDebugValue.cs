/*
 * Exposes a float value that starts from rules and is typed in through the debug GUI. ValueChanged
 * is raised when the entered number changes.
 */
using Garvetix.Data;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Developer.Editing;
using Halfling.Gui.Quick;
using System;
using Halfling.Gui;

namespace Garvetix.Ships.Parts.Logic
{
    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = "DebugValue")]
    class PartDebugValueRules : PartComponentRules
    {
        [Serialize(Optional = true)]
        public float DefaultValue = 0f;
        public override PartComponent CreateComponent()
        {
            return new PartDebugValue(this);
        }
    }

    class PartDebugValue : PartComponent, IPartComponentValue
    {
        public event EventHandler<EventArgs> ValueChanged;

        private float p_value = 0f;
        public float Value
        {
            get => p_value;
            private set
            {
                // float.Equals counts NaN as equal to NaN, so entering NaN twice raises the event
                // only once.
                if (!value.Equals(p_value))
                {
                    p_value = value;
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public PartDebugValue(PartDebugValueRules rules)
            : base(rules)
        {
            // Goes through the setter, so ValueChanged fires here only when DefaultValue differs
            // from 0.
            Value = rules.DefaultValue;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            using (gui.InlineSmallLabelLayout("<white>Value:</white> "))
            {
                // The field is drawn on every GUI pass; only an edited number reaches the event.
                Value = gui.SingleEditField(Value);
            }
        }
    }
}
