/*
 * Exposes an integer mode that starts from rules and can be edited by hand in the debug GUI.
 * ModeChanged is raised whenever the edited number differs from the current one.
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
    [SerialDerivedType(TypeName = "DebugMode")]
    class PartDebugModeRules : PartComponentRules
    {
        /// <summary>
        /// Serialized but not marked for portable hashing, unlike the rule fields of the other
        /// components.
        /// </summary>
        [Serialize(Optional = true)]
        public int DefaultMode = 0;
        public override PartComponent CreateComponent()
        {
            return new PartDebugMode(this);
        }
    }

    class PartDebugMode : PartComponent, IPartComponentMode
    {
        public event EventHandler<EventArgs> ModeChanged;

        private int p_mode = 0;
        public int Mode
        {
            get => p_mode;
            private set
            {
                if (value != p_mode)
                {
                    p_mode = value;
                    ModeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public PartDebugMode(PartDebugModeRules rules)
            : base(rules)
        {
            // Goes through the setter, so ModeChanged is raised here only when DefaultMode is
            // nonzero.
            Mode = rules.DefaultMode;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            using (gui.InlineSmallLabelLayout("<white>Mode:</white> "))
            {
                Mode = gui.Int32EditField(Mode);
            }
        }
    }
}
