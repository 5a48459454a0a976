/*
 * Keeps every rebindable hotkey of the game as static CustomInput fields, grouped in nested
 * category classes. It also keeps per-content hotkeys for brushes, buildable parts and doors, part
 * triggers, targeters and toggle choices, and ReadFrom creates these from GameApp.Rules when it
 * loads. ReadFrom walks the categories by reflection and replaces defaults with any Primary or
 * Secondary binding found in the settings tree. WriteTo walks the same structures and writes back,
 * under the same paths, only bindings that differ from their defaults. The lookup methods and the
 * DynamicCustomInputs properties read the five dictionaries, so ReadFrom must run first and only
 * once. The flags WorldMouseInputEnabled and NonWorldCommandEnabled gate the world mouse buttons
 * through delegated condition buttons.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Doors;
using Garvetix.Localization;
using Halfling;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Garvetix.Input
{
    /// <summary>
    /// Default game hotkeys and user-defined custom inputs.
    /// </summary>
    internal static class Inputs
    {
        #region Serialization (reading and writing)

        /// <summary>
        /// Reads all previously-serialized inputs from the given ObjectText (settings) file.
        /// </summary>
        public static void ReadFrom(GenericSerialReader reader)
        {
            // Null is rejected before anything else. After that the reader is only queried: each
            // binding is read only when HasValueAt finds it, so a missing or partial settings file
            // leaves the built-in defaults in place.
            if (reader == null) throw new ArgumentNullException(nameof(reader));

            // Every nested type of Inputs is scanned, but only those marked with
            // InputCategoryAttribute are loaded. Debug has no such attribute, so its buttons are
            // never read or written. The category class name becomes the first path segment, so
            // renaming a category class, or a field inside it, leaves its saved bindings unread.
            foreach (Type category in typeof(Inputs).GetNestedTypes())
            {
                if (!Attribute.IsDefined(category, typeof(InputCategoryAttribute))) continue;


                // Only public static fields are returned here. Properties such as the
                // DynamicCustomInputs enumerations are skipped, and their inputs are handled by
                // the dictionary sections further down. Fields without either attribute, such as
                // the MultiPressInputButton fields, fall through both branches and are ignored.
                foreach (FieldInfo field in category.GetFields(BindingFlags.Static | BindingFlags.Public))
                {
                    // A single input is stored at 'Category/Field/Primary' and
                    // 'Category/Field/Secondary'; for example, Game.Move lives at
                    // 'Game/Move/Primary'.
                    if (Attribute.IsDefined(field, typeof(CustomInputAttribute)))
                    {
                        CustomInput ci = (CustomInput)field.GetValue(null);

                        string primaryPath = category.Name + '/' + field.Name + "/Primary";
                        // Primary and secondary are loaded independently, so a file that holds
                        // only one of them keeps the code default for the other.
                        if (reader.HasValueAt(primaryPath))
                        {
                            ci.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);
                        }

                        string secondaryPath = category.Name + '/' + field.Name + "/Secondary";
                        if (reader.HasValueAt(secondaryPath))
                        {
                            ci.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
                        }
                    }
                    else if (Attribute.IsDefined(field, typeof(CustomInputArrayAttribute)))
                    {
                        // Array entries are addressed by zero-based position, with the index
                        // placed before the field name. For example, the third SelectShipGroup
                        // entry is 'ControlGroups/i2/SelectShipGroup/Secondary'. IndexOffset on
                        // the attribute plays no part in this path. Inserting or removing an entry
                        // in the array shifts which saved binding every later slot receives.
                        CustomInput[] cia = (CustomInput[])field.GetValue(null);

                        for (int i = 0; i < cia.Length; i++)
                        {
                            CustomInput ci = cia[i];

                            string primaryPath = category.Name + "/i" + i + '/' + field.Name + "/Primary";
                            if (reader.HasValueAt(primaryPath))
                            {
                                ci.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);
                            }

                            string secondaryPath = category.Name + "/i" + i + '/' + field.Name + "/Secondary";
                            if (reader.HasValueAt(secondaryPath))
                            {
                                ci.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
                            }
                        }
                    }
                }
            }

            // load brush hotkeys
            foreach (BrushRules brush in GameApp.Rules.Game.GameGui.Brushes.SelectMany(arr => arr))
            {
                // One CustomInput per brush is created in DESIGN context, seeded from the brush's
                // DefaultEditorHotkey. The brush groups are flattened with SelectMany, so every
                // brush in every group gets its own entry.
                CustomInput ci = new CustomInput(InputContexts.DESIGN, brush.DefaultEditorHotkey);
                // Dictionary.Add throws ArgumentException on a key already present. So two brushes
                // with the same ID, or a second call to ReadFrom in the same run, throws here. The
                // five content dictionaries are filled nowhere else in this class.
                s_brushHotkeys.Add(brush.ID, ci);

                // Brush IDs go into the path unchanged, unlike ship, part and door IDs below,
                // which have their dots replaced.
                string primaryPath = "Brushes/" + brush.ID + "/Primary";
                if (reader.HasValueAt(primaryPath))
                {
                    ci.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);
                }

                string secondaryPath = "Brushes/" + brush.ID + "/Secondary";
                if (reader.HasValueAt(secondaryPath))
                {
                    ci.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
                }
            }

            // load part hotkeys
            foreach (ShipRules shipRules in GameApp.Rules.Ships)
            {
                // Dots in the ship ID are replaced with three underscores before the ID becomes a
                // path segment; for example, an ID 'a.b' becomes 'a___b'. WriteTo applies the same
                // replacement, so both sides build identical paths.
                string shipID = shipRules.ID.ToString().Replace(".", "___");
                foreach (PartRules part in shipRules.Parts)
                {
                    // Parts that are not buildable get no hotkey, and any binding saved for them
                    // is not read. GetPartHotkey later returns None for them.
                    if (!part.IsBuildable) continue;
                    CustomInput ci = new CustomInput(InputContexts.DESIGN, part.DefaultEditorHotkey);
                    // The key pairs the ShipRules with the raw part ID string, so the same part ID
                    // on two ships gets two independent hotkeys. Parts and doors share this
                    // dictionary, so a door with the same ID as a part on the same ship makes Add
                    // throw.
                    s_partHotkeys.Add(new ValueTuple<ShipRules, string>(shipRules, part.ID.ToString()), ci);

                    // The dot replacement is applied only to the path; the dictionary key above
                    // keeps the original dots.
                    string partID = part.ID.ToString().Replace(".", "___");
                    string primaryPath = "Parts/" + shipID + "/" + partID + "/Primary";
                    if (reader.HasValueAt(primaryPath))
                    {
                        ci.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);
                    }

                    string secondaryPath = "Parts/" + shipID + "/" + partID + "/Secondary";
                    if (reader.HasValueAt(secondaryPath))
                    {
                        ci.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
                    }
                }
                // Doors follow the same scheme as parts. They use the same dictionary and the same
                // 'Parts/ship/id' path root, so the settings file does not tell a door binding
                // apart from a part binding.
                foreach (DoorRules door in shipRules.Doors)
                {
                    if (!door.IsBuildable) continue;
                    CustomInput ci = new CustomInput(InputContexts.DESIGN, door.DefaultEditorHotkey);
                    s_partHotkeys.Add(new ValueTuple<ShipRules, string>(shipRules, door.ID.ToString()), ci);

                    string doorID = door.ID.ToString().Replace(".", "___");
                    string primaryPath = "Parts/" + shipID + "/" + doorID + "/Primary";
                    if (reader.HasValueAt(primaryPath))
                    {
                        ci.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);
                    }

                    string secondaryPath = "Parts/" + shipID + "/" + doorID + "/Secondary";
                    if (reader.HasValueAt(secondaryPath))
                    {
                        ci.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
                    }
                }
            }

            // load part trigger hotkeys
            foreach (PartTriggerGuiRules trigger in GameApp.Rules.Game.GameGui.PartTriggers)
            {
                // A trigger hotkey goes into COMMAND context when the trigger is shown with ship
                // commands, and into PARTS_CONTROL otherwise. The input context of the binding
                // therefore follows that rules flag.
                CustomInput ci = new CustomInput(
                    context: trigger.ShowWithShipCommands ? InputContexts.COMMAND : InputContexts.PARTS_CONTROL,
                    keys: trigger.DefaultHotkey);
                // Keyed by TriggerID, so Add throws if two trigger rules share an ID.
                // GetPartTriggerHotkey uses the indexer, so it throws KeyNotFoundException for any
                // trigger not registered here.
                s_partTriggerHotkeys.Add(trigger.TriggerID, ci);

                string primaryPath = "PartTriggers/" + trigger.TriggerID + "/Primary";
                if (reader.HasValueAt(primaryPath))
                {
                    ci.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);
                }

                string secondaryPath = "PartTriggers/" + trigger.TriggerID + "/Secondary";
                if (reader.HasValueAt(secondaryPath))
                {
                    ci.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
                }
            }

            // load part targeter hotkeys
            foreach (PartTargeterGuiRules targeter in GameApp.Rules.Game.GameGui.PartTargeters)
            {
                // Targeters use the same context choice as triggers. The main hotkey and the
                // optional cancel hotkey are separate CustomInput objects kept in separate
                // dictionaries.
                CustomInput ci = new CustomInput(
                    context: targeter.ShowWithShipCommands ? InputContexts.COMMAND : InputContexts.PARTS_CONTROL,
                    keys: targeter.DefaultHotkey);
                s_partTargeterHotkeys.Add(targeter.TargeterID, ci);

                string primaryPath = "PartTargeters/" + targeter.TargeterID + "/Primary";
                if (reader.HasValueAt(primaryPath))
                {
                    ci.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);
                }

                string secondaryPath = "PartTargeters/" + targeter.TargeterID + "/Secondary";
                if (reader.HasValueAt(secondaryPath))
                {
                    ci.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
                }

                // A cancel hotkey exists only when HasCancelButton is set. For other targeters,
                // s_partTargeterCancelHotkeys has no entry and GetPartTargeterCancelHotkey throws.
                // ci and both path variables are reassigned here, so the main hotkey has to be
                // fully loaded before this block.
                if (targeter.HasCancelButton)
                {
                    ci = new CustomInput(
                        context: targeter.ShowWithShipCommands ? InputContexts.COMMAND : InputContexts.PARTS_CONTROL,
                        keys: targeter.DefaultCancelHotkey);
                    s_partTargeterCancelHotkeys.Add(targeter.TargeterID, ci);

                    // Cancel bindings are saved under their own 'PartTargeterCancels/' root, keyed
                    // by the same TargeterID as the main binding.
                    primaryPath = "PartTargeterCancels/" + targeter.TargeterID + "/Primary";
                    if (reader.HasValueAt(primaryPath))
                    {
                        ci.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);
                    }

                    secondaryPath = "PartTargeterCancels/" + targeter.TargeterID + "/Secondary";
                    if (reader.HasValueAt(secondaryPath))
                    {
                        ci.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
                    }
                }
            }

            // load part toggle hotkeys
            foreach (PartToggleGuiRules toggle in GameApp.Rules.Game.GameGui.PartToggles)
            {
                // One list per toggle collects the inputs of all its choices. The list is created
                // before the inner loop, so all choices of this toggle capture the same list, and
                // choices of other toggles capture their own.
                List<CustomInput> inputsForThisToggle = new List<CustomInput>();
                foreach (PartToggleChoice toggleChoice in toggle.Choices)
                {
                    CustomInput ci = new CustomInput(
                        context: toggle.ShowWithShipCommands ? InputContexts.COMMAND : InputContexts.PARTS_CONTROL,
                        keys: toggleChoice.DefaultHotkey);
                    // Keyed by ChoiceID alone, so choice IDs must be unique across all toggles,
                    // not only within one toggle; a repeated ID makes Add throw.
                    s_partToggleHotkeys.Add(toggleChoice.ChoiceID, ci);
                    inputsForThisToggle.Add(ci);
                    // The lambda captures the list itself, not a snapshot, so it also matches
                    // choices added later. With choices A, B and C, A's predicate returns true for
                    // B and C (and for A) once the loop ends. Every choice of one toggle is
                    // therefore listed in DontConflictWith for its siblings, even when they share
                    // a default key.
                    ci.DontConflictWith = ci2 => inputsForThisToggle.Contains(ci2);

                    string primaryPath = "PartToggles/" + toggleChoice.ChoiceID + "/Primary";
                    if (reader.HasValueAt(primaryPath))
                    {
                        ci.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);
                    }

                    string secondaryPath = "PartToggles/" + toggleChoice.ChoiceID + "/Secondary";
                    if (reader.HasValueAt(secondaryPath))
                    {
                        ci.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
                    }
                }
            }
        }

        /// <summary>
        /// Writes all custom inputs to the given ObjectText (settings) file.
        /// </summary>
        public static void WriteTo(GenericSerialWriter writer)
        {
            // WriteTo mirrors ReadFrom path by path. A path string changed on one side only would
            // make that binding disappear on the next load.
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            // Uses the same reflection walk and attribute checks as ReadFrom, so the static inputs
            // written are the same set that is read back.
            foreach (Type category in typeof(Inputs).GetNestedTypes())
            {
                if (!Attribute.IsDefined(category, typeof(InputCategoryAttribute))) continue;

                foreach (FieldInfo field in category.GetFields(BindingFlags.Static | BindingFlags.Public))
                {
                    if (Attribute.IsDefined(field, typeof(CustomInputAttribute)))
                    {
                        CustomInput ci = (CustomInput)field.GetValue(null);

                        // Only bindings that differ from their defaults are written. A binding
                        // left at its default is absent from the file and picks up whatever
                        // default the code gives on the next load.
                        if (!ci.PrimaryIsDefault)
                        {
                            string primaryPath = category.Name + '/' + field.Name + "/Primary";
                            // typeof(CustomInputInfo) is passed as the declared type, matching the
                            // ReadFromPath<CustomInputInfo> call used on load.
                            writer.WriteToPath(primaryPath, ci.Primary, typeof(CustomInputInfo));
                        }

                        if (!ci.SecondaryIsDefault)
                        {
                            string secondaryPath = category.Name + '/' + field.Name + "/Secondary";
                            writer.WriteToPath(secondaryPath, ci.Secondary, typeof(CustomInputInfo));
                        }
                    }
                    else if (Attribute.IsDefined(field, typeof(CustomInputArrayAttribute)))
                    {
                        // Array entries are written at the same zero-based 'Category/iN/Field'
                        // paths that ReadFrom reads.
                        CustomInput[] cia = (CustomInput[])field.GetValue(null);

                        for (int i = 0; i < cia.Length; i++)
                        {
                            CustomInput ci = cia[i];

                            if (!ci.PrimaryIsDefault)
                            {
                                string primaryPath = category.Name + "/i" + i + '/' + field.Name + "/Primary";
                                writer.WriteToPath(primaryPath, ci.Primary, typeof(CustomInputInfo));
                            }

                            if (!ci.SecondaryIsDefault)
                            {
                                string secondaryPath = category.Name + "/i" + i + '/' + field.Name + "/Secondary";
                                writer.WriteToPath(secondaryPath, ci.Secondary, typeof(CustomInputInfo));
                            }
                        }
                    }
                }
            }

            // write brush hotkeys
            foreach (var (id, ci) in s_brushHotkeys)
            {
                // Content hotkeys come from the dictionaries filled by ReadFrom. If ReadFrom has
                // not run, they are empty, and nothing is written for brushes, parts, doors,
                // triggers, targeters or toggles.
                if (!ci.PrimaryIsDefault)
                {
                    string primaryPath = "Brushes/" + id + "/Primary";
                    writer.WriteToPath(primaryPath, ci.Primary, typeof(CustomInputInfo));
                }

                if (!ci.SecondaryIsDefault)
                {
                    string secondaryPath = "Brushes/" + id + "/Secondary";
                    writer.WriteToPath(secondaryPath, ci.Secondary, typeof(CustomInputInfo));
                }
            }

            // write part hotkeys
            foreach (var ((shipRules, id), ci) in s_partHotkeys)
            {
                // The dictionary key holds the unescaped IDs, so the ship and part IDs are escaped
                // again here with the same dot-to-underscores rule ReadFrom used.
                string shipID = shipRules.ID.ToString().Replace(".", "___");
                string partID = id.Replace(".", "___");
                if (!ci.PrimaryIsDefault)
                {
                    string primaryPath = "Parts/" + shipID + "/" + partID + "/Primary";
                    writer.WriteToPath(primaryPath, ci.Primary, typeof(CustomInputInfo));
                }

                if (!ci.SecondaryIsDefault)
                {
                    string secondaryPath = "Parts/" + shipID + "/" + partID + "/Secondary";
                    writer.WriteToPath(secondaryPath, ci.Secondary, typeof(CustomInputInfo));
                }
            }

            // write part trigger hotkeys
            foreach (var (id, ci) in s_partTriggerHotkeys)
            {
                // Trigger IDs are used unescaped, as in ReadFrom.
                if (!ci.PrimaryIsDefault)
                {
                    string primaryPath = "PartTriggers/" + id + "/Primary";
                    writer.WriteToPath(primaryPath, ci.Primary, typeof(CustomInputInfo));
                }

                if (!ci.SecondaryIsDefault)
                {
                    string secondaryPath = "PartTriggers/" + id + "/Secondary";
                    writer.WriteToPath(secondaryPath, ci.Secondary, typeof(CustomInputInfo));
                }
            }

            // write part targeter hotkeys
            foreach (var (id, ci) in s_partTargeterHotkeys)
            {
                if (!ci.PrimaryIsDefault)
                {
                    string primaryPath = "PartTargeters/" + id + "/Primary";
                    writer.WriteToPath(primaryPath, ci.Primary, typeof(CustomInputInfo));
                }

                if (!ci.SecondaryIsDefault)
                {
                    string secondaryPath = "PartTargeters/" + id + "/Secondary";
                    writer.WriteToPath(secondaryPath, ci.Secondary, typeof(CustomInputInfo));
                }
            }
            // Only targeters with a cancel button have an entry here, so this loop can write fewer
            // entries than the one above.
            foreach (var (id, ci) in s_partTargeterCancelHotkeys)
            {
                if (!ci.PrimaryIsDefault)
                {
                    string primaryPath = "PartTargeterCancels/" + id + "/Primary";
                    writer.WriteToPath(primaryPath, ci.Primary, typeof(CustomInputInfo));
                }

                if (!ci.SecondaryIsDefault)
                {
                    string secondaryPath = "PartTargeterCancels/" + id + "/Secondary";
                    writer.WriteToPath(secondaryPath, ci.Secondary, typeof(CustomInputInfo));
                }
            }

            // write part toggle hotkeys
            foreach (var (id, ci) in s_partToggleHotkeys)
            {
                // Toggle choices are written per ChoiceID without their parent toggle, matching
                // the flat 'PartToggles/choice' layout ReadFrom expects.
                if (!ci.PrimaryIsDefault)
                {
                    string primaryPath = "PartToggles/" + id + "/Primary";
                    writer.WriteToPath(primaryPath, ci.Primary, typeof(CustomInputInfo));
                }

                if (!ci.SecondaryIsDefault)
                {
                    string secondaryPath = "PartToggles/" + id + "/Secondary";
                    writer.WriteToPath(secondaryPath, ci.Secondary, typeof(CustomInputInfo));
                }
            }
        }

        #endregion

        /// <summary>
        /// Any brush ID not in the dictionary yields the shared None input instead of throwing.
        /// This includes every brush before ReadFrom has run.
        /// </summary>
        public static CustomInput GetBrushHotkey(BrushRules brush) =>
            s_brushHotkeys.TryGetValue(brush.ID, out CustomInput ci) ? ci : None;

        /// <summary>
        /// Parts and doors resolve through the same (ShipRules, string) key. The ID is turned into
        /// a string with ToString, just as ReadFrom did when storing it.
        /// </summary>
        public static CustomInput GetPartHotkey(PartRules part) => GetPartOrDoorHotkey(part.ShipRules, part.ID.ToString());

        public static CustomInput GetDoorHotkey(DoorRules door) => GetPartOrDoorHotkey(door.ShipRules, door.ID.ToString());

        /// <summary>
        /// Returns None for parts or doors that ReadFrom did not register, such as non-buildable
        /// ones.
        /// </summary>
        public static CustomInput GetPartOrDoorHotkey(ShipRules shipRules, string id) =>
            s_partHotkeys.TryGetValue(new ValueTuple<ShipRules, string>(shipRules, id), out CustomInput ci) ? ci : None;

        /// <summary>
        /// Unlike the brush and part lookups, the indexer throws KeyNotFoundException for an ID
        /// that ReadFrom did not register.
        /// </summary>
        public static CustomInput GetPartTriggerHotkey(PartTriggerGuiRules trigger) => s_partTriggerHotkeys[trigger.TriggerID];

        public static CustomInput GetPartTriggerHotkey(ID<PartTriggerGuiRules> triggerID) => s_partTriggerHotkeys[triggerID];

        /// <summary>
        /// Throws for an unknown targeter in the same way as the trigger lookups.
        /// </summary>
        public static CustomInput GetPartTargeterHotkey(PartTargeterGuiRules targeter) => s_partTargeterHotkeys[targeter.TargeterID];

        public static CustomInput GetPartTargeterHotkey(ID<PartTargeterGuiRules> targeterID) => s_partTargeterHotkeys[targeterID];

        /// <summary>
        /// Throws for targeters without HasCancelButton, since only targeters with a cancel button
        /// get an entry.
        /// </summary>
        public static CustomInput GetPartTargeterCancelHotkey(PartTargeterGuiRules targeter) => s_partTargeterCancelHotkeys[targeter.TargeterID];

        public static CustomInput GetPartTargeterCancelHotkey(ID<PartTargeterGuiRules> targeterID) => s_partTargeterCancelHotkeys[targeterID];

        /// <summary>
        /// Keyed by choice, not by toggle; throws for a choice that ReadFrom did not register.
        /// </summary>
        public static CustomInput GetPartToggleHotkey(PartToggleChoice toggleChoice) => s_partToggleHotkeys[toggleChoice.ChoiceID];

        public static CustomInput GetPartToggleHotkey(ID<PartToggleChoice> choiceID) => s_partToggleHotkeys[choiceID];


        #region Shared inputs

        #region Fields

        /// <summary>
        /// Both delegates return WorldMouseInputEnabled, so this button follows the flag. It is the
        /// Condition of Selection, UseTool, CancelTool and View.DragFocus, and one of the parts of
        /// Debug.EditPart.
        /// </summary>
        private static readonly InputButton s_worldMouseInputEnabled = new DelegatedInputButton(App.Input,
           () => WorldMouseInputEnabled, () => WorldMouseInputEnabled);

        /// <summary>
        /// Follows WorldMouseInputEnabled OR NonWorldCommandEnabled. With world mouse input off and
        /// NonWorldCommandEnabled on, Command still meets its condition while Selection does not.
        /// </summary>
        private static readonly InputButton s_commandMouseInputEnabled = new DelegatedInputButton(App.Input,
            () => WorldMouseInputEnabled || NonWorldCommandEnabled, () => WorldMouseInputEnabled || NonWorldCommandEnabled);

        /// <summary>
        /// Brush ID to hotkey, filled by ReadFrom and read by GetBrushHotkey, WriteTo and
        /// Brushes.BrushHotkeys.
        /// </summary>
        private static readonly Dictionary<string, CustomInput> s_brushHotkeys = new Dictionary<string, CustomInput>();

        /// <summary>
        /// Shared by parts and doors. The tuple pairs the ship rules with the unescaped ID string.
        /// </summary>
        private static readonly Dictionary<(ShipRules shipRules, string id), CustomInput> s_partHotkeys =
            new Dictionary<(ShipRules, string), CustomInput>();

        /// <summary>
        /// Trigger ID to hotkey; holds an entry for every trigger in the GUI rules once ReadFrom
        /// has run.
        /// </summary>
        private static readonly Dictionary<ID<PartTriggerGuiRules>, CustomInput> s_partTriggerHotkeys =
            new Dictionary<ID<PartTriggerGuiRules>, CustomInput>();

        /// <summary>
        /// Main targeter hotkeys, one per targeter in the GUI rules.
        /// </summary>
        private static readonly Dictionary<ID<PartTargeterGuiRules>, CustomInput> s_partTargeterHotkeys =
            new Dictionary<ID<PartTargeterGuiRules>, CustomInput>();

        /// <summary>
        /// Cancel hotkeys, only for targeters whose HasCancelButton is set.
        /// </summary>
        private static readonly Dictionary<ID<PartTargeterGuiRules>, CustomInput> s_partTargeterCancelHotkeys =
            new Dictionary<ID<PartTargeterGuiRules>, CustomInput>();

        /// <summary>
        /// Toggle-choice hotkeys, keyed by choice across all toggles.
        /// </summary>
        private static readonly Dictionary<ID<PartToggleChoice>, CustomInput> s_partToggleHotkeys =
            new Dictionary<ID<PartToggleChoice>, CustomInput>();
        /// <summary>
        /// Public mutable flags that the delegates above read each time they are evaluated. Because
        /// of this, it does not matter that these flags are declared after the buttons that use
        /// them.
        /// </summary>
        public static bool WorldMouseInputEnabled = true;
        /// <summary>
        /// Starts false, so Command is gated by WorldMouseInputEnabled alone until this flag is
        /// set.
        /// </summary>
        public static bool NonWorldCommandEnabled = false;
        #endregion

        #region Initialization

        /// <summary>
        /// Divides the mouse location by GuiRoot.GlobalUIScale on each axis and truncates each to
        /// int. For example, at scale 1.5 a cursor at (900, 451) reads as (600, 300). All
        /// multi-press buttons in this class receive this axis pair.
        /// </summary>
        public static readonly IInput2Axis<int> UIScaledMouseLoc = new WrappingInputInt2Axis(
            App.Input, new UIScaleInputAxis(App.Input, App.Mouse.Location.X),
            new UIScaleInputAxis(App.Input, App.Mouse.Location.Y));

        /// <summary>
        /// A shared input with no primary or secondary binding, in GLOBAL context. GetBrushHotkey
        /// and GetPartOrDoorHotkey return it when they have no entry.
        /// </summary>
        public static readonly CustomInput None = new CustomInput(InputContexts.GLOBAL,
            (CustomInputInfo)null, null, true);

        #endregion
        #endregion

        #region General

        /// <summary>
        /// UI-wide mouse and dialog inputs. The MultiInputButton and MultiPressInputButton fields
        /// built from the click inputs carry no CustomInput attribute, so they are derived from
        /// those inputs rather than saved on their own.
        /// </summary>
        [InputCategory("Inputs/General/Name")]
        public static class General
        {
            /// <summary>
            /// exclusiveModifiers is false, so the click still registers while a modifier key is
            /// held.
            /// </summary>
            [CustomInput("Inputs/General/UIClick")]
            public static readonly CustomInput UIClick = new CustomInput(
                context: InputContexts.GLOBAL,
                mouseButton: MouseButton.Left,
                exclusiveModifiers: false)
            {
                UICursorContext = true,
            };

            /// <summary>
            /// Right-button counterpart of UIClick, with the same non-exclusive modifiers and UI
            /// cursor context.
            /// </summary>
            [CustomInput("Inputs/General/UIAltClick")]
            public static readonly CustomInput UIAltClick = new CustomInput(
                context: InputContexts.GLOBAL,
                mouseButton: MouseButton.Right,
                exclusiveModifiers: false)
            {
                UICursorContext = true,
            };

            /// <summary>
            /// Middle-button counterpart; View.DragFocus also uses the middle button, in GAME
            /// context.
            /// </summary>
            [CustomInput("Inputs/General/UIFocusClick")]
            public static readonly CustomInput UIFocusClick = new CustomInput(
                context: InputContexts.GLOBAL,
                mouseButton: MouseButton.Middle,
                exclusiveModifiers: false)
            {
                UICursorContext = true,
            };

            // mouse - ui mouse normal, right click, middle click. 

            public static readonly MultiInputButton UIEitherClick = new MultiInputButton(App.Input,
                    ButtonCombineMode.Any, UIClick, UIAltClick);

            /// <summary>
            /// The double, triple and quadruple click buttons all take UIEitherClick as their
            /// source, so presses of either the left or the right button feed them. Each also takes
            /// App.Clock and the UI-scaled cursor location.
            /// </summary>
            public static readonly MultiPressInputButton UIEitherDoubleClick = new MultiPressInputButton(App.Input,
                UIEitherClick, App.Clock, UIScaledMouseLoc) { PressesRequired = 2 };

            public static readonly MultiPressInputButton UIEitherTripleClick = new MultiPressInputButton(App.Input,
                UIEitherClick, App.Clock, UIScaledMouseLoc) { PressesRequired = 3 };

            public static readonly MultiPressInputButton UIEitherQuadrupleClick = new MultiPressInputButton(App.Input,
                UIEitherClick, App.Clock, UIScaledMouseLoc) { PressesRequired = 4 };

            /// <summary>
            /// Unlike UIEitherClick, this also includes UIFocusClick, so any of the three mouse
            /// buttons passes.
            /// </summary>
            public static readonly MultiInputButton UIAnyClick = new MultiInputButton(App.Input,
                ButtonCombineMode.Any, UIClick, UIAltClick, UIFocusClick);


            /// <summary>
            /// Enter is bound here in DIALOG, by Game.Chat in GAME, and by Multiplayer.SendChat in
            /// CHAT; the three differ only in context.
            /// </summary>
            [CustomInput("Inputs/General/Confirm")]
            public static readonly CustomInput Confirm = new CustomInput(InputContexts.DIALOG, ViKey.Enter, true);
            /// <summary>
            /// Escape in GLOBAL context.
            /// </summary>
            [CustomInput("Inputs/General/Cancel")]
            public static readonly CustomInput Cancel = new CustomInput(InputContexts.GLOBAL, ViKey.Escape, true);
            /// <summary>
            /// Shift with exclusiveModifiers false and IgnoreNonExclusiveConflicts set. Many other
            /// inputs also hold Shift as a plain modifier, for example AppendSelection, SelectRange
            /// and Move5.
            /// </summary>
            [CustomInput("Inputs/General/SuppressConfirmation")]
            public static readonly CustomInput SuppressConfirmation = new CustomInput(
                context: InputContexts.GLOBAL,
                key: ViKey.Shift,
                exclusiveModifiers: false)
            {
                IgnoreNonExclusiveConflicts = true,
            };
            /// <summary>
            /// ViKeys passed as separate arguments form one combination, here Alt+Enter. This
            /// overload has no exclusiveModifiers argument.
            /// </summary>
            [CustomInput("Inputs/General/ToggleFullscreen")]
            public static readonly CustomInput ToggleFullscreen = new CustomInput(
                InputContexts.GLOBAL, ViKey.Alt, ViKey.Enter);
            /// <summary>
            /// Ctrl+Alt+C; CaptureGif below differs only in the last key.
            /// </summary>
            [CustomInput("Inputs/General/TakeScreenshot")]
            public static readonly CustomInput TakeScreenshot = new CustomInput(
                InputContexts.GLOBAL, ViKey.Control, ViKey.Alt, ViKey.C);
            [CustomInput("Inputs/General/CaptureGif")]
            public static readonly CustomInput CaptureGif = new CustomInput(
                InputContexts.GLOBAL, ViKey.Control, ViKey.Alt, ViKey.G);
            /// <summary>
            /// F11 in GLOBAL, exclusive of other modifiers.
            /// </summary>
            [CustomInput("Inputs/General/SubmitFeedback")]
            public static readonly CustomInput SubmitFeedback = new CustomInput(InputContexts.GLOBAL, ViKey.F11, true);
            /// <summary>
            /// Both bindings are null, so this input has no key until the user assigns one. WriteTo
            /// saves it only after that.
            /// </summary>
            [CustomInput("Inputs/General/EmulateRightClick")]
            public static readonly CustomInput EmulateRightClick = new CustomInput(InputContexts.GLOBAL, (CustomInputInfo)null, null, false);
            /// <summary>
            /// Shift+Grave+Escape. The Debug buttons use the same Shift+Grave prefix with a third
            /// key.
            /// </summary>
            [CustomInput("Inputs/General/RestartApp")]
            public static readonly CustomInput RestartApp = new CustomInput(InputContexts.GLOBAL,
                ViKey.Shift, ViKey.Grave, ViKey.Escape);
        }

        #endregion

        #region Game

        /// <summary>
        /// Ship orders, direct control, RTS selection, simulation and save inputs. This class also
        /// exposes the per-content trigger, targeter, cancel and toggle hotkeys that ReadFrom
        /// builds.
        /// </summary>
        [InputCategory("Inputs/Game/Name")]
        public static class Game
        {
            /// <summary>
            /// The trailing bool is exclusiveModifiers, which says whether the binding stops firing
            /// while another modifier key is held.
            /// </summary>
            [CustomInput("Inputs/Game/Move")]
            public static readonly CustomInput Move = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.M, true);
            /// <summary>
            /// Ship order keys live in SHIP_CONTROL. Several letters repeat in other contexts; T,
            /// for example, is also TargetWeapon in PARTS_CONTROL, SelectionTool in DESIGN and
            /// TargetTool in CREW.
            /// </summary>
            [CustomInput("Inputs/Game/Rotate")]
            public static readonly CustomInput Rotate = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.R, true);
            [CustomInput("Inputs/Game/Strafe")]
            public static readonly CustomInput Strafe = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Z, true);
            [CustomInput("Inputs/Game/Attack")]
            public static readonly CustomInput Attack = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.T, true);
            [CustomInput("Inputs/Game/Salvage")]
            public static CustomInput Salvage = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.G, true);

            /// <summary>
            /// J alone is bound here in SIM and also by MapFtlJump in MAP. The secondary binding is
            /// the separate combination Shift+J.
            /// </summary>
            [CustomInput("Inputs/Game/LocalFtlJump")]
            public static readonly CustomInput LocalFtlJump = new CustomInput(InputContexts.SIM,
                new CustomInputInfo(ViKey.J), new CustomInputInfo(ViKey.Shift, ViKey.J), true);
            [CustomInput("Inputs/Game/MapFtlJump")]
            public static readonly CustomInput MapFtlJump = new CustomInput(
                InputContexts.MAP, ViKey.J, true);
            /// <summary>
            /// H or Shift+H in SHIP_CONTROL; H also appears as CancelWeaponTargets in PARTS_CONTROL
            /// and as Design.CancelAll.
            /// </summary>
            [CustomInput("Inputs/Game/Halt")]
            public static readonly CustomInput Halt = new CustomInput(InputContexts.SHIP_CONTROL,
                new CustomInputInfo(ViKey.H), new CustomInputInfo(ViKey.Shift, ViKey.H), true);
            /// <summary>
            /// X with exclusiveModifiers false, so it still matches while another modifier is held.
            /// </summary>
            [CustomInput("Inputs/Game/InvertCollisionAvoidance")]
            public static readonly CustomInput InvertCollisionAvoidance = new CustomInput(InputContexts.SHIP_CONTROL,
                ViKey.X, false);

            /// <summary>
            /// Ctrl+D enters or leaves direct control from SHIP_CONTROL. The two toggles below are
            /// bound in DIRECT_CONTROL with three-key combinations.
            /// </summary>
            [CustomInput("Inputs/Game/DirectControlToggle")]
            public static readonly CustomInput DirectControlToggle = new CustomInput(InputContexts.SHIP_CONTROL,
                ViKey.Control, ViKey.D);
            [CustomInput("Inputs/Game/DirectControlToggleWeapons")]
            public static readonly CustomInput DirectControlToggleWeapons = new CustomInput(InputContexts.DIRECT_CONTROL,
                ViKey.Control, ViKey.Alt, ViKey.W);
            [CustomInput("Inputs/Game/DirectControlToggleFaceCursor")]
            public static readonly CustomInput DirectControlToggleFaceCursor = new CustomInput(InputContexts.DIRECT_CONTROL,
                ViKey.Control, ViKey.Shift, ViKey.F);
            /// <summary>
            /// W, S, A and D with the arrow keys as secondaries, all non-exclusive, so they still
            /// match while Shift (DirectControlBrake) or Alt (DirectControlLockTarget) is held. The
            /// View pan inputs use the same keys in GAME and list DIRECT_CONTROL inputs in
            /// DontConflictWith.
            /// </summary>
            [CustomInput("Inputs/Game/DirectControlForward")]
            public static readonly CustomInput DirectControlForward = new CustomInput(InputContexts.DIRECT_CONTROL,
                new CustomInputInfo(ViKey.W), new CustomInputInfo(ViKey.Up), false);
            [CustomInput("Inputs/Game/DirectControlReverse")]
            public static readonly CustomInput DirectControlReverse = new CustomInput(InputContexts.DIRECT_CONTROL,
                new CustomInputInfo(ViKey.S), new CustomInputInfo(ViKey.Down), false);
            [CustomInput("Inputs/Game/DirectControlRotateLeft")]
            public static readonly CustomInput DirectControlRotateLeft = new CustomInput(InputContexts.DIRECT_CONTROL,
                new CustomInputInfo(ViKey.A), new CustomInputInfo(ViKey.Left), false);
            [CustomInput("Inputs/Game/DirectControlRotateRight")]
            public static readonly CustomInput DirectControlRotateRight = new CustomInput(InputContexts.DIRECT_CONTROL,
                new CustomInputInfo(ViKey.D), new CustomInputInfo(ViKey.Right), false);
            /// <summary>
            /// Q and E strafe here and rotate the camera in View.RotateLeft and View.RotateRight.
            /// </summary>
            [CustomInput("Inputs/Game/DirectControlStrafeLeft")]
            public static readonly CustomInput DirectControlStrafeLeft = new CustomInput(InputContexts.DIRECT_CONTROL,
                ViKey.Q, false);
            [CustomInput("Inputs/Game/DirectControlStrafeRight")]
            public static readonly CustomInput DirectControlStrafeRight = new CustomInput(
                InputContexts.DIRECT_CONTROL, ViKey.E, false);
            /// <summary>
            /// Plain Shift held as a non-exclusive modifier within DIRECT_CONTROL.
            /// </summary>
            [CustomInput("Inputs/Game/DirectControlBrake")]
            public static readonly CustomInput DirectControlBrake = new CustomInput(InputContexts.DIRECT_CONTROL,
                ViKey.Shift, false);

            /// <summary>
            /// Five fire groups: four mouse buttons and one unbound slot. They are saved as
            /// 'Game/i0/DirectControlFireWeapons/...' through 'Game/i4/...'. Each sets
            /// UICursorContext false, unlike UIClick and UIAltClick, which set it true.
            /// </summary>
            [CustomInputArray("Inputs/Game/DirectControlFireWeaponsFmt", IndexOffset = 1)]
            public static readonly CustomInput[] DirectControlFireWeapons = new CustomInput[] {
                new CustomInput(InputContexts.DIRECT_CONTROL, MouseButton.Left, false)
                { UICursorContext = false },
                new CustomInput(InputContexts.DIRECT_CONTROL, MouseButton.Right, false)
                { UICursorContext = false },
                new CustomInput(InputContexts.DIRECT_CONTROL, MouseButton.Forward, false)
                { UICursorContext = false },
                new CustomInput(InputContexts.DIRECT_CONTROL, MouseButton.Back, false)
                { UICursorContext = false },
                new CustomInput(InputContexts.DIRECT_CONTROL, (CustomInputInfo)null, null, false)
                { UICursorContext = false },
            };
            /// <summary>
            /// Alt held in DIRECT_CONTROL, non-exclusive.
            /// </summary>
            [CustomInput("Inputs/Game/DirectControlLockTarget")]
            public static readonly CustomInput DirectControlLockTarget = new CustomInput(InputContexts.DIRECT_CONTROL,
                ViKey.Alt, false);

            /// <summary>
            /// Alt+A in PARTS_CONTROL.
            /// </summary>
            [CustomInput("Inputs/Game/ToggleAutoThrust")]
            public static readonly CustomInput ToggleAutoThrust = new CustomInput(InputContexts.PARTS_CONTROL,
                ViKey.Alt, ViKey.A);
            /// <summary>
            /// Left click in RTS_CONTROL with s_worldMouseInputEnabled as its Condition, so
            /// clearing WorldMouseInputEnabled gates it together with UseTool, CancelTool and
            /// View.DragFocus.
            /// </summary>
            [CustomInput("Inputs/Game/Selection")]
            public static readonly CustomInput Selection = new CustomInput(InputContexts.RTS_CONTROL,
                MouseButton.Left, false)
            {
                Condition = s_worldMouseInputEnabled,
                UICursorContext = false,
            };
            /// <summary>
            /// Control held as a non-exclusive modifier during RTS selection; AppendSelection below
            /// does the same with Shift.
            /// </summary>
            [CustomInput("Inputs/Game/SelectParts")]
            public static readonly CustomInput SelectParts = new CustomInput(InputContexts.RTS_CONTROL,
                ViKey.Control, false);
            [CustomInput("Inputs/Game/AppendSelection")]
            public static readonly CustomInput AppendSelection = new CustomInput(InputContexts.RTS_CONTROL,
                ViKey.Shift, false);
            /// <summary>
            /// Shares Shift and RTS_CONTROL with AppendSelection. DontConflictWith returns true for
            /// exactly that input, which marks the pair as allowed to overlap.
            /// </summary>
            [CustomInput("Inputs/Game/ShowCommandWidgets")]
            public static readonly CustomInput ShowCommandWidgets = new CustomInput(InputContexts.RTS_CONTROL,
                ViKey.Shift, false)
            {
                DontConflictWith = ci => ci == AppendSelection,
            };
            /// <summary>
            /// Alt held in FOLLOW_COMMAND context, non-exclusive.
            /// </summary>
            [CustomInput("Inputs/Game/WorldRelativeFollowAngle")]
            public static readonly CustomInput
                WorldRelativeFollowAngle = new CustomInput(InputContexts.FOLLOW_COMMAND, ViKey.Alt, false);
            /// <summary>
            /// Alt and Control in SALVAGE_COLLECT, each non-exclusive.
            /// </summary>
            [CustomInput("Inputs/Game/CancelSalvageCollect")]
            public static readonly CustomInput CancelSalvageCollect = new CustomInput(InputContexts.SALVAGE_COLLECT,
                ViKey.Alt, false);
            [CustomInput("Inputs/Game/AllowSalvageOwnShip")]
            public static readonly CustomInput AllowSalvageOwnShip = new CustomInput(InputContexts.SALVAGE_COLLECT,
                ViKey.Control, false);
            /// <summary>
            /// Right click in RTS_CONTROL with s_commandMouseInputEnabled as its Condition, so
            /// NonWorldCommandEnabled can keep it available while world mouse input is off.
            /// </summary>
            [CustomInput("Inputs/Game/Command")]
            public static readonly CustomInput Command = new CustomInput(InputContexts.RTS_CONTROL,
                MouseButton.Right, false)
            {
                Condition = s_commandMouseInputEnabled,
                UICursorContext = false,
            };
            /// <summary>
            /// The double, triple and quadruple variants take Command itself as the source button,
            /// with the clock and the UI-scaled cursor location.
            /// </summary>
            public static readonly MultiPressInputButton CommandDoubleClick = new MultiPressInputButton(App.Input,
                Command, App.Clock, UIScaledMouseLoc) { PressesRequired = 2 };
            public static readonly MultiPressInputButton CommandTripleClick = new MultiPressInputButton(App.Input,
                Command, App.Clock, UIScaledMouseLoc) { PressesRequired = 3 };
            public static readonly MultiPressInputButton CommandQuadrupleClick = new MultiPressInputButton(App.Input,
                Command, App.Clock, UIScaledMouseLoc) { PressesRequired = 4 };
            /// <summary>
            /// Left click in SELECTION_STATE, gated like Selection.
            /// </summary>
            [CustomInput("Inputs/Game/UseTool")]
            public static readonly CustomInput UseTool = new CustomInput(InputContexts.SELECTION_STATE,
                MouseButton.Left, false)
            {
                Condition = s_worldMouseInputEnabled,
                UICursorContext = false,
            };
            /// <summary>
            /// Multi-press variants of UseTool for two and three presses.
            /// </summary>
            public static readonly MultiPressInputButton UseToolDoubleClick = new MultiPressInputButton(App.Input,
                UseTool, App.Clock, UIScaledMouseLoc) { PressesRequired = 2 };
            public static readonly MultiPressInputButton UseToolTripleClick = new MultiPressInputButton(App.Input,
                UseTool, App.Clock, UIScaledMouseLoc) { PressesRequired = 3 };
            /// <summary>
            /// Right click in SELECTION_STATE, gated by the world-mouse condition.
            /// </summary>
            [CustomInput("Inputs/Game/CancelTool")]
            public static readonly CustomInput CancelTool = new CustomInput(InputContexts.SELECTION_STATE,
                MouseButton.Right, false)
            {
                Condition = s_worldMouseInputEnabled,
                UICursorContext = false,
            };
            /// <summary>
            /// T in PARTS_CONTROL; Attack uses T in SHIP_CONTROL.
            /// </summary>
            [CustomInput("Inputs/Game/TargetWeapon")]
            public static readonly CustomInput TargetWeapon = new CustomInput(InputContexts.PARTS_CONTROL,
                ViKey.T, true);
            /// <summary>
            /// H in PARTS_CONTROL, exclusive of other modifiers.
            /// </summary>
            [CustomInput("Inputs/Game/CancelWeaponTargets")]
            public static readonly CustomInput CancelWeaponTargets = new CustomInput(InputContexts.PARTS_CONTROL,
                ViKey.H, true);
            /// <summary>
            /// Ctrl+G in GAME; Salvage uses plain G in SHIP_CONTROL.
            /// </summary>
            [CustomInput("Inputs/Game/ToggleMap")]
            public static readonly CustomInput ToggleMap = new CustomInput(InputContexts.GAME, ViKey.Control, ViKey.G);
            [CustomInput("Inputs/Game/MissionLog")]
            public static readonly CustomInput MissionLog = new CustomInput(InputContexts.GAME, ViKey.L, true);
            /// <summary>
            /// Ctrl+J in SIM, next to the plain-J jump bindings above.
            /// </summary>
            [CustomInput("Inputs/Game/DoFtlJump")]
            public static readonly CustomInput DoFtlJump = new CustomInput(InputContexts.SIM, ViKey.Control, ViKey.J);
            /// <summary>
            /// Unbound by default, exclusive modifiers set for when the user binds it.
            /// </summary>
            [CustomInput("Inputs/Game/CancelFtlJump")]
            public static readonly CustomInput CancelFtlJump = new CustomInput(InputContexts.SIM, (CustomInputInfo)null, null, true);
            [CustomInput("Inputs/Game/ToggleUI")]
            public static readonly CustomInput ToggleUI = new CustomInput(InputContexts.GAME,
                ViKey.Control, ViKey.Shift, ViKey.U);
            /// <summary>
            /// Save and Load use Ctrl+Shift with S or L; QuickSave and QuickLoad use Ctrl with the
            /// same letters.
            /// </summary>
            [CustomInput("Inputs/Game/Save")]
            public static readonly CustomInput Save = new CustomInput(InputContexts.GAME,
                ViKey.Ctrl, ViKey.Shift, ViKey.S);
            [CustomInput("Inputs/Game/Load")]
            public static readonly CustomInput Load = new CustomInput(InputContexts.GAME,
                ViKey.Ctrl, ViKey.Shift, ViKey.L);
            [CustomInput("Inputs/Game/QuickSave")]
            public static readonly CustomInput QuickSave = new CustomInput(InputContexts.GAME,
                ViKey.Ctrl, ViKey.S);
            [CustomInput("Inputs/Game/QuickLoad")]
            public static readonly CustomInput QuickLoad = new CustomInput(InputContexts.GAME,
                ViKey.Ctrl, ViKey.L);
            /// <summary>
            /// Space or Pause in SIM, non-exclusive.
            /// </summary>
            [CustomInput("Inputs/Game/PauseToggle")]
            public static readonly CustomInput PauseToggle = new CustomInput(
                InputContexts.SIM, new CustomInputInfo(ViKey.Space), new CustomInputInfo(ViKey.Pause), false);
            /// <summary>
            /// Ctrl+Q or PageDown lowers the speed; IncreaseSpeed mirrors it with Ctrl+E or PageUp.
            /// </summary>
            [CustomInput("Inputs/Game/DecreaseSpeed")]
            public static readonly CustomInput DecreaseSpeed = new CustomInput(InputContexts.SIM,
                new CustomInputInfo(ViKey.Control, ViKey.Q), new CustomInputInfo(ViKey.PageDown), true);
            [CustomInput("Inputs/Game/IncreaseSpeed")]
            public static readonly CustomInput IncreaseSpeed = new CustomInput(InputContexts.SIM,
                new CustomInputInfo(ViKey.Control, ViKey.E), new CustomInputInfo(ViKey.PageUp), true);
            /// <summary>
            /// Ctrl+A in COMMAND. Design.SelectAll and Crew.SelectAll use the same combination in
            /// DESIGN and CREW.
            /// </summary>
            [CustomInput("Inputs/Game/SelectAllShips")]
            public static readonly CustomInput SelectAllShips = new CustomInput(InputContexts.COMMAND,
                ViKey.Ctrl, ViKey.A);
            [CustomInput("Inputs/Game/SelectAllParts")]
            public static readonly CustomInput SelectAllParts = new CustomInput(InputContexts.COMMAND,
                ViKey.Ctrl, ViKey.Shift, ViKey.A);
            /// <summary>
            /// Enter in GAME; see General.Confirm for the other Enter bindings.
            /// </summary>
            [CustomInput("Inputs/Game/Chat")]
            public static readonly CustomInput Chat = new CustomInput(InputContexts.GAME, ViKey.Enter, true);
            /// <summary>
            /// Ctrl+M in SIM; Move uses plain M in SHIP_CONTROL.
            /// </summary>
            [CustomInput("Inputs/Game/CustomMarker")]
            public static readonly CustomInput CustomMarker = new CustomInput(InputContexts.SIM, ViKey.Control, ViKey.M);

            /// <summary>
            /// Two and three presses of Selection. They have no CustomInput attribute, so they are
            /// not saved and follow whatever binding Selection has.
            /// </summary>
            public static readonly MultiPressInputButton SelectSameTypedParts = new MultiPressInputButton(
                App.Input, Selection, App.Clock, UIScaledMouseLoc) { PressesRequired = 2 };
            public static readonly MultiPressInputButton SelectSameTypedPartsIgnoreRotation = new MultiPressInputButton(
                App.Input, Selection, App.Clock, UIScaledMouseLoc) { PressesRequired = 3 };

            /// <summary>
            /// Enumerated lazily on each access, so the result reflects s_partTriggerHotkeys at
            /// that moment and is empty before ReadFrom. Each label key is 'Inputs/PartTriggers/'
            /// plus the trigger ID.
            /// </summary>
            [DynamicCustomInputs]
            public static IEnumerable<KeyValuePair<CustomInput, KeyString>> PartTriggers
            {
                get
                {
                    foreach (var (id, ci) in s_partTriggerHotkeys)
                    {
                        yield return new KeyValuePair<CustomInput, KeyString>(ci,
                            Strings.KeyString("Inputs/PartTriggers/" + id));
                    }
                }
            }
            /// <summary>
            /// Pairs each main targeter hotkey with the key 'Inputs/PartTargeters/' plus its ID.
            /// </summary>
            [DynamicCustomInputs]
            public static IEnumerable<KeyValuePair<CustomInput, KeyString>> PartTargeters
            {
                get
                {
                    foreach (var (id, ci) in s_partTargeterHotkeys)
                    {
                        yield return new KeyValuePair<CustomInput, KeyString>(ci,
                            Strings.KeyString("Inputs/PartTargeters/" + id));
                    }
                }
            }
            /// <summary>
            /// The label prefix 'Inputs/PartTargetCancelers/' is separate from the
            /// 'PartTargeterCancels/' root used in the settings file.
            /// </summary>
            [DynamicCustomInputs]
            public static IEnumerable<KeyValuePair<CustomInput, KeyString>> PartTargetCancelers
            {
                get
                {
                    foreach (var (id, ci) in s_partTargeterCancelHotkeys)
                    {
                        yield return new KeyValuePair<CustomInput, KeyString>(ci,
                            Strings.KeyString("Inputs/PartTargetCancelers/" + id));
                    }
                }
            }
            /// <summary>
            /// One entry per toggle choice, labelled 'Inputs/PartToggles/' plus the choice ID.
            /// </summary>
            [DynamicCustomInputs]
            public static IEnumerable<KeyValuePair<CustomInput, KeyString>> PartToggles
            {
                get
                {
                    foreach (var (id, ci) in s_partToggleHotkeys)
                    {
                        yield return new KeyValuePair<CustomInput, KeyString>(ci,
                            Strings.KeyString("Inputs/PartToggles/" + id));
                    }
                }
            }
        }

        #endregion

        #region View

        /// <summary>
        /// Camera inputs. The pan, rotate and focus inputs share keys with direct-control driving
        /// and list any DIRECT_CONTROL input in DontConflictWith. For example, PanUp's secondary W
        /// is the same key as DirectControlForward's primary.
        /// </summary>
        [InputCategory("Inputs/View/Name")]
        public static class View
        {
            [CustomInput("Inputs/View/PanLeft")]
            public static readonly CustomInput PanLeft = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Left),
                new CustomInputInfo(ViKey.A), true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            /// <summary>
            /// Right arrow or D; the D key matches DirectControlRotateRight in DIRECT_CONTROL.
            /// </summary>
            [CustomInput("Inputs/View/PanRight")]
            public static readonly CustomInput PanRight = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Right),
                new CustomInputInfo(ViKey.D), true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            [CustomInput("Inputs/View/PanUp")]
            public static readonly CustomInput PanUp = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Up),
                new CustomInputInfo(ViKey.W), true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            [CustomInput("Inputs/View/PanDown")]
            public static readonly CustomInput PanDown = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Down),
                new CustomInputInfo(ViKey.S), true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            /// <summary>
            /// Middle mouse in GAME, gated by the world-mouse condition, with DIRECT_CONTROL inputs
            /// listed in DontConflictWith.
            /// </summary>
            [CustomInput("Inputs/View/DragFocus")]
            public static readonly CustomInput DragFocus = new CustomInput(InputContexts.GAME,
                MouseButton.Middle, false)
            {
                Condition = s_worldMouseInputEnabled,
                UICursorContext = false,
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            /// <summary>
            /// Equal or numpad plus; ZoomOut mirrors this with minus keys.
            /// </summary>
            [CustomInput("Inputs/View/ZoomIn")]
            public static readonly CustomInput ZoomIn = new CustomInput(InputContexts.GAME,
                new CustomInputInfo(ViKey.Equal), new CustomInputInfo(ViKey.NumpadPlus), true);
            [CustomInput("Inputs/View/ZoomOut")]
            public static readonly CustomInput ZoomOut = new CustomInput(InputContexts.GAME,
                new CustomInputInfo(ViKey.Minus), new CustomInputInfo(ViKey.NumpadMinus), true);
            /// <summary>
            /// The Ctrl forms of the zoom keys jump to the zoom limits.
            /// </summary>
            [CustomInput("Inputs/View/ZoomMax")]
            public static readonly CustomInput ZoomMax = new CustomInput(InputContexts.GAME,
                new CustomInputInfo(ViKey.Control, ViKey.Equal),
                new CustomInputInfo(ViKey.Control, ViKey.NumpadPlus), true);
            [CustomInput("Inputs/View/ZoomMin")]
            public static readonly CustomInput ZoomMin = new CustomInput(InputContexts.GAME,
                new CustomInputInfo(ViKey.Control, ViKey.Minus),
                new CustomInputInfo(ViKey.Control, ViKey.NumpadMinus), true);
            /// <summary>
            /// Q in GAME; DirectControlStrafeLeft uses Q in DIRECT_CONTROL.
            /// </summary>
            [CustomInput("Inputs/View/RotateLeft")]
            public static readonly CustomInput RotateLeft = new CustomInput(InputContexts.GAME, ViKey.Q, true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            [CustomInput("Inputs/View/RotateRight")]
            public static readonly CustomInput RotateRight = new CustomInput(InputContexts.GAME, ViKey.E, true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            /// <summary>
            /// Backslash in GAME, with DIRECT_CONTROL inputs listed in DontConflictWith.
            /// </summary>
            [CustomInput("Inputs/View/ResetRotation")]
            public static readonly CustomInput ResetRotation = new CustomInput(InputContexts.GAME, ViKey.Backslash, true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            /// <summary>
            /// Alt held in RTS_CONTROL, non-exclusive.
            /// </summary>
            [CustomInput("Inputs/View/FocusCursorMode")]
            public static readonly CustomInput FocusCursorMode = new CustomInput(InputContexts.RTS_CONTROL,
                ViKey.Alt, false);
            /// <summary>
            /// F alone focuses the selection. Alt+F (SIM), Ctrl+F, Alt+Ctrl+F and Ctrl+Shift+F (all
            /// in COMMAND) are the related variants below.
            /// </summary>
            [CustomInput("Inputs/View/FocusSelected")]
            public static readonly CustomInput FocusSelected = new CustomInput(InputContexts.GAME, ViKey.F, true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            [CustomInput("Inputs/View/RotationFocusSelected")]
            public static readonly CustomInput RotationFocusSelected = new CustomInput(InputContexts.SIM,
                ViKey.Alt, ViKey.F)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            [CustomInput("Inputs/View/FocusTargets")]
            public static readonly CustomInput FocusTargets = new CustomInput(InputContexts.COMMAND,
                ViKey.Control, ViKey.F)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            [CustomInput("Inputs/View/RotationFocusTargets")]
            public static readonly CustomInput RotationFocusTargets = new CustomInput(InputContexts.COMMAND,
                ViKey.Alt, ViKey.Control, ViKey.F)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            [CustomInput("Inputs/View/FocusMidpoint")]
            public static readonly CustomInput FocusMidpoint = new CustomInput(InputContexts.COMMAND,
                ViKey.Control, ViKey.Shift, ViKey.F)
            {
                DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL,
            };
            [CustomInput("Inputs/View/ToggleInteriors")]
            public static readonly CustomInput ToggleInteriors = new CustomInput(InputContexts.SIM, ViKey.I, true);

            /// <summary>
            /// Returns 0 for both the current and the previous reading while WorldMouseInputEnabled
            /// is false. Otherwise it returns the wheel velocity, negated when
            /// Settings.InvertMouseWheelZoom is set; a velocity of 2 reads as -2 with inversion on.
            /// </summary>
            public static readonly InputAxis WheelZoom = new DelegatedInputAxis(App.Input,
                () =>
                {
                    if (!WorldMouseInputEnabled) return 0;
                    return Settings.InvertMouseWheelZoom
                        ? -App.Mouse.WheelVelocity
                        : App.Mouse.WheelVelocity;
                },
                () =>
                {
                    if (!WorldMouseInputEnabled) return 0;
                    return Settings.InvertMouseWheelZoom
                        ? -App.Mouse.WheelVelocity.PrevValue
                        : App.Mouse.WheelVelocity.PrevValue;
                });
            /// <summary>
            /// Same sign handling as WheelZoom but without the world-mouse check, so it still
            /// reports wheel movement when world input is off.
            /// </summary>
            public static readonly InputAxis UIWheelZoom = new DelegatedInputAxis(App.Input,
                () => Settings.InvertMouseWheelZoom
                        ? -App.Mouse.WheelVelocity
                        : App.Mouse.WheelVelocity,
                () => Settings.InvertMouseWheelZoom
                        ? -App.Mouse.WheelVelocity.PrevValue
                        : App.Mouse.WheelVelocity.PrevValue);
        }

        #endregion

        #region Multiplayer

        /// <summary>
        /// Chat and scoreboard inputs.
        /// </summary>
        [InputCategory("Inputs/Multiplayer/Name")]
        public static class Multiplayer
        {
            [CustomInput("Inputs/Multiplayer/SendChat")]
            public static readonly CustomInput SendChat = new CustomInput(InputContexts.CHAT, ViKey.Enter, true);
            /// <summary>
            /// Ctrl+T in CHAT; T alone is used in several other contexts.
            /// </summary>
            [CustomInput("Inputs/Multiplayer/ToggleTeamChat")]
            public static readonly CustomInput ToggleTeamChat = new CustomInput(InputContexts.CHAT, ViKey.Control, ViKey.T);
            /// <summary>
            /// Tab in SIM.
            /// </summary>
            [CustomInput("Inputs/Multiplayer/ShowScoreboard")]
            public static readonly CustomInput ShowScoreboard = new CustomInput(InputContexts.SIM, ViKey.Tab, true);
        }

        #endregion

        #region Design

        /// <summary>
        /// Ship design editor inputs, mostly in DESIGN and in its tool contexts such as PART_TOOL
        /// and SELECT_TOOL.
        /// </summary>
        [InputCategory("Inputs/Design/Name")]
        public static class Design
        {
            /// <summary>
            /// B or Shift+B in SIM. DontConflictWith matches any PARTS_CONTROL input as well as
            /// BuildClose (B in DESIGN) and ToggleBlueprints (Shift+B in DESIGN), which share its
            /// keys.
            /// </summary>
            [CustomInput("Inputs/Design/BuildOpen")]
            public static readonly CustomInput BuildOpen = new CustomInput(InputContexts.SIM,
                new CustomInputInfo(ViKey.B), new CustomInputInfo(ViKey.Shift, ViKey.B), true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.PARTS_CONTROL || ci == BuildClose || ci == ToggleBlueprints,
            };
            /// <summary>
            /// Plain B inside DESIGN.
            /// </summary>
            [CustomInput("Inputs/Design/BuildClose")]
            public static readonly CustomInput BuildClose = new CustomInput(InputContexts.DESIGN, ViKey.B, true);
            [CustomInput("Inputs/Design/ToggleBlueprints")]
            public static readonly CustomInput ToggleBlueprints = new CustomInput(InputContexts.DESIGN, ViKey.Shift, ViKey.B);
            /// <summary>
            /// Shift held in SIM, non-exclusive and with IgnoreNonExclusiveConflicts set, like
            /// General.SuppressConfirmation.
            /// </summary>
            [CustomInput("Inputs/Design/ForceBlueprints")]
            public static readonly CustomInput ForceBlueprints = new CustomInput(InputContexts.SIM, ViKey.Shift, false)
            {
                IgnoreNonExclusiveConflicts = true,
            };
            /// <summary>
            /// P in SIM, with PARTS_CONTROL inputs listed in DontConflictWith.
            /// </summary>
            [CustomInput("Inputs/Design/PaintOpenClose")]
            public static readonly CustomInput PaintOpenClose = new CustomInput(InputContexts.SIM, ViKey.P, true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.PARTS_CONTROL,
            };
            /// <summary>
            /// Ctrl+Enter in DESIGN; CreativeMode.MoveShip uses the same combination in COMMAND.
            /// </summary>
            [CustomInput("Inputs/Design/Construct")]
            public static readonly CustomInput Construct = new CustomInput(InputContexts.DESIGN, ViKey.Control, ViKey.Enter);
            /// <summary>
            /// H in DESIGN.
            /// </summary>
            [CustomInput("Inputs/Design/CancelAll")]
            public static readonly CustomInput CancelAll = new CustomInput(InputContexts.DESIGN, ViKey.H, true);
            /// <summary>
            /// The editor tools take R, G, Y and T in DESIGN; Resources uses G, R and T for its own
            /// tools in RESOURCES.
            /// </summary>
            [CustomInput("Inputs/Design/EraseTool")]
            public static readonly CustomInput EraseTool = new CustomInput(InputContexts.DESIGN, ViKey.R, true);
            [CustomInput("Inputs/Design/GrabTool")]
            public static readonly CustomInput GrabTool = new CustomInput(InputContexts.DESIGN, ViKey.G, true);
            [CustomInput("Inputs/Design/RepairTool")]
            public static readonly CustomInput RepairTool = new CustomInput(InputContexts.DESIGN, ViKey.Y, true);
            [CustomInput("Inputs/Design/SelectionTool")]
            public static readonly CustomInput SelectionTool = new CustomInput(InputContexts.DESIGN, ViKey.T, true);
            /// <summary>
            /// Control held in SELECT_TOOL, non-exclusive.
            /// </summary>
            [CustomInput("Inputs/Design/ContiguousSelectionMode")]
            public static readonly CustomInput ContiguousSelectionMode = new CustomInput(
                InputContexts.SELECT_TOOL, ViKey.Control, false);
            [CustomInput("Inputs/Design/ToggleMirrorMode")]
            public static readonly CustomInput ToggleMirrorMode = new CustomInput(InputContexts.DESIGN, ViKey.M, true);
            [CustomInput("Inputs/Design/SelectAll")]
            public static readonly CustomInput SelectAll = new CustomInput(InputContexts.DESIGN,
                ViKey.Ctrl, ViKey.A);
            /// <summary>
            /// Delete in DESIGN; DeleteDoors below is Shift+Delete in SELECT_TOOL.
            /// </summary>
            [CustomInput("Inputs/Design/Delete")]
            public static readonly CustomInput Delete = new CustomInput(InputContexts.DESIGN, ViKey.Delete, true);
            [CustomInput("Inputs/Design/DeleteDoors")]
            public static readonly CustomInput DeleteDoors = new CustomInput(InputContexts.SELECT_TOOL,
                ViKey.Shift, ViKey.Delete);
            /// <summary>
            /// Grave held in PART_TOOL, non-exclusive.
            /// </summary>
            [CustomInput("Inputs/Design/NoAutoDoors")]
            public static readonly CustomInput NoAutoDoors = new CustomInput(InputContexts.PART_TOOL, ViKey.Grave, false);
            [CustomInput("Inputs/Design/FillAllDoors")]
            public static readonly CustomInput FillAllDoors = new CustomInput(InputContexts.DOOR_TOOL, ViKey.Control, false);
            /// <summary>
            /// Control held in PART_TOOL; ConfirmPartialBuild below uses the same key and context.
            /// </summary>
            [CustomInput("Inputs/Design/ConfirmPartialRefund")]
            public static readonly CustomInput ConfirmPartialRefund = new CustomInput(InputContexts.PART_TOOL,
                ViKey.Control, false);
            /// <summary>
            /// DontConflictWith returns true only for ConfirmPartialRefund, the other Control
            /// binding in PART_TOOL.
            /// </summary>
            [CustomInput("Inputs/Design/ConfirmPartialBuild")]
            public static readonly CustomInput ConfirmPartialBuild = new CustomInput(InputContexts.PART_TOOL,
                ViKey.Control, false)
            {
                DontConflictWith = ci => ci == ConfirmPartialRefund,
            };
            /// <summary>
            /// Ctrl+C and Ctrl+X in SELECT_TOOL; Paste is bound in DESIGN.
            /// </summary>
            [CustomInput("Inputs/Design/CopySelected")]
            public static readonly CustomInput CopySelected = new CustomInput(InputContexts.SELECT_TOOL,
                ViKey.Ctrl, ViKey.C);
            [CustomInput("Inputs/Design/CutSelected")]
            public static readonly CustomInput CutSelected = new CustomInput(InputContexts.SELECT_TOOL,
                ViKey.Ctrl, ViKey.X);
            /// <summary>
            /// Ctrl+V or Shift+Insert.
            /// </summary>
            [CustomInput("Inputs/Design/Paste")]
            public static readonly CustomInput Paste = new CustomInput(InputContexts.DESIGN,
                new CustomInputInfo(ViKey.Ctrl, ViKey.V), new CustomInputInfo(ViKey.Shift, ViKey.Insert), true);
            /// <summary>
            /// Alt held in DESIGN, non-exclusive.
            /// </summary>
            [CustomInput("Inputs/Design/EraseCursorMode")]
            public static readonly CustomInput EraseCursorMode = new CustomInput(InputContexts.DESIGN,
                ViKey.Alt, false);
            /// <summary>
            /// RControl is a distinct key from Control, which other PART_TOOL inputs use.
            /// </summary>
            [CustomInput("Inputs/Design/RestrictShapeMode")]
            public static readonly CustomInput RestrictShapeMode = new CustomInput(InputContexts.PART_TOOL,
                ViKey.RControl, false);
            [CustomInput("Inputs/Design/AppendShapeMode")]
            public static readonly CustomInput AppendShapeMode = new CustomInput(InputContexts.PART_TOOL,
                ViKey.Shift, false);
            /// <summary>
            /// Comma in DESIGN with UICursorContext false.
            /// </summary>
            [CustomInput("Inputs/Design/RotateLeft")]
            public static readonly CustomInput RotateLeft = new CustomInput(InputContexts.DESIGN, ViKey.Comma, true)
            { UICursorContext = false };
            /// <summary>
            /// Period or right mouse, with UICursorContext false.
            /// </summary>
            [CustomInput("Inputs/Design/RotateRight")]
            public static readonly CustomInput RotateRight = new CustomInput(InputContexts.DESIGN,
                new CustomInputInfo(ViKey.Period), new CustomInputInfo(MouseButton.Right), true)
            { UICursorContext = false };
            /// <summary>
            /// Ctrl+Comma or Ctrl with right mouse; a ViKey and a MouseButton combine into one
            /// binding.
            /// </summary>
            [CustomInput("Inputs/Design/FlipX")]
            public static readonly CustomInput FlipX = new CustomInput(InputContexts.DESIGN,
                new CustomInputInfo(ViKey.Control, ViKey.Comma), new CustomInputInfo(ViKey.Control, MouseButton.Right), true);
            [CustomInput("Inputs/Design/FlipY")]
            public static readonly CustomInput FlipY = new CustomInput(InputContexts.DESIGN,
                ViKey.Control, ViKey.Period);
            [CustomInput("Inputs/Design/Undo")]
            public static readonly CustomInput Undo = new CustomInput(InputContexts.DESIGN,
                ViKey.Ctrl, ViKey.Z);
            /// <summary>
            /// Ctrl+Y or Ctrl+Shift+Z.
            /// </summary>
            [CustomInput("Inputs/Design/Redo")]
            public static readonly CustomInput Redo = new CustomInput(InputContexts.DESIGN,
                new CustomInputInfo(ViKey.Ctrl, ViKey.Y), new CustomInputInfo(ViKey.Ctrl, ViKey.Shift, ViKey.Z), true);
            /// <summary>
            /// Alt held in SIM, non-exclusive and with IgnoreNonExclusiveConflicts set.
            /// </summary>
            [CustomInput("Inputs/Design/ShowStats")]
            public static readonly CustomInput ShowStats = new CustomInput(InputContexts.SIM, ViKey.Alt, false)
            {
                IgnoreNonExclusiveConflicts = true,
            };
        }

        #endregion

        #region Brushes

        /// <summary>
        /// Has no static CustomInput fields, so the reflection loops in ReadFrom and WriteTo find
        /// nothing here. Brush bindings are saved under the separate 'Brushes/' root instead.
        /// </summary>
        [InputCategory("Inputs/Brushes/Name")]
        public static class Brushes
        {
            [DynamicCustomInputs]
            public static IEnumerable<KeyValuePair<CustomInput, KeyString>> BrushHotkeys
            {
                get
                {
                    foreach (var (id, ci) in s_brushHotkeys)
                    {
                        // For each entry, every brush group is scanned again with First to find
                        // the NameKey. First throws InvalidOperationException when no brush has
                        // the ID, which cannot happen while the rules are the ones ReadFrom
                        // loaded.
                        yield return new KeyValuePair<CustomInput, KeyString>(ci,
                            GameApp.Rules.Game.GameGui.Brushes.SelectMany(b => b).First(b => b.ID == id).NameKey);
                    }
                }
            }
        }

        #endregion

        #region Parts

        /// <summary>
        /// The arrays here are saved as 'Parts/iN/SelectPartGroup/...' and
        /// 'Parts/iN/SelectPart/...', under the same 'Parts/' root as the per-ship part hotkeys at
        /// 'Parts/ship/id/...'.
        /// </summary>
        [InputCategory("Inputs/Parts/Name")]
        public static class Parts
        {
            [DynamicCustomInputs]
            public static IEnumerable<KeyValuePair<CustomInput, KeyString>> PartHotkeys
            {
                get
                {
                    foreach (var ((shipRules, id), ci) in s_partHotkeys)
                    {
                        // The ID is tried as a part first. If no part has it, the door lookup uses
                        // the indexer, which throws KeyNotFoundException when the ID is neither a
                        // part nor a door.
                        yield return new KeyValuePair<CustomInput, KeyString>(ci,
                            shipRules.PartsByID.TryGetValue(new ID<PartRules>(id), out PartRules pr)
                            ? pr.NameKey : shipRules.DoorsByID[new ID<DoorRules>(id)].NameKey);
                    }
                }
            }

            /// <summary>
            /// F1 to F10 in DESIGN. ControlGroups.SelectShipGroup uses F1 to F8 in COMMAND.
            /// </summary>
            [CustomInputArray("Inputs/Parts/SelectPartGroupFmt", IndexOffset = 1)]
            public static readonly CustomInput[] SelectPartGroup = new CustomInput[] {
                new CustomInput(InputContexts.DESIGN, ViKey.F1, true),
                new CustomInput(InputContexts.DESIGN, ViKey.F2, true),
                new CustomInput(InputContexts.DESIGN, ViKey.F3, true),
                new CustomInput(InputContexts.DESIGN, ViKey.F4, true),
                new CustomInput(InputContexts.DESIGN, ViKey.F5, true),
                new CustomInput(InputContexts.DESIGN, ViKey.F6, true),
                new CustomInput(InputContexts.DESIGN, ViKey.F7, true),
                new CustomInput(InputContexts.DESIGN, ViKey.F8, true),
                new CustomInput(InputContexts.DESIGN, ViKey.F9, true),
                new CustomInput(InputContexts.DESIGN, ViKey.F10, true),
            };
            /// <summary>
            /// Numpad1 to Numpad9, then Numpad0 as the tenth entry (index 9).
            /// </summary>
            [CustomInputArray("Inputs/Parts/SelectPartFmt", IndexOffset = 1)]
            public static readonly CustomInput[] SelectPart = new CustomInput[] {
                new CustomInput(InputContexts.DESIGN, ViKey.Numpad1, true),
                new CustomInput(InputContexts.DESIGN, ViKey.Numpad2, true),
                new CustomInput(InputContexts.DESIGN, ViKey.Numpad3, true),
                new CustomInput(InputContexts.DESIGN, ViKey.Numpad4, true),
                new CustomInput(InputContexts.DESIGN, ViKey.Numpad5, true),
                new CustomInput(InputContexts.DESIGN, ViKey.Numpad6, true),
                new CustomInput(InputContexts.DESIGN, ViKey.Numpad7, true),
                new CustomInput(InputContexts.DESIGN, ViKey.Numpad8, true),
                new CustomInput(InputContexts.DESIGN, ViKey.Numpad9, true),
                new CustomInput(InputContexts.DESIGN, ViKey.Numpad0, true),
            };
        }

        #endregion

        #region Crew

        /// <summary>
        /// Crew panel inputs, mostly in CREW context.
        /// </summary>
        [InputCategory("Inputs/Crew/Name")]
        public static class Crew
        {
            /// <summary>
            /// C in SIM, with PARTS_CONTROL inputs listed in DontConflictWith.
            /// </summary>
            [CustomInput("Inputs/Crew/OpenClose")]
            public static readonly CustomInput OpenClose = new CustomInput(
                InputContexts.SIM, ViKey.C, true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.PARTS_CONTROL,
            };
            /// <summary>
            /// R and T in CREW; the same letters are used in DESIGN and RESOURCES.
            /// </summary>
            [CustomInput("Inputs/Crew/Roster")]
            public static readonly CustomInput Roster = new CustomInput(InputContexts.CREW, ViKey.R, true);
            [CustomInput("Inputs/Crew/TargetTool")]
            public static readonly CustomInput TargetTool = new CustomInput(InputContexts.CREW, ViKey.T, true);
            [CustomInput("Inputs/Crew/SelectAll")]
            public static readonly CustomInput SelectAll = new CustomInput(InputContexts.CREW,
                ViKey.Ctrl, ViKey.A);
            /// <summary>
            /// Control and Shift held as non-exclusive modifiers when selecting crew.
            /// </summary>
            [CustomInput("Inputs/Crew/AddToSelection")]
            public static readonly CustomInput AddToSelection = new CustomInput(InputContexts.CREW,
                ViKey.Control, false);
            [CustomInput("Inputs/Crew/SelectRange")]
            public static readonly CustomInput SelectRange = new CustomInput(InputContexts.CREW,
                ViKey.Shift, false);
            /// <summary>
            /// Delete in CREW, non-exclusive.
            /// </summary>
            [CustomInput("Inputs/Crew/RemoveSelected")]
            public static readonly CustomInput RemoveSelected = new CustomInput(InputContexts.CREW,
                ViKey.Delete, false);
        }

        #endregion

        #region Resources

        /// <summary>
        /// Resource panel and resource tool inputs.
        /// </summary>
        [InputCategory("Inputs/Resources/Name")]
        public static class Resources
        {
            /// <summary>
            /// V in SIM, with PARTS_CONTROL inputs listed in DontConflictWith.
            /// </summary>
            [CustomInput("Inputs/Resources/OpenClose")]
            public static readonly CustomInput OpenClose = new CustomInput(InputContexts.SIM,
                ViKey.V, true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.PARTS_CONTROL,
            };
            [CustomInput("Inputs/Resources/GrabTool")]
            public static readonly CustomInput GrabTool = new CustomInput(InputContexts.RESOURCES, ViKey.G, true);
            [CustomInput("Inputs/Resources/ClearTool")]
            public static readonly CustomInput ClearTool = new CustomInput(InputContexts.RESOURCES, ViKey.R, true);
            /// <summary>
            /// Alt, Shift and Control pick the tool modes in SET_RESOURCE_TYPE_TOOL, each
            /// non-exclusive.
            /// </summary>
            [CustomInput("Inputs/Resources/ClearToolMode")]
            public static readonly CustomInput ClearToolMode = new CustomInput(
                InputContexts.SET_RESOURCE_TYPE_TOOL, ViKey.Alt, false);
            [CustomInput("Inputs/Resources/SetAllToolMode")]
            public static readonly CustomInput SetAllToolMode = new CustomInput(
                InputContexts.SET_RESOURCE_TYPE_TOOL, ViKey.Shift, false);
            [CustomInput("Inputs/Resources/SetAllSameToolMode")]
            public static readonly CustomInput SetAllSameToolMode = new CustomInput(
                InputContexts.SET_RESOURCE_TYPE_TOOL, ViKey.Control, false);
            [CustomInput("Inputs/Resources/SupplyTool")]
            public static readonly CustomInput SupplyTool = new CustomInput(InputContexts.RESOURCES, ViKey.T, true);
            /// <summary>
            /// Control and Shift held in MOVE_RESOURCES_TOOL.
            /// </summary>
            [CustomInput("Inputs/Resources/Move1")]
            public static readonly CustomInput Move1 = new CustomInput(InputContexts.MOVE_RESOURCES_TOOL, ViKey.Control, false);
            [CustomInput("Inputs/Resources/Move5")]
            public static readonly CustomInput Move5 = new CustomInput(InputContexts.MOVE_RESOURCES_TOOL, ViKey.Shift, false);
            /// <summary>
            /// Delete in MOVE_RESOURCES_TOOL, exclusive of other modifiers.
            /// </summary>
            [CustomInput("Inputs/Resources/Eject")]
            public static readonly CustomInput Eject = new CustomInput(
                InputContexts.MOVE_RESOURCES_TOOL, ViKey.Delete, true);
            /// <summary>
            /// Shift held in TRANSFER context.
            /// </summary>
            [CustomInput("Inputs/Resources/Transfer5")]
            public static readonly CustomInput Transfer5 = new CustomInput(InputContexts.TRANSFER, ViKey.Shift, false);
            /// <summary>
            /// Ctrl+Shift+V in RESOURCES.
            /// </summary>
            [CustomInput("Inputs/Resources/RestockResources")]
            public static readonly CustomInput RestockResources = new CustomInput(InputContexts.RESOURCES,
                ViKey.Control, ViKey.Shift, ViKey.V);
        }

        #endregion

        #region Comms

        /// <summary>
        /// Single communications input.
        /// </summary>
        [InputCategory("Inputs/Comms/Name")]
        public static class Comms
        {
            /// <summary>
            /// N in SIM, with PARTS_CONTROL inputs listed in DontConflictWith.
            /// </summary>
            [CustomInput("Inputs/Comms/OpenClose")]
            public static readonly CustomInput OpenClose = new CustomInput(InputContexts.SIM,
                ViKey.N, true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.PARTS_CONTROL,
            };
        }

        #endregion

        #region Creative Mode

        /// <summary>
        /// Creative mode editing inputs in map, node, ship and planet placement contexts.
        /// </summary>
        [InputCategory("Inputs/CreativeMode/Name")]
        public static class CreativeMode
        {
            /// <summary>
            /// Alt with S, N or C picks the select, node and connection tools.
            /// </summary>
            [CustomInput("Inputs/CreativeMode/SelectTool")]
            public static readonly CustomInput SelectTool = new CustomInput(InputContexts.SIM,
                ViKey.Alt, ViKey.S);
            [CustomInput("Inputs/CreativeMode/EditNodesTool")]
            public static readonly CustomInput EditNodesTool = new CustomInput(InputContexts.MAP,
                ViKey.Alt, ViKey.N);
            [CustomInput("Inputs/CreativeMode/EditConnectionsTool")]
            public static readonly CustomInput EditConnectionsTool = new CustomInput(InputContexts.MAP,
                ViKey.Alt, ViKey.C);
            /// <summary>
            /// Delete in COMMAND, non-exclusive.
            /// </summary>
            [CustomInput("Inputs/CreativeMode/Delete")]
            public static readonly CustomInput Delete = new CustomInput(InputContexts.COMMAND, ViKey.Delete, false);
            /// <summary>
            /// Right mouse in EDIT_NODE_TOOL. Ctrl with left or right mouse gives SetNodeFaction
            /// and DeleteNode below, all with UICursorContext false.
            /// </summary>
            [CustomInput("Inputs/CreativeMode/RenameNode")]
            public static readonly CustomInput RenameNode = new CustomInput(InputContexts.EDIT_NODE_TOOL,
                MouseButton.Right, true) { UICursorContext = false };
            [CustomInput("Inputs/CreativeMode/SetNodeFaction")]
            public static readonly CustomInput SetNodeFaction = new CustomInput(InputContexts.EDIT_NODE_TOOL,
                ViKey.Control, MouseButton.Left, true) { UICursorContext = false };
            [CustomInput("Inputs/CreativeMode/DeleteNode")]
            public static readonly CustomInput DeleteNode = new CustomInput(InputContexts.EDIT_NODE_TOOL,
                ViKey.Control, MouseButton.Right, true) { UICursorContext = false };
            /// <summary>
            /// Right mouse in PLACE_FTL_GATE, with GLOBAL inputs listed in DontConflictWith;
            /// General.UIAltClick is a right-button GLOBAL input.
            /// </summary>
            [CustomInput("Inputs/CreativeMode/RotateFtlGate")]
            public static readonly CustomInput RotateFtlGate = new CustomInput(InputContexts.PLACE_FTL_GATE,
                MouseButton.Right, true)
            {
                DontConflictWith = ci => ci.Context == InputContexts.GLOBAL,
            };
            /// <summary>
            /// Ctrl+Enter in COMMAND; Design.Construct uses it in DESIGN.
            /// </summary>
            [CustomInput("Inputs/CreativeMode/MoveShip")]
            public static readonly CustomInput MoveShip = new CustomInput(InputContexts.COMMAND, ViKey.Control, ViKey.Enter);
            /// <summary>
            /// Alt+R in PLACE_SHIP.
            /// </summary>
            [CustomInput("Inputs/CreativeMode/Randomize")]
            public static readonly CustomInput Randomize = new CustomInput(
                InputContexts.PLACE_SHIP, ViKey.Alt, ViKey.R);
            /// <summary>
            /// Ctrl+Alt+0 here, while the PlayAs array takes Ctrl+Alt+1 to Ctrl+Alt+8.
            /// </summary>
            [CustomInput("Inputs/CreativeMode/PlayAsAllPlayers")]
            public static readonly CustomInput PlayAsAllPlayers = new CustomInput(
                InputContexts.SIM, ViKey.Control, ViKey.Alt, ViKey.N0);
            /// <summary>
            /// Eight entries saved as 'CreativeMode/i0/PlayAs/...' through
            /// 'CreativeMode/i7/PlayAs/...'.
            /// </summary>
            [CustomInputArray("Inputs/CreativeMode/PlayAsFmt", IndexOffset = 1)]
            public static readonly CustomInput[] PlayAs = new CustomInput[] {
                new CustomInput(InputContexts.SIM, ViKey.Control, ViKey.Alt, ViKey.N1),
                new CustomInput(InputContexts.SIM, ViKey.Control, ViKey.Alt, ViKey.N2),
                new CustomInput(InputContexts.SIM, ViKey.Control, ViKey.Alt, ViKey.N3),
                new CustomInput(InputContexts.SIM, ViKey.Control, ViKey.Alt, ViKey.N4),
                new CustomInput(InputContexts.SIM, ViKey.Control, ViKey.Alt, ViKey.N5),
                new CustomInput(InputContexts.SIM, ViKey.Control, ViKey.Alt, ViKey.N6),
                new CustomInput(InputContexts.SIM, ViKey.Control, ViKey.Alt, ViKey.N7),
                new CustomInput(InputContexts.SIM, ViKey.Control, ViKey.Alt, ViKey.N8),
            };
            /// <summary>
            /// Grave in PLACE_SHIP.
            /// </summary>
            [CustomInput("Inputs/CreativeMode/SpawnNotReady")]
            public static readonly CustomInput SpawnNotReady = new CustomInput(InputContexts.PLACE_SHIP,
                ViKey.Grave, true);
            [CustomInput("Inputs/CreativeMode/AutoBattleCamera")]
            public static readonly CustomInput AutoBattleCamera = new CustomInput(InputContexts.SIM,
                ViKey.Shift, ViKey.C);
            /// <summary>
            /// Z in PLACE_PLANET, non-exclusive.
            /// </summary>
            [CustomInput("Inputs/CreativeMode/ZeroPlanetCoordinates")]
            public static readonly CustomInput ZeroPlanetCoordinates = new CustomInput(InputContexts.PLACE_PLANET,
                ViKey.Z, false);
            /// <summary>
            /// Shift held in EDIT_NODE_TOOL.
            /// </summary>
            [CustomInput("Inputs/CreativeMode/NoDefaultConnections")]
            public static readonly CustomInput NoDefaultConnections = new CustomInput(InputContexts.EDIT_NODE_TOOL,
                ViKey.Shift, false);
        }

        #endregion

        #region Formations

        /// <summary>
        /// Ten entries bound to Alt+1 through Alt+9 and then Alt+0 in SHIP_CONTROL, each with no
        /// secondary binding.
        /// </summary>
        [InputCategory("Inputs/Formations/Name")]
        public static class Formations
        {
            [CustomInputArray("Inputs/Formations/MakeFormationFmt", IndexOffset = 1)]
            public static readonly CustomInput[] MakeFormation = new CustomInput[] {
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.N1), (CustomInputInfo)null, true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.N2), (CustomInputInfo)null, true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.N3), (CustomInputInfo)null, true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.N4), (CustomInputInfo)null, true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.N5), (CustomInputInfo)null, true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.N6), (CustomInputInfo)null, true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.N7), (CustomInputInfo)null, true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.N8), (CustomInputInfo)null, true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.N9), (CustomInputInfo)null, true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.N0), (CustomInputInfo)null, true),
            };
        }

        #endregion

        #region Control Groups

        /// <summary>
        /// Ship and part control-group inputs, each a ten-entry array.
        /// </summary>
        [InputCategory("Inputs/ControlGroups/Name")]
        public static class ControlGroups
        {
            /// <summary>
            /// F1 to F8 with Shift variants in COMMAND. The last two slots are unbound until the
            /// user assigns keys.
            /// </summary>
            [CustomInputArray("Inputs/ControlGroups/SelectShipGroupFmt", IndexOffset = 1)]
            public static readonly CustomInput[] SelectShipGroup = new CustomInput[] {
                new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F1), new CustomInputInfo(ViKey.Shift, ViKey.F1), true),
                new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F2), new CustomInputInfo(ViKey.Shift, ViKey.F2), true),
                new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F3), new CustomInputInfo(ViKey.Shift, ViKey.F3), true),
                new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F4), new CustomInputInfo(ViKey.Shift, ViKey.F4), true),
                new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F5), new CustomInputInfo(ViKey.Shift, ViKey.F5), true),
                new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F6), new CustomInputInfo(ViKey.Shift, ViKey.F6), true),
                new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F7), new CustomInputInfo(ViKey.Shift, ViKey.F7), true),
                new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F8), new CustomInputInfo(ViKey.Shift, ViKey.F8), true),
                new CustomInput(InputContexts.COMMAND, (CustomInputInfo)null, null, true),
                new CustomInput(InputContexts.COMMAND, (CustomInputInfo)null, null, true),
            };
            /// <summary>
            /// Ctrl+F1 to Ctrl+F8 with Ctrl+Shift variants in SHIP_CONTROL, while selection lives
            /// in COMMAND. The last two slots are unbound.
            /// </summary>
            [CustomInputArray("Inputs/ControlGroups/CreateShipGroupFmt", IndexOffset = 1)]
            public static readonly CustomInput[] CreateShipGroup = new CustomInput[] {
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F1), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F1), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F2), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F2), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F3), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F3), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F4), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F4), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F5), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F5), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F6), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F6), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F7), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F7), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F8), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F8), true),
                new CustomInput(InputContexts.SHIP_CONTROL, (CustomInputInfo)null, null, true),
                new CustomInput(InputContexts.SHIP_CONTROL, (CustomInputInfo)null, null, true),
            };
            /// <summary>
            /// Alt+F1 to Alt+F8 in SHIP_CONTROL; the last two slots are unbound.
            /// </summary>
            [CustomInputArray("Inputs/ControlGroups/RemoveFromShipGroupFmt", IndexOffset = 1)]
            public static readonly CustomInput[] RemoveFromShipGroup = new CustomInput[] {
                new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F1),
                new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F2),
                new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F3),
                new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F4),
                new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F5),
                new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F6),
                new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F7),
                new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F8),
                new CustomInput(InputContexts.SHIP_CONTROL, (CustomInputInfo)null, null, true),
                new CustomInput(InputContexts.SHIP_CONTROL, (CustomInputInfo)null, null, true),
            };
            /// <summary>
            /// Same field name as Parts.SelectPartGroup, but saved under
            /// 'ControlGroups/iN/SelectPartGroup', so the two never share a path. Keys 1 to 0, with
            /// Shift variants, in SHIP_CONTROL.
            /// </summary>
            [CustomInputArray("Inputs/ControlGroups/SelectPartGroupFmt", IndexOffset = 1)]
            public static readonly CustomInput[] SelectPartGroup = new CustomInput[] {
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.N1), new CustomInputInfo(ViKey.Shift, ViKey.N1), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.N2), new CustomInputInfo(ViKey.Shift, ViKey.N2), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.N3), new CustomInputInfo(ViKey.Shift, ViKey.N3), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.N4), new CustomInputInfo(ViKey.Shift, ViKey.N4), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.N5), new CustomInputInfo(ViKey.Shift, ViKey.N5), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.N6), new CustomInputInfo(ViKey.Shift, ViKey.N6), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.N7), new CustomInputInfo(ViKey.Shift, ViKey.N7), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.N8), new CustomInputInfo(ViKey.Shift, ViKey.N8), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.N9), new CustomInputInfo(ViKey.Shift, ViKey.N9), true),
                new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.N0), new CustomInputInfo(ViKey.Shift, ViKey.N0), true),
            };
            /// <summary>
            /// Ctrl with 1 to 0, plus Ctrl+Shift variants, in PARTS_CONTROL.
            /// </summary>
            [CustomInputArray("Inputs/ControlGroups/CreatePartGroupFmt", IndexOffset = 1)]
            public static readonly CustomInput[] CreatePartGroup = new CustomInput[] {
                new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.N1), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.N1), true),
                new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.N2), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.N2), true),
                new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.N3), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.N3), true),
                new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.N4), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.N4), true),
                new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.N5), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.N5), true),
                new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.N6), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.N6), true),
                new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.N7), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.N7), true),
                new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.N8), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.N8), true),
                new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.N9), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.N9), true),
                new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.N0), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.N0), true),
            };
            /// <summary>
            /// Alt with 1 to 0 in PARTS_CONTROL.
            /// </summary>
            [CustomInputArray("Inputs/ControlGroups/RemoveFromPartGroupFmt", IndexOffset = 1)]
            public static readonly CustomInput[] RemoveFromPartGroup = new CustomInput[] {
                new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.N1),
                new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.N2),
                new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.N3),
                new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.N4),
                new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.N5),
                new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.N6),
                new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.N7),
                new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.N8),
                new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.N9),
                new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.N0),
            };
        }

        #endregion

        #region Debug

        /// <summary>
        /// Has no InputCategory attribute, so ReadFrom and WriteTo skip it. These are plain
        /// InputButtons with fixed keys that cannot be rebound.
        /// </summary>
        public static class Debug
        {
            /// <summary>
            /// ButtonCombineMode.All requires every part at once: WorldMouseInputEnabled,
            /// Shift+Grave held, and the middle mouse button.
            /// </summary>
            public static readonly InputButton EditPart = new MultiInputButton(App.Input, ButtonCombineMode.All,
                s_worldMouseInputEnabled,
                App.Keyboard.CreateHotkey(ViKey.Shift, ViKey.Grave),
                App.Mouse.MiddleButton);
            /// <summary>
            /// Shift+Grave plus D or F, built directly from the keyboard with no context or
            /// condition.
            /// </summary>
            public static readonly InputButton DestroyPart = App.Keyboard.CreateHotkey(ViKey.Shift, ViKey.Grave, ViKey.D);
            public static readonly InputButton ToggleFire = App.Keyboard.CreateHotkey(ViKey.Shift, ViKey.Grave, ViKey.F);
        }

        #endregion

        #region Private members

        /// <summary>
        /// Wraps an integer axis and divides both its current and previous value by
        /// GuiRoot.GlobalUIScale each time it is read, so a change of scale takes effect on the
        /// next read.
        /// </summary>
        private class UIScaleInputAxis : InputIntAxis
        {
            /// <summary>
            /// The int cast truncates; at scale 1.5, an axis value of 901 reads as 600 and 899
            /// reads as 599.
            /// </summary>
            public override int Value => (int)(_axis.Value / GuiRoot.GlobalUIScale);
            public override int PrevValue => (int)(_axis.PrevValue / GuiRoot.GlobalUIScale);

            /// <summary>
            /// Both arguments are required, and null throws ArgumentNullException before any field
            /// is set.
            /// </summary>
            public UIScaleInputAxis(InputManager im, IInputAxis<int> axis)
            {
                if (im == null) throw new ArgumentNullException(nameof(im));
                if (axis == null) throw new ArgumentNullException(nameof(axis));

                _im = im;
                _axis = axis;
            }

            /// <summary>
            /// Returns the manager given to the constructor.
            /// </summary>
            protected override InputManager GetInputManager() => _im;

            private readonly InputManager _im;
            private readonly IInputAxis<int> _axis;
        }

        #endregion
    }
}
