/*
 * Raises a trigger event by hand when the TRIGGER button in the debug GUI is pressed, with no
 * rules settings and no operational check.
 */
using Garvetix.Data;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic
{
    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = "DebugTrigger")]
    class PartDebugTriggerRules : PartComponentRules
    {
        public override PartComponent CreateComponent()
        {
            return new PartDebugTrigger(this);
        }
    }
    class PartDebugTrigger : PartComponent, IPartComponentTrigger
    {
        public event EventHandler<EventArgs> Triggered;
        public PartDebugTrigger(PartDebugTriggerRules rules)
            : base(rules)
        {

        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            // Fires once for each pass where the button reports a press; nothing else in this
            // component raises Triggered.
            if(gui.Button("TRIGGER"))
            {
                Triggered?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
