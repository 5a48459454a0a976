/*
 * Data for one tech, read through explicit reflective serialization of the fields marked
 * Serialize. Fields also marked PortableHash feed the portable rules hash. Optional sets stay null
 * when they are absent, which TechManager checks before using them. EditorGroups carries no
 * attribute and is filled by the constructor instead.
 */
using Halfling;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui.Build;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using System.Collections.Generic;

namespace Garvetix.Modes.Career.TechTree
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class TechRules
    {
        [Serialize, PortableHash] public ID<TechRules> ID;
        [Serialize] public KeyString NameKey;
        [Serialize] public KeyString DescriptionKey;
        [Serialize(Optional = true)] public ISprite Icon;
        public List<ID<EditorGroupRules>> EditorGroups;
        [Serialize(Optional = true), PortableHash] public HashSet<ID<PartRules>> PartsUnlocked;
        [Serialize(Optional = true), PortableHash] public HashSet<ID<DoorRules>> DoorsUnlocked;
        [Serialize(Optional = true), PortableHash] public HashSet<(ID<PartToggleGuiRules> toggleID, int choice)> ToggleChoicesUnlocked;
        [Serialize(Optional = true), PortableHash] public HashSet<ID<TechRules>> UpgradedFrom;
        [Serialize, PortableHash] public int Cost;
        [Serialize(Optional = true), PortableHash] public HashSet<ID<TechRules>> Prerequisites;

        [GenericConstructor]
        public TechRules(GenericSerialReader reader, ProgressTracker pt)
        {
            reader.ReflectiveRead(this, false, pt);

            // A single "EditorGroup" value takes precedence. Only when it is absent is the
            // "EditorGroups" array read, so either form yields a list.
            this.EditorGroups = new List<ID<EditorGroupRules>>();
            if (reader.HasValueAt("EditorGroup"))
                this.EditorGroups.Add(reader.ReadFromPath<ID<EditorGroupRules>>("EditorGroup"));
            else
                this.EditorGroups.AddRange(reader.ReadFromPath<ID<EditorGroupRules>[]>("EditorGroups"));
        }
    }
}
