/*
 * Tracks the local player's selection of ships and parts, stamping each with the App.Clock time it
 * was selected. Each frame it turns player input into selection changes, camera focus moves,
 * control-group edits and multiplayer inputs queued through Game.NetManager. HandleInput is the
 * per-frame entry point: it records where the command button went down, culls stale pending
 * commands and reads the modes from GetPlayerInputState. Command widgets get the first claim on
 * the cursor, and selection and ship commands run only when the widgets did not react. Commands
 * are built into PendingCommands when the command button is pressed, adjusted while it is held and
 * sent together on release, while context clicks on parts and nuggets go to the targeting, salvage
 * and collection helpers. Update, ship-split events and frame-of-reference events keep the
 * selection and the drag rectangle's anchor in step with the simulation.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Ships.Resources;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.IO;
using Halfling.Pooling;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using static Halfling.App;

namespace Garvetix.Simulation
{
    partial class PlayerInputHandler : SimComponent
    {
        /// <summary>
        /// Set to false in HandleInput on every frame where player control is disabled.
        /// </summary>
        bool _pressedToSelect;
        /// <summary>
        /// Camera-relative start corner of the drag selection rectangle. Null means no rectangle is
        /// being dragged, and WorldSelectionRect then returns null. HandleInput sets it back to
        /// null on any frame where the selection input did not run.
        /// </summary>
        Vector2? _camRelSelectionStart;
        /// <summary>
        /// Camera-relative end corner of the drag rectangle. WorldSelectionRect reads it only while
        /// _camRelSelectionStart is non-null.
        /// </summary>
        Vector2 _camRelSelectionEnd;
        /// <summary>
        /// A point kept in the coordinates of the current selection-rect frame of reference.
        /// OnFrameOfReferenceChanged re-expresses it in each new frame while a drag is in progress.
        /// </summary>
        Vector2 _prevFRViewLoc;
        /// <summary>
        /// Whether command widgets claimed the cursor this frame. HandleInput clears it before
        /// calling GetPlayerInputState, so only reads made after InputCommandWidgets in the same
        /// frame see the current result; GetPlayerInputState uses it to force showSelected.
        /// </summary>
        bool _commandWidgetsReacted;

        /// <summary>
        /// The keys are the current ship selection, so a ship appears at most once. The value is
        /// the clock time of its latest selection, and selecting an already selected ship again
        /// overwrites that time.
        /// </summary>
        readonly Dictionary<Ship, Time> _selectedShips = new Dictionary<Ship, Time>();
        /// <summary>
        /// Part selection is kept apart from ship selection: selecting or clearing parts never
        /// changes _selectedShips, and the reverse also holds.
        /// </summary>
        readonly Dictionary<Part, Time> _selectedParts = new Dictionary<Part, Time>();
        /// <summary>
        /// At most one pending command per ship. Entries are created when the command button is
        /// pressed, sent and cleared on release, and culled whenever the ship is no longer selected
        /// or the command reports itself invalid.
        /// </summary>
        public Dictionary<Ship, Command> PendingCommands { get; } = new Dictionary<Ship, Command>();

        /// <summary>
        /// A live view of the dictionary keys. Standard Dictionary behaviour makes enumerating it
        /// while the selection changes throw, which is why the predicate-based deselect methods
        /// collect their matches before removing them.
        /// </summary>
        public Dictionary<Ship, Time>.KeyCollection SelectedShips { get { return _selectedShips.Keys; } }
        public Dictionary<Part, Time>.KeyCollection SelectedParts { get { return _selectedParts.Keys; } }
        /// <summary>
        /// These filtered views are lazy LINQ queries, so each enumeration re-checks every selected
        /// ship against the current state instead of caching a result.
        /// </summary>
        public IEnumerable<Ship> SelectedViewableShips { get { return SelectedShips.Where(s => s.IsViewableByLocalPlayer); } }
        public IEnumerable<Ship> SelectedCommandableShips { get { return SelectedShips.Where(s => s.Commands.IsCommandableByLocalPlayer); } }
        public IEnumerable<Ship> SelectedCommandExecutableShips { get { return SelectedShips.Where(s => s.Commands.CanExecuteCommandsFromLocalPlayer); } }
        public IEnumerable<Ship> SelectedCrewCommandableShips { get { return SelectedShips.Where(s => s.Commands.CanExecuteCrewCommandsFromLocalPlayer); } }
        /// <summary>
        /// Each camera-relative corner is mapped to world space and then to screen space. The two
        /// are bounded as an axis-aligned screen rectangle, which is mapped back into world space
        /// as a RotRect, so the rectangle stays aligned with the screen's axes.
        /// </summary>
        public RotRect? WorldSelectionRect
        {
            get
            {
                if (_camRelSelectionStart == null)
                    return null;
                Vector2 p1m = Sim.Viewport.TransformScreenPointFromWorld(TransformWorldPointFromCamRel(_camRelSelectionStart.Value));
                Vector2 p2m = Sim.Viewport.TransformScreenPointFromWorld(TransformWorldPointFromCamRel(_camRelSelectionEnd));
                Rect r = Rect.BoundPoints(ref p1m, ref p2m);
                // A tiny rectangle is treated as a zero-size rectangle at the cursor.
                if (r.Width < 5 && r.Height < 5)
                    r = new Rect(Mouse.Location, Vector2.Zero);
                // For example, a drag of 3 by 4 pixels becomes a zero-size rectangle at
                // Mouse.Location, while a drag of 3 by 40 pixels stays a thin rectangle, because
                // both sides must be under 5 pixels.
                return Sim.Viewport.TransformScreenShapeToWorld<RotRect>(r);
            }
        }
        /// <summary>
        /// False while any GUI selection state is active or the ship GUI has an open toolbox.
        /// HandleInput then skips widget, selection, command and formation handling, although the
        /// hotkey blocks can still run when the selection state allows them.
        /// </summary>
        public bool IsPlayerControlEnabled { get { return Game.Gui.GetSelectionState(false) == null && !Game.Gui.ShipGui.HasOpenToolbox; } }
        /// <summary>If the player has pressed the command button (left-click), this is the mouse location (in screen space)
        /// where it was. Null if the player isn't holding the button.</summary>
        public IntVector2? ScreenMouseLocOnCommandPressed { get; private set; }

        /// <summary>
        /// Sets the update bucket, wires the ship add and remove events and the camera's
        /// frame-of-reference event, and registers the component with the simulation.
        /// </summary>
        public PlayerInputHandler(SimRoot sim)
            : base(sim)
        {
            UpdateBucket = 18;
            // Ships added from now on get OnShipSplit attached, and OnShipRemoving detaches it
            // again, so a ship that leaves the simulation no longer forwards splits here.
            sim.Ships.Added += OnShipAdded;
            Sim.Ships.Removing += OnShipRemoving;
            sim.Camera.ViewController.FrameOfReferenceChanged += OnFrameOfReferenceChanged;
            sim.Components.Add(this);
        }

        /// <summary>
        /// Culls before writing, so ships and parts that have left the simulation or the local
        /// player's sight are not saved. The keys are copied into new HashSets, so the saved sets
        /// hold no timestamps.
        /// </summary>
        public void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            CullSelectedShipsAndParts();
            writer.WriteToPath("SelectedShips", new HashSet<Ship>(_selectedShips.Keys));
            writer.WriteToPath("SelectedParts", new HashSet<Part>(_selectedParts.Keys));
        }

        /// <summary>
        /// Adds what was saved to the current selection rather than replacing it. A missing path
        /// leaves that set untouched. Restored entries get the current clock time, not their
        /// original selection time.
        /// </summary>
        public void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            if (reader.HasValueAt("SelectedShips"))
                SelectShips(reader.ReadFromPath<HashSet<Ship>>("SelectedShips"));
            if (reader.HasValueAt("SelectedParts"))
                SelectParts(reader.ReadFromPath<HashSet<Part>>("SelectedParts"));
        }

        public void HandleInput()
        {
            // The screen location is captured on the frame the button goes down and kept while it
            // is held. HoldClickAdjust later reads .Value on this property, relying on it being
            // set whenever Command is held.
            if (Inputs.Game.Command.WasPressed)
                ScreenMouseLocOnCommandPressed = Mouse.Location;
            else if (!Inputs.Game.Command)
                ScreenMouseLocOnCommandPressed = null;
            // Culling has to happen before GetPlayerInputState, because focus mode and parts mode
            // depend on PendingCommands.Count.
            CullPendingCommands();
            _commandWidgetsReacted = false;

            GetPlayerInputState(out bool showSelected, out bool appendMode, out bool widgetCommandingMode, out bool focusMode, out var partsMode);
            // Becomes true only when the selection input actually ran this frame. If it stays
            // false, the drag rectangle is dropped further down.
            bool selectionNotReserved = false;
            if (IsPlayerControlEnabled)
            {
                if (focusMode)
                    Game.Cursor = Sim.Rules.SimGui.FocusModeCursor;
                else if (partsMode == PartInputMode.On)
                    Game.Cursor = Sim.Rules.SimGui.PartModeCursor;

                // Widgets get the first claim on the cursor. When they react, neither selection
                // nor ship commands run this frame, so a single click cannot both work a widget
                // and select or command ships.
                _commandWidgetsReacted = InputCommandWidgets(widgetCommandingMode, appendMode);
                if (!_commandWidgetsReacted)
                {
                    InputSelectShipsAndParts(appendMode, focusMode, partsMode);
                    selectionNotReserved = true;
                    // In focus mode the selection input still runs, but no ship commands are
                    // issued.
                    if (!focusMode)
                        InputShipCommands(appendMode, partsMode);
                }
                // Index i picks a built-in formation when it is below Formations.Length. The next
                // CustomFormations.Length indices map to custom formation ids i minus
                // Formations.Length. For example, with 4 built-in and 3 custom formations, key 5
                // uses custom id 1 and key 7 does nothing. An id missing from the player's memory
                // also does nothing.
                for (int i = 0; i < Inputs.Formations.MakeFormation.Length; i++)
                {
                    if (Inputs.Formations.MakeFormation[i].WasPressed)
                    {
                        // The != acts as XOR: holding InvertCollisionAvoidance flips whatever the
                        // EnableCollisionAvoidance setting says.
                        bool collisionAvoidance = Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance;
                        if (i < GameApp.Rules.Formations.Length)
                        {
                            var input = GameApp.Rules.Formations[i].MakeFormationInput(SelectedCommandExecutableShips, collisionAvoidance, true);
                            Game.NetManager.EnqueueInput(input);
                        }
                        else if (i < GameApp.Rules.CustomFormations.Length + GameApp.Rules.Formations.Length)
                        {
                            int id = i - GameApp.Rules.Formations.Length;
                            if (Game.LocalPlayerMemory.CustomFormations.TryGetValue(id, out var formation))
                            {
                                var input = formation.MakeFormationInput(SelectedCommandExecutableShips, collisionAvoidance, true);
                                Game.NetManager.EnqueueInput(input);
                            }
                        }
                    }
                }
            }
            else
                _pressedToSelect = false;
            // The ship control-group hotkeys also work when the active GUI selection state allows
            // ship selection hotkeys, even though the rest of player control is disabled.
            if (IsPlayerControlEnabled || (Game.Gui.GetSelectionState(false)?.AllowShipSelectionHotkeys ?? false))
            {
                // Select control groups
                for (int i = 0; i < Inputs.ControlGroups.SelectShipGroup.Length; ++i)
                {
                    // When the current selection already equals this group and no parts are
                    // selected, the press only moves the camera onto the group. Otherwise the
                    // group replaces the ship selection (or is added to it while AppendSelection
                    // is held), and the part selection is always cleared.
                    if (Inputs.ControlGroups.SelectShipGroup[i].WasPressed)
                    {
                        using (var ships = TempList<Ship>.Alloc())
                        {
                            var playerKey = Game.Mode.LocalMetadataPlayerKey;
                            Sim.Ships.GetInControlGroup(playerKey, i, ships);
                            if (ships.Count > 0)
                            {
                                if (SelectedParts.Count == 0 && SelectedShips.UnorderedEqual(ships))
                                    Sim.Camera.ViewController.FocusOn(ships, false, playSound: true);
                                else
                                {
                                    if (!Inputs.Game.AppendSelection)
                                        ClearSelectedShips();
                                    ClearSelectedParts();
                                    SelectShips(ships);
                                    App.Audio.Play(Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
                                }
                            }
                        }
                    }
                }
                for (int i = 0; i < Inputs.ControlGroups.CreateShipGroup.Length; ++i)
                {
                    // Without AppendSelection, group i is first removed from every ship that holds
                    // it for the local player, so the group ends up as exactly the selected ships;
                    // with append, the selected ships join the existing members. All changes are
                    // sent as network inputs rather than applied here.
                    if (Inputs.ControlGroups.CreateShipGroup[i].WasPressed && SelectedShips.Count > 0 && SelectedParts.Count == 0)
                    {
                        if (!Inputs.Game.AppendSelection)
                        {
                            var playerKey = Game.Mode.LocalMetadataPlayerKey;
                            foreach (var ship in Sim.Ships)
                                if (ship.Metadata.ControlGroupsByPlayer.TryGetValue(playerKey, out var groups) && groups.Contains(i))
                                    Game.NetManager.EnqueueInput(new MPRemoveShipGroupInput(ship, i));
                        }
                        foreach (var ship in SelectedShips)
                            Game.NetManager.EnqueueInput(new MPAddShipGroupInput(ship, i));
                    }
                }
                for (int i = 0; i < Inputs.ControlGroups.RemoveFromShipGroup.Length; i++)
                {
                    // Requires a ship selection with no parts selected and removes each selected
                    // ship from group i through network inputs.
                    if (Inputs.ControlGroups.RemoveFromShipGroup[i].WasPressed && SelectedShips.Count > 0 && SelectedParts.Count == 0)
                    {
                        foreach (var ship in SelectedShips)
                            Game.NetManager.EnqueueInput(new MPRemoveShipGroupInput(ship, i));
                    }
                }
                // Select all ships button
                if (Inputs.Game.SelectAllShips.WasPressed)
                    SelectShips(Sim.Ships.Where(s => s.IsLocalPlayerShip), true);
            }
            // The part-group hotkeys have their own gate, so a GUI selection state can allow them
            // independently of the ship hotkeys.
            if (IsPlayerControlEnabled || (Game.Gui.GetSelectionState(false)?.AllowPartSelectionHotkeys ?? false))
            {
                for (int i = 0; i < Inputs.ControlGroups.SelectPartGroup.Length; ++i)
                {
                    if (Inputs.ControlGroups.SelectPartGroup[i].WasPressed)
                    {
                        using (var parts = TempList<Part>.Alloc())
                        {
                            // With ships selected, only groups on the selected commandable ships
                            // are searched; with no ships selected, groups on all of the local
                            // player's ships are searched.
                            if (SelectedShips.Count > 0)
                            {
                                foreach (var ship in SelectedCommandableShips)
                                    ship.Metadata.GetPartsInControlGroup(i, parts);
                            }
                            else
                            {
                                foreach (var ship in Sim.Ships.LocalPlayerShips)
                                    ship.Metadata.GetPartsInControlGroup(i, parts);
                            }
                            // Without append, the found parts replace the part selection; the ship
                            // selection is never touched here. An empty result changes nothing.
                            if (parts.Count > 0)
                            {
                                if (!Inputs.Game.AppendSelection)
                                    ClearSelectedParts();
                                SelectParts(parts, true);
                            }
                        }
                    }
                }
                for (int i = 0; i < Inputs.ControlGroups.CreatePartGroup.Length; ++i)
                {
                    // Builds one MPSetPartGroupInput per ship that owns a selected part, each
                    // carrying the group's full new member list. Without append the list starts
                    // empty; with append it starts from the current members. For example, selected
                    // parts A1 and A2 on ship A and B1 on ship B send two inputs: A's group {A1,
                    // A2} and B's group {B1}. Ships with no selected part keep their group i.
                    if (Inputs.ControlGroups.CreatePartGroup[i].WasPressed && SelectedParts.Count > 0)
                    {
                        using (var inputs = TempDictionary<Ship, MPSetPartGroupInput>.Alloc())
                        {
                            foreach (var part in SelectedParts)
                            {
                                if (!inputs.TryGetValue(part.Ship, out var input))
                                {
                                    input = new MPSetPartGroupInput(part.Ship, i, null);
                                    if (Inputs.Game.AppendSelection && part.Ship.Metadata.PartControlGroups.TryGetValue(i, out var parts))
                                        input.Parts.AddRange(parts);
                                    inputs.Add(part.Ship, input);
                                }
                                input.Parts.Add(new PartSaveData(part));
                            }
                            foreach (var input in inputs.Values)
                                Game.NetManager.EnqueueInput(input);
                        }
                    }
                }
                for (int i = 0; i < Inputs.ControlGroups.RemoveFromPartGroup.Length; ++i)
                {
                    // Per ship, the list starts from the group's current members, each selected
                    // part on that ship is removed from it, and the remaining list is sent as the
                    // group's new contents.
                    if (Inputs.ControlGroups.RemoveFromPartGroup[i].WasPressed && SelectedParts.Count > 0)
                    {
                        using (var inputs = TempDictionary<Ship, MPSetPartGroupInput>.Alloc())
                        {
                            foreach (var part in SelectedParts)
                            {
                                if (!inputs.TryGetValue(part.Ship, out var input))
                                {
                                    input = new MPSetPartGroupInput(part.Ship, i, null);
                                    if (part.Ship.Metadata.PartControlGroups.TryGetValue(i, out var parts))
                                        input.Parts.AddRange(parts);
                                    inputs.Add(part.Ship, input);
                                }
                                input.Parts.Remove(new PartSaveData(part));
                            }
                            foreach (var input in inputs.Values)
                                Game.NetManager.EnqueueInput(input);
                        }
                    }
                }
                // Select all parts button
                if (Inputs.Game.SelectAllParts.WasPressed)
                {
                    // Every part of every selected ship is added to the part selection, including
                    // parts on ships the player cannot command. SelectPart runs without sound, so
                    // the sound plays at most once, and only if at least one part was found.
                    bool anyFound = false;
                    foreach (var ship in SelectedShips)
                    {
                        foreach (var part in ship.Parts)
                        {
                            SelectPart(part);
                            anyFound = true;
                        }
                    }
                    if (anyFound)
                        App.Audio.Play(Sim.Rules.SimGui.PartSelectSound);
                }
            }
            // Any frame that skipped the selection input, for example because widgets reacted or
            // control was disabled, drops the drag rectangle.
            if (!selectionNotReserved)
                _camRelSelectionStart = null;
            // A part selection takes precedence over a ship selection for the focus hotkeys.
            if (SelectedParts.Count > 0)
            {
                // Focuses on the parts. When all of them belong to one ship, both the frame of
                // reference and the frame of rotation lock to that ship; otherwise both are
                // cleared. The target rotation comes from the flight direction of an arbitrary
                // part's ship plus ninety degrees.
                if (Inputs.View.RotationFocusSelected.WasPressed)
                {
                    Sim.Camera.ViewController.FocusOn(SelectedParts, Inputs.Game.AppendSelection, playSound: true, false, false);
                    var anyPart = SelectedParts.GetAnyItem();
                    // Is the part selection from the same ship?
                    bool singleShip = SelectedParts.All(p => p.Ship == anyPart.Ship);
                    Sim.Camera.ViewController.SetFrameOfReference(singleShip ? anyPart.Ship : null);
                    Sim.Camera.ViewController.SetFrameOfRotation(singleShip ? anyPart.Ship : null);
                    Sim.Camera.ViewController.FRTargetRotation = anyPart.Ship.FlightDirection + (float)Angle.Ninety;
                }
                else if (Inputs.View.FocusSelected.WasPressed)
                {
                    // Plain focus sets the frame of reference the same way. It keeps an existing
                    // rotation lock only when that lock is on the parts' single ship, and clears
                    // it otherwise.
                    Sim.Camera.ViewController.FocusOn(SelectedParts, Inputs.Game.AppendSelection, playSound: true, false, false);
                    var anyPart = SelectedParts.GetAnyItem();
                    // Is the part selection from the same ship?
                    bool singleShip = SelectedParts.All(p => p.Ship == anyPart.Ship);
                    Sim.Camera.ViewController.SetFrameOfReference(singleShip ? anyPart.Ship : null);
                    if (singleShip && Sim.Camera.ViewController.FrameOfRotation == anyPart.Ship)
                        ; // Keep rotation (rotation-locked recon)
                    else
                        Sim.Camera.ViewController.SetFrameOfRotation(null);
                }
            }
            else if (SelectedShips.Count > 0)
            {
                // While the camera is in an UnbreakableFrameOfReference, the midpoint and target
                // focus keys are ignored, and focusing on selected ships leaves the frames alone.
                bool recon = Sim.Camera.ViewController.FrameOfReference is UnbreakableFrameOfReference;
                if (Inputs.View.FocusMidpoint.WasPressed && !recon)
                {
                    // Gathers each selected ship whose displayed command is an attack, together
                    // with its target, and focuses only when at least two distinct ships result.
                    // For example, one ship attacking another gives a set of two, and the camera
                    // frames both.
                    var ships = new HashSet<Ship>();
                    foreach (var ship in SelectedShips)
                    {
                        if (ship.Commands.CurDisplayedCommand is AttackCommand attackCmd)
                        {
                            ships.Add(ship);
                            ships.Add(attackCmd.Target);
                        }
                    }
                    if (ships.Count > 1)
                    {
                        Sim.Camera.ViewController.FocusOn(ships, Inputs.Game.AppendSelection, playSound: true);
                    }
                }
                else if (Inputs.View.RotationFocusTargets.WasPressed && !recon)
                {
                    // Collects the distinct attack targets. A single target gets focus and frame
                    // locks; recon is always false inside this branch, so cancelOnArrival is false
                    // and both frames are set. Several targets get a group focus with no frame
                    // change, and none does nothing.
                    var targets = new HashSet<Ship>();
                    foreach (var ship in SelectedShips)
                    {
                        if (ship.Commands.CurDisplayedCommand is AttackCommand attackCmd)
                            targets.Add(attackCmd.Target);
                    }
                    if (targets.Count == 1)
                    {
                        var target = targets.GetAnyItem();
                        Sim.Camera.ViewController.FocusOn(target, Inputs.Game.AppendSelection, 
                            playSound: true, cancelOnArrival: recon, setFrameOfReference: !recon, setFrameOfRotation: !recon, true);
                    }
                    else if (targets.Count > 1)
                    {
                        Sim.Camera.ViewController.FocusOn(targets, Inputs.Game.AppendSelection, playSound: true);
                    }
                }
                else if (Inputs.View.FocusTargets.WasPressed && !recon)
                {
                    // Same target collection as the rotation variant. With a single target, the
                    // rotation lock is cleared unless the camera is already rotating with that
                    // target.
                    var targets = new HashSet<Ship>();
                    foreach (var ship in SelectedShips)
                    {
                        if (ship.Commands.CurDisplayedCommand is AttackCommand attackCmd)
                            targets.Add(attackCmd.Target);
                    }
                    if (targets.Count == 1)
                    {
                        var target = targets.GetAnyItem();
                        Sim.Camera.ViewController.FocusOn(target, Inputs.Game.AppendSelection, 
                            playSound: true, clearFrameOfRotation: Sim.Camera.ViewController.FrameOfRotation != target);
                    }
                    else if (targets.Count > 1)
                    {
                        Sim.Camera.ViewController.FocusOn(targets, Inputs.Game.AppendSelection, playSound: true);
                    }
                }
                else
                {
                    // For a single ship outside recon, FocusOn sets both frames. In recon FocusOn
                    // leaves the frames alone, but the rotation frame is still set to the ship
                    // afterwards. The target rotation is the flight direction plus ninety degrees,
                    // and several ships get a plain group focus.
                    if (Inputs.View.RotationFocusSelected.WasPressed)
                    {
                        if (SelectedShips.Count == 1)
                        {
                            var ship = SelectedShips.GetAnyItem();
                            Sim.Camera.ViewController.FocusOn(ship, Inputs.Game.AppendSelection, playSound: true,
                                cancelOnArrival: recon, setFrameOfReference: !recon, setFrameOfRotation: !recon);
                            if (recon)
                                Sim.Camera.ViewController.SetFrameOfRotation(ship);
                            Sim.Camera.ViewController.FRTargetRotation = ship.FlightDirection + (float)Angle.Ninety;
                        }
                        else
                            Sim.Camera.ViewController.FocusOn(SelectedShips, Inputs.Game.AppendSelection, playSound: true);
                    }
                    else if (Inputs.View.FocusSelected.WasPressed)
                    {
                        // For a single ship outside recon, this sets the frame of reference and
                        // clears rotation unless rotation already follows this ship. In recon both
                        // frames stay as they were.
                        if (SelectedShips.Count == 1)
                        {
                            var ship = SelectedShips.GetAnyItem();
                            Sim.Camera.ViewController.FocusOn(ship, Inputs.Game.AppendSelection, playSound: true,
                                cancelOnArrival: recon, setFrameOfReference: !recon, clearFrameOfRotation: !recon && Sim.Camera.ViewController.FrameOfRotation != ship);
                        }
                        else
                            Sim.Camera.ViewController.FocusOn(SelectedShips, Inputs.Game.AppendSelection, playSound: true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the ship was not selected before. Selecting it again still
        /// refreshes its timestamp and still plays the sound when asked.
        /// </summary>
        public bool SelectShip(Ship ship, bool playSound = false)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));
            bool selected = !_selectedShips.ContainsKey(ship);
            _selectedShips[ship] = App.Clock.Time;
            if (playSound)
                App.Audio.Play(Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
            return selected;
        }

        /// <summary>
        /// Adds or refreshes every ship with the same timestamp. The sound plays once when
        /// requested, even if the sequence was empty. A null element would throw from the
        /// dictionary.
        /// </summary>
        public void SelectShips(IEnumerable<Ship> ships, bool playSound = false)
        {
            if (ships == null)
                throw new ArgumentNullException(nameof(ships));
            foreach (var ship in ships)
                _selectedShips[ship] = App.Clock.Time;
            if (playSound)
                App.Audio.Play(Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
        }

        /// <summary>
        /// Returns whether the ship was selected before it was removed.
        /// </summary>
        public bool DeselectShip(Ship ship)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));
            return _selectedShips.Remove(ship);
        }

        public void DeselectShips(IEnumerable<Ship> ships)
        {
            if (ships == null)
                throw new ArgumentNullException(nameof(ships));
            foreach (var ship in ships)
                _selectedShips.Remove(ship);
        }

        /// <summary>
        /// Matches are gathered into a temporary list first, because removing keys while
        /// enumerating SelectedShips would throw.
        /// </summary>
        public void DeselectShips(Predicate<Ship> predicate)
        {
            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));
            using (var toRemove = TempList<Ship>.Alloc())
            {
                foreach (var ship in SelectedShips)
                    if (predicate(ship))
                        toRemove.Add(ship);
                foreach (var ship in toRemove)
                    _selectedShips.Remove(ship);
            }
        }

        /// <summary>
        /// Clears only ships; selected parts stay, and pending commands for these ships are removed
        /// at the next cull.
        /// </summary>
        public void ClearSelectedShips()
        {
            _selectedShips.Clear();
        }

        /// <summary>
        /// A null ship just empties the selection with no sound; otherwise the selection becomes
        /// exactly that ship.
        /// </summary>
        public void SelectSingleShip(Ship ship, bool playSound = false)
        {
            _selectedShips.Clear();
            if (ship != null)
            {
                _selectedShips[ship] = App.Clock.Time;
                if (playSound)
                    App.Audio.Play(Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
            }
        }

        /// <summary>
        /// A null ship throws from the dictionary lookup, since there is no explicit check here.
        /// </summary>
        public bool IsShipSelected(Ship ship)
        {
            return _selectedShips.ContainsKey(ship);
        }

        /// <summary>
        /// Returns the clock time of the ship's latest selection, or null when it is not selected.
        /// </summary>
        public Time? GetShipSelectedTime(Ship ship)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));
            if (_selectedShips.TryGetValue(ship, out Time time))
                return time;
            return null;
        }

        /// <summary>
        /// Works like SelectShip: true only for a newly selected part, and the timestamp is
        /// refreshed either way.
        /// </summary>
        public bool SelectPart(Part part, bool playSound = false)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));
            bool selected = !_selectedParts.ContainsKey(part);
            _selectedParts[part] = App.Clock.Time;
            if (playSound)
                App.Audio.Play(Sim.Rules.SimGui.PartSelectSound, AudioGroups.Interface);
            return selected;
        }

        public void SelectParts(IEnumerable<Part> parts, bool playSound = false)
        {
            if (parts == null)
                throw new ArgumentNullException(nameof(parts));
            foreach (var part in parts)
                _selectedParts[part] = App.Clock.Time;
            if (playSound)
                App.Audio.Play(Sim.Rules.SimGui.PartSelectSound, AudioGroups.Interface);
        }

        /// <summary>
        /// Whether the deselect sound plays depends only on playSound, not on whether the part was
        /// selected. The return value tells whether it was.
        /// </summary>
        public bool DeselectPart(Part part, bool playSound = false)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));
            if (playSound)
                App.Audio.Play(Sim.Rules.SimGui.PartDeselectSound, AudioGroups.Interface);
            return _selectedParts.Remove(part);
        }

        public void DeselectParts(IEnumerable<Part> parts, bool playSound = false)
        {
            if (parts == null)
                throw new ArgumentNullException(nameof(parts));
            foreach (var part in parts)
                _selectedParts.Remove(part);
            if (playSound)
                App.Audio.Play(Sim.Rules.SimGui.PartDeselectSound, AudioGroups.Interface);
        }

        /// <summary>
        /// Uses the same two-pass removal as the ship version. The sound, when requested, plays
        /// even if nothing matched.
        /// </summary>
        public void DeselectParts(Predicate<Part> predicate, bool playSound = false)
        {
            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));
            using (var toRemove = TempList<Part>.Alloc())
            {
                foreach (var part in SelectedParts)
                    if (predicate(part))
                        toRemove.Add(part);
                foreach (var part in toRemove)
                    _selectedParts.Remove(part);
            }
            if (playSound)
                App.Audio.Play(Sim.Rules.SimGui.PartDeselectSound, AudioGroups.Interface);
        }

        public void ClearSelectedParts(bool playSound = false)
        {
            _selectedParts.Clear();
            if (playSound)
                App.Audio.Play(Sim.Rules.SimGui.PartDeselectSound, AudioGroups.Interface);
        }

        /// <summary>
        /// A null part empties the part selection with no sound, and the ship selection is left
        /// alone.
        /// </summary>
        public void SelectSinglePart(Part part, bool playSound = false)
        {
            _selectedParts.Clear();
            if (part != null)
            {
                _selectedParts[part] = App.Clock.Time;
                if (playSound)
                    App.Audio.Play(Sim.Rules.SimGui.PartSelectSound, AudioGroups.Interface);
            }
        }

        /// <summary>
        /// A null part throws from the dictionary lookup.
        /// </summary>
        public bool IsPartSelected(Part part)
        {
            return _selectedParts.ContainsKey(part);
        }

        public Time? GetPartSelectedTime(Part part)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));
            if (_selectedParts.TryGetValue(part, out Time time))
                return time;
            return null;
        }

        /// <summary>
        /// Adds nothing when no rectangle is being dragged. Only ships in sight are considered, and
        /// the filters run on a temporary list that is then appended, so entries already in found
        /// are never removed. Each prefer filter narrows only when at least one ship matches it.
        /// For example, two enemy ships and one own ship give just the own ship, while two enemies
        /// alone are both kept.
        /// </summary>
        public void GetShipsInSelectionRect(ICollection<Ship> found, bool onlySelectable = false, bool preferLocalPlayerShips = false, bool preferSignificantShips = false)
        {
            var rect = WorldSelectionRect;
            if (rect != null)
            {
                if (onlySelectable || preferLocalPlayerShips || preferSignificantShips)
                {
                    using (var foundTemp = TempList<Ship>.Alloc())
                    {
                        GetShipsInRect(rect.Value, foundTemp, inSightOnly: true);
                        if (onlySelectable)
                            foundTemp.RemoveAll(s => !s.IsSelectable);
                        if (preferLocalPlayerShips)
                            if (foundTemp.Any(s => s.IsLocalPlayerShip))
                                foundTemp.RemoveAll(s => !s.IsLocalPlayerShip);
                        if (preferSignificantShips)
                            if (foundTemp.Any(s => s.IsSignificant))
                                foundTemp.RemoveAll(s => !s.IsSignificant);
                        found.AddRange(foundTemp);
                    }
                }
                else
                    GetShipsInRect(rect.Value, found, inSightOnly: true);
            }
        }

        /// <summary>
        /// Calls GetShipsInSelectionRect without the prefer filters, which could only remove ships
        /// when some ship matched them and so never change whether the result is empty.
        /// </summary>
        public bool HasShipsInSelectionRect(bool onlySelectable = false)
        {
            using (var temp = TempList<Ship>.Alloc())
            {
                GetShipsInSelectionRect(temp, onlySelectable);
                return temp.Count > 0;
            }
        }

        /// <summary>
        /// Returns nothing for a null ship or when no rectangle exists. It also returns nothing
        /// when the rectangle is effectively a point and a nugget lies under the cursor, so a click
        /// on a nugget does not pick the parts beneath it.
        /// </summary>
        public void GetPartsInSelectionRect(Ship ship, ICollection<Part> found)
        {
            if (ship == null)
                return;
            var rect = WorldSelectionRect;
            if (rect == null)
                return;
            if (rect.Value.Size.Length < 0.01f && GetNuggetUnderCursor() != null)
                return;
            using (var parts = TempList<Part>.Alloc())
            {
                ship.Parts.FindIntersectsWithWorldShape(rect.Value, parts);
                parts.RemoveAll(p => !p.IsWithinSightOfLocalPlayer);
                if (parts.Count > 0)
                {
                    // Only the parts tied for the highest SelectionPriority among the visible hits
                    // are returned. For example, hits with priorities 1, 3 and 3 return the two
                    // parts with priority 3.
                    int highestPriority = parts.Max(p => p.Rules.SelectionPriority);
                    found.AddRange(parts.Where(p => p.Rules.SelectionPriority == highestPriority));
                }
            }
        }

        public Part GetPartUnderCursor(Ship ship)
        {
            // With a nugget under the cursor, the part is suppressed when a GUI selection state is
            // active, or when not every selected ship follows this ship with click-through
            // allowed. With nothing selected, All is vacuously true, so the nugget blocks the part
            // only when a GUI selection state is active.
            if (GetNuggetUnderCursor() != null && (Game?.Gui.GetSelectionState(false) != null || !SelectedShips.All(s =>
            {
                var followCmd = s.Commands.CurDisplayedCommand as BaseFollowCommand;
                return followCmd != null && followCmd.Target == ship && followCmd.AllowCommandContextClickThrough;
            })))
                return null;
            // A null ship yields null, and so does a part outside the local player's sight.
            var part = ship?.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc);
            if (part == null || !part.IsWithinSightOfLocalPlayer)
                return null;
            return part;
        }

        public Part GetPartUnderCursor()
        {
            return GetPartUnderCursor(GetShipUnderCursor());
        }

        public bool HasPartsInSelectionRect(Ship ship)
        {
            using (var temp = TempList<Part>.Alloc())
            {
                GetPartsInSelectionRect(ship, temp);
                return temp.Count > 0;
            }
        }

        /// <summary>
        /// Among the visible nuggets under the world mouse point, it returns the one whose location
        /// is nearest that point, or null when there are none. Squared distance keeps the same
        /// ordering without a square root, and the strict comparison keeps the earlier nugget on a
        /// tie.
        /// </summary>
        public Nugget GetNuggetUnderCursor()
        {
            using (var nuggets = TempList<Nugget>.Alloc())
            {
                var pt = Sim.WorldMouseLoc;
                Sim.Nuggets.FindUnderPoint(pt, nuggets, n => n.IsWithinSightOfLocalPlayer);
                float closestDist = float.PositiveInfinity;
                Nugget closest = null;
                for (int i = 0; i < nuggets.Count; i++)
                {
                    var nugget = nuggets[i];
                    float dist = nugget.WorldLocation.DistanceSquaredTo(pt);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closest = nugget;
                    }
                }
                return closest;
            }
        }

        /// <summary>
        /// Appends further visible nuggets of the context nugget's resource type found in the view
        /// rectangle, nearest to the context nugget first. Each must fit whole into the remaining
        /// capacity and must not already be anticipated for pickup by any selected crew-commandable
        /// ship. The context nugget itself is skipped and does not reduce the capacity.
        /// </summary>
        public void GetAdditionalNuggetsToCollect(Nugget contextNugget, List<Nugget> nuggets)
        {
            if (contextNugget == null)
                throw new ArgumentNullException(nameof(contextNugget));
            if (nuggets == null)
                throw new ArgumentNullException(nameof(nuggets));

            int capacity = CalculateCapacity();
            if (capacity > 0)
            {
                using (var found = TempList<Nugget>.Alloc())
                {
                    Sim.Nuggets.FindIntersectingWith(Sim.WorldViewRect, found);
                    found.Sort((n1, n2) => n1.WorldLocation.DistanceSquaredTo(contextNugget.WorldLocation).CompareTo(n2.WorldLocation.DistanceSquaredTo(contextNugget.WorldLocation)));
                    // A nugget too large for the remaining capacity is skipped, but scanning goes
                    // on. For example, with capacity 10, a nearest nugget of 12 is skipped, the
                    // next of 6 is taken leaving 4, and one of 3 is then taken leaving 1.
                    for (int i = 0; i < found.Count && capacity > 0; i++)
                    {
                        var n = found[i];
                        if (n != contextNugget &&
                            n.ResourceType == contextNugget.ResourceType &&
                            n.Quantity <= capacity &&
                            n.IsWithinSightOfLocalPlayer &&
                            SelectedCrewCommandableShips.All(s => s.Resources.GetAnticipatedPickUp(n, MPValueType.Displayed) == 0))
                        {
                            nuggets.Add(n);
                            capacity -= n.Quantity;
                        }
                    }
                }
            }

            // Sums each crew-commandable selected ship's free room for the resource twice: once
            // with typed storage only and once with untyped storage included. Each difference is
            // clamped at zero per ship, so one overfull ship cannot cancel another ship's room.
            int CalculateCapacity()
            {
                int capacity = 0;
                int maxCapacity = 0;
                foreach (var ship in SelectedCrewCommandableShips)
                {
                    // The current amount uses displayed values, while both capacities use
                    // confirmed values.
                    int curCount = ship.Resources.GetResourceTotal(contextNugget.ResourceType,
                        includeStored: true, includeCarried: true, includeOffShipCarried: false, includeAnticipatedDeliveries: true, valueType: MPValueType.Displayed);
                    int curCapacity = ship.Resources.GetCapacityTotal(contextNugget.ResourceType,
                        includeImplicit: true, includeUntyped: false, applyResourceLimit: true, valueType: MPValueType.Confirmed);
                    int curMaxCapacity = ship.Resources.GetCapacityTotal(contextNugget.ResourceType,
                        includeImplicit: true, includeUntyped: true, applyResourceLimit: true, valueType: MPValueType.Confirmed);
                    capacity += Mathx.Max(curCapacity - curCount, 0);
                    maxCapacity += Mathx.Max(curMaxCapacity - curCount, 0);
                }
                // For example, a ship with typed capacity 20 holding 15 gives capacity 5, and a
                // max capacity of 50 gives maxCapacity 35. A context nugget of 8 exceeds 5, and 35
                // is more than 5, so a resource with MaxStackSize 10 returns 10. With MaxStackSize
                // 1 it returns 35, and with no extra untyped room it returns 0.
                if (capacity >= contextNugget.Quantity)
                    return capacity;
                if (maxCapacity > capacity)
                {
                    if (contextNugget.ResourceTypeRules.MaxStackSize > 1)
                        return contextNugget.ResourceTypeRules.MaxStackSize;
                    return maxCapacity;
                }
                return 0;
            }
        }

        /// <summary>
        /// Adds in-sight ships inside the rectangle that can run commands from the local player;
        /// nothing happens while no rectangle exists.
        /// </summary>
        public void GetCommandableShipsInSelectionRect(ICollection<Ship> found)
        {
            var rect = WorldSelectionRect;
            if (rect != null)
                GetShipsInRect(rect.Value, found, inSightOnly: true, condition: ship => ship.Commands.CanExecuteCommandsFromLocalPlayer);
        }

        /// <summary>Returns the one ship that is selected, if only one ship is selected with no selected parts. Otherwise,
        /// returns null.</summary>
        public Ship GetSingleSelectedShip(bool allowSelectedParts = true)
        {
            // With the default allowSelectedParts of true, selected parts do not prevent a result.
            // Passing false requires the part selection to be empty.
            if (SelectedShips.Count != 1 || (!allowSelectedParts && SelectedParts.Count != 0))
                return null;
            return SelectedShips.GetAnyItem();
        }

        /// <summary>
        /// Returns the selected part only when exactly one is selected, regardless of the ship
        /// selection.
        /// </summary>
        public Part GetSingleSelectedPart()
        {
            if (SelectedParts.Count != 1)
                return null;
            return SelectedParts.GetAnyItem();
        }

        /// <summary>Returns a context object corresponding to what the command would apply to if the command button is pressed and released.
        /// This is not based on  <see cref="Halfling.Gui.GuiRoot.UICommandContext"/>, but could be the same for single selections.</summary>
        public CommandContext GetCommandContext(bool allowShip = true, bool allowPart = true, bool allowNugget = true, bool allowSelf = false)
        {
            // Precedence is ship, then part, then nugget, and finally a point. A ship under the
            // cursor counts unless it is selected and allowSelf is false, or unless every selected
            // ship follows it with click-through while parts are allowed. When nothing is
            // selected, All is vacuously true, so no ShipContext is returned.
            if (allowShip)
            {
                var ship = GetShipUnderCursor();
                if (ship != null && (allowSelf || !IsShipSelected(ship)) &&
                    !SelectedShips.All(s => s.Commands.CurDisplayedCommand is BaseFollowCommand followCmd && followCmd.Target == ship && followCmd.AllowCommandContextClickThrough && allowPart))
                        return new CommandContext.ShipContext(ship);
            }
            if (allowPart)
            {
                var part = GetPartUnderCursor();
                if (part != null && (allowSelf || !IsShipSelected(part.Ship)))
                {
                    // A part gives a context either when it can be salvaged and some selected ship
                    // can take crew commands, or when some selected ship can run commands from the
                    // local player.
                    if (part.CanBeSalvagedByLocalPlayer(Inputs.Game.AllowSalvageOwnShip) && SelectedCrewCommandableShips.Any())
                        return new CommandContext.PartContext(part);
                    if (SelectedCommandExecutableShips.Any())
                        return new CommandContext.PartContext(part);
                }
            }
            if (allowNugget && SelectedCrewCommandableShips.Any())
            {
                var nugget = GetNuggetUnderCursor();
                if (nugget != null)
                    return new CommandContext.NuggetContext(nugget);
            }
            // The fallback point prefers the minimap's world location when the minimap reports
            // one, and otherwise uses the world mouse location.
            return new CommandContext.PointContext(Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc);
        }

        /// <summary>
        /// widgetMode is ShowCommandWidgets XOR the AlwaysShowCommandWidgets setting, and it is
        /// forced off while SelectParts is held. focusMode needs an empty PendingCommands. Focus
        /// mode or pending commands turn parts mode off. Otherwise holding SelectParts turns it on,
        /// and when no key is held it is SelectedShipOnly unless CtrlSelectsParts is set, in which
        /// case it is off.
        /// </summary>
        public void GetPlayerInputState(out bool showSelected, out bool appendMode, out bool widgetMode, out bool focusMode, out PartInputMode partsMode)
        {
            appendMode = Inputs.Game.AppendSelection;
            widgetMode = Inputs.Game.ShowCommandWidgets != Settings.AlwaysShowCommandWidgets && !Inputs.Game.SelectParts;
            focusMode = PendingCommands.Count == 0 && Inputs.View.FocusCursorMode;
            if (focusMode || PendingCommands.Count > 0)
                partsMode = PartInputMode.Off;
            else if (Inputs.Game.SelectParts)
                partsMode = PartInputMode.On;
            else if (!Settings.CtrlSelectsParts)
                partsMode = PartInputMode.SelectedShipOnly;
            else
                partsMode = PartInputMode.Off;
            // The current selection stays shown when appending, in focus mode, when not selecting,
            // when control is disabled, when widgets reacted, or when deselection is disallowed
            // and the rectangle holds no selectable ships.
            showSelected = appendMode || focusMode || !Inputs.Game.Selection ||
                !IsPlayerControlEnabled || _commandWidgetsReacted || (!Settings.AllowShipDeselection && !HasShipsInSelectionRect(true));
        }

        /// <summary>
        /// Weapons come from the selected parts when any are selected, and otherwise from the
        /// ship-wide targetable weapons of the selected ships; in both cases only ships that accept
        /// local commands count. Nothing is queued when no weapons are found.
        /// </summary>
        public void HandleWeaponTargetContextClicked(Part targetPart, bool appendMode)
        {
            if (targetPart == null)
                throw new ArgumentNullException(nameof(targetPart));
            using (var weaponsTemp = TempList<Weapon>.Alloc())
            {
                if (SelectedParts.Count > 0)
                {
                    foreach (var part in SelectedParts)
                        foreach (var weapon in Weapon.GetAllOnPart(part))
                            if (weapon.Ship.Commands.CanExecuteCommandsFromLocalPlayer && weapon.Rules.CanBeGivenExplicitTarget)
                                weaponsTemp.Add(weapon);
                }
                else
                {
                    foreach (var ship in SelectedShips)
                        if (ship.Commands.CanExecuteCommandsFromLocalPlayer)
                            weaponsTemp.AddRange(ship.Weapons.GetShipWideTargetableWeapons(false));
                }
                if (weaponsTemp.Count > 0)
                {
                    // In append mode, when every gathered weapon already targets this part, the
                    // click removes those targets by their IDs, so appending the same target twice
                    // toggles it off.
                    if (appendMode && weaponsTemp.All(w => w.ExplicitTargets.HasTarget(targetPart)))
                    {
                        var input = new MPRemoveTargetsInput();
                        foreach (var weapon in weaponsTemp)
                        {
                            var target = weapon.ExplicitTargets.GetWeaponTarget(targetPart);
                            input.Targets.Add((weapon, target.UniqueID));
                        }
                        Game.NetManager.EnqueueInput(input);
                    }
                    else
                    {
                        // Otherwise new targets are queued, added to or replacing the existing
                        // ones according to appendMode. Weapons whose rules suppress ship-wide
                        // targeting of this part are skipped, and each target gets an ID allocated
                        // locally from its ship's weapons.
                        var input = new MPEnqueueTargetsInput(appendMode, true);
                        foreach (var weapon in weaponsTemp)
                            if (!weapon.Rules.IsShipWideExplicitTargetingSuppressed(weapon.Ship, targetPart))
                            {
                                var target = new WeaponTarget(weapon, targetPart, weapon.Ship.Weapons.AllocLocalTargetID());
                                input.Targets.Add((weapon, target));
                            }
                        Game.NetManager.EnqueueInput(input);
                    }
                }
            }
        }

        /// <summary>
        /// The click count picks the scope: four or more means every part of the target ship, three
        /// means matching parts, two means contiguous matching parts, and one toggles this part.
        /// Each multi-click branch needs cancelOnly to be false, so a cancel-only call of any count
        /// falls to the single-click path and can only cancel. Returns whether any input was
        /// queued.
        /// </summary>
        public bool HandleSalvageContextClicked(Part salvagePart, int clicks, bool autoCancel, bool cancelOnly = false)
        {
            if (salvagePart == null)
                throw new ArgumentNullException(nameof(salvagePart));
            // A part the local player cannot salvage still lets existing salvage jobs on it be
            // cancelled.
            if (!salvagePart.CanBeSalvagedByLocalPlayer(Inputs.Game.AllowSalvageOwnShip))
                cancelOnly = true;
            bool any = false;
            bool anyCancel = false;
            // Computed once for the whole selection, so salvage weapons on any one selected ship
            // let CouldSalvage accept parts that are not crew-salvageable for every selected ship.
            bool hasSalvageWeapons = SelectedCrewCommandableShips.Any(s => s.Weapons.HasOperationalSalvageWeapons);
            if (clicks >= 4 && !cancelOnly)
            {
                // Salvage all parts in ship
                foreach (var ship in SelectedCrewCommandableShips)
                {
                    var autoCollect = ship.Metadata.GetAutoCollectResourceTypes();
                    bool followsTarget = IsFollowingSalvageTarget(ship);
                    foreach (var part in salvagePart.Ship.Parts)
                        if (CouldSalvage(ship, part))
                        {
                            Game.NetManager.EnqueueInput(new MPSalvagePartInput(ship, part, autoCollect, followsTarget));
                            any = true;
                        }
                }
            }
            else if (clicks == 3 && !cancelOnly)
            {
                // Salvage all equivalent parts
                foreach (var ship in SelectedCrewCommandableShips)
                {
                    var autoCollect = ship.Metadata.GetAutoCollectResourceTypes();
                    bool followsTarget = IsFollowingSalvageTarget(ship);
                    foreach (var part in salvagePart.Ship.Parts.GetPartsMatchingSelection(salvagePart, true, false))
                        if (CouldSalvage(ship, part))
                        {
                            Game.NetManager.EnqueueInput(new MPSalvagePartInput(ship, part, autoCollect, followsTarget));
                            any = true;
                        }
                }
            }
            else if (clicks == 2 && !cancelOnly)
            {
                // Salvage all equivalent parts and contiguous parts
                foreach (var ship in SelectedCrewCommandableShips)
                {
                    var autoCollect = ship.Metadata.GetAutoCollectResourceTypes();
                    bool followsTarget = IsFollowingSalvageTarget(ship);
                    foreach (var part in salvagePart.Ship.Parts.GetContiguousPartsMatchingSelection(salvagePart, true, false))
                        if (CouldSalvage(ship, part))
                        {
                            Game.NetManager.EnqueueInput(new MPSalvagePartInput(ship, part, autoCollect, followsTarget));
                            any = true;
                        }
                }
            }
            else
            {
                // Single click
                foreach (var ship in SelectedCrewCommandableShips)
                    if (ship.Resources.IsSalvaging(salvagePart, MPValueType.Displayed))
                    {
                        Game.NetManager.EnqueueInput(new MPCancelSalvagePartInput(ship, salvagePart));
                        anyCancel = true;
                    }
                if (!anyCancel && !cancelOnly)
                {
                    foreach (var ship in SelectedCrewCommandableShips)
                        if (CouldSalvage(ship, salvagePart))
                        {
                            var autoCollect = ship.Metadata.GetAutoCollectResourceTypes();
                            bool followsTarget = IsFollowingSalvageTarget(ship);
                            Game.NetManager.EnqueueInput(new MPSalvagePartInput(ship, salvagePart, autoCollect, followsTarget));
                            any = true;
                        }
                }
            }
            if (any)
                App.Audio.Play(Sim.Rules.SimGui.SalvageSound, AudioGroups.Interface);
            if (anyCancel)
                App.Audio.Play(Sim.Rules.SimGui.SalvageCancelSound, AudioGroups.Interface);
            return any || anyCancel;

            // A ship can salvage a part when the part's ship can be attacked by the local player,
            // when crew or salvage weapons can handle it, when the ship is not already salvaging
            // it, and when the part's center lies within LoseHomeShipWarningDistance of the ship's
            // bounding circle.
            bool CouldSalvage(Ship ship, Part part)
            {
                return part.Ship.CanBeAttackedByLocalPlayer &&
                    (part.Rules.IsCrewSalvageable || hasSalvageWeapons) &&
                    !ship.Resources.IsSalvaging(part, MPValueType.Displayed) &&
                    ship.DetWorldBoundingCircle.DistanceTo(part.DetWorldCenter) < GameApp.Rules.Crew.LoseHomeShipWarningDistance;
            }

            // True only when autoCancel is set and the ship's displayed command is a FollowCommand
            // aimed at the salvaged part's ship; the flag is passed on with each salvage input.
            bool IsFollowingSalvageTarget(Ship ship)
            {
                if (autoCancel)
                    if (ship.Commands.CurDisplayedCommand is FollowCommand followCmd)
                        return followCmd.Target == salvagePart.Ship;
                return false;
            }
        }

        /// <summary>
        /// Two or more clicks try to collect the clicked nugget plus the extras from
        /// GetAdditionalNuggetsToCollect, and never cancel. A single click tries to collect; when
        /// that fails, or when cancelOnly is set, it cancels the transfer jobs taking from this
        /// nugget.
        /// </summary>
        public bool HandleNuggetContextClicked(Nugget nugget, int clicks, bool cancelOnly = false)
        {
            if (nugget == null)
                throw new ArgumentNullException(nameof(nugget));
            if (clicks >= 2 && !cancelOnly)
            {
                using (var multiNuggets = TempList<Nugget>.Alloc())
                {
                    multiNuggets.Add(nugget);
                    GetAdditionalNuggetsToCollect(nugget, multiNuggets);
                    bool anyMulti = false;
                    foreach (var n in multiNuggets)
                        anyMulti |= TryCollectNugget(n);
                    if (anyMulti)
                        App.Audio.Play(Sim.Rules.SimGui.NuggetCollectSound, AudioGroups.Interface);
                    return anyMulti;
                }
            }
            else
            {
                if (!cancelOnly && TryCollectNugget(nugget))
                {
                    App.Audio.Play(Sim.Rules.SimGui.NuggetCollectSound, AudioGroups.Interface);
                    return true;
                }
                else
                {
                    // Cancel pick up
                    bool any = false;
                    foreach (var ship in SelectedCrewCommandableShips)
                    {
                        var jobs = ship.Resources.GetTransferJobs(false, true);
                        foreach (var job in jobs)
                            if (job.Source == nugget)
                            {
                                Game.NetManager.EnqueueInput(new MPCancelMoveResourcesInput(job, int.MaxValue));
                                any = true;
                            }
                    }
                    if (any)
                        App.Audio.Play(Sim.Rules.SimGui.NuggetCollectCancelSound, AudioGroups.Interface);
                    // Give error feedback if they couldn't collect, but are trying to
                    if (!any && !cancelOnly)
                    {
                        Game.Gui.PlayErrorSound();
                        if (Sim.PlayerInput.SelectedCrewCommandableShips.All(s => nugget.Quantity - s.Resources.GetAnticipatedPickUp(nugget, MPValueType.Displayed) <= 0))
                            Game.Gui.CreateFloatingText(Strings.GetText("Hud/NuggetCollectAlreadyClaimed"), Sim.WorldMouseLoc, WidgetRules.Instance.BadTextColor);
                        else if (Sim.PlayerInput.SelectedCrewCommandableShips.All(s => s.WorldBoundingCircle.DistanceTo(nugget.WorldLocation) >= GameApp.Rules.Crew.LoseHomeShipWarningDistance))
                            Game.Gui.CreateFloatingText(Strings.GetText("Hud/NuggetCollectTooFar"), Sim.WorldMouseLoc, WidgetRules.Instance.BadTextColor);
                        else if (Sim.PlayerInput.SelectedCrewCommandableShips.Any(s => s.Resources.HasCapacityFor(nugget, MPValueType.Displayed, allowPartial: true)))
                            Game.Gui.CreateFloatingText(Strings.GetText("Hud/NuggetCollectNoPath"), Sim.WorldMouseLoc, WidgetRules.Instance.BadTextColor);
                        else
                            Game.Gui.CreateFloatingText(Strings.GetText("Hud/NuggetCollectFull"), Sim.WorldMouseLoc, WidgetRules.Instance.BadTextColor);
                    }
                    return any;
                }
            }

            // Collection starts only when no selected crew ship already anticipates picking up any
            // of this nugget. Each pass takes the best sink and queues a move of the smaller of
            // the remaining amount and the sink's capacity. For example, a quantity of 30 with a
            // sink reporting 20 queues 20 and leaves 10 for the next pass. The loop ends when
            // nothing remains or no sink is found.
            bool TryCollectNugget(Nugget n)
            {
                int originalQuantity = n.Quantity;
                if (SelectedCrewCommandableShips.All(s => s.Resources.GetAnticipatedPickUp(n, MPValueType.Displayed) == 0))
                {
                    while (originalQuantity > 0)
                    {
                        var sink = GetBestSinkFor(n, originalQuantity, out int bestCapacity);
                        if (sink == null)
                            break;
                        int interimQuantity = Mathx.Min(originalQuantity, bestCapacity);
                        // The job ID is allocated locally from the job owner for this nugget, sink
                        // and local player, so the queued move carries an ID known on this side.
                        var commandID = MPMoveResourcesInput.GetJobOwner(n, sink, Game.LocalPlayerIndex).Jobs.AllocLocalJobID();
                        Game.NetManager.EnqueueInput(new MPMoveResourcesInput(n, sink, interimQuantity, commandID));
                        originalQuantity -= interimQuantity;
                    }
                }
                // The remaining count starts equal to n.Quantity and drops only by queued amounts,
                // so any queued move makes this true.
                return originalQuantity < n.Quantity;
            }

            // Ships are tried nearest first, and only those within LoseHomeShipWarningDistance of
            // the nugget are considered. The first ship offering a receiving sink wins. When none
            // does, the result is null with bestCapacity 0, which ends the caller's loop.
            IResourceSink GetBestSinkFor(Nugget n, int quantity, out int bestCapacity)
            {
                foreach (var ship in SelectedCrewCommandableShips.OrderBy(s => s.WorldBoundingCircle.DistanceTo(n.WorldLocation)))
                {
                    if (ship.WorldBoundingCircle.DistanceTo(n.WorldLocation) < GameApp.Rules.Crew.LoseHomeShipWarningDistance)
                    {
                        var sink = ship.Resources.GetBestReceivingSink(n, quantity, MPValueType.Displayed, out bestCapacity);
                        if (sink != null)
                            return sink;
                    }
                }
                bestCapacity = 0;
                return null;
            }
        }

        /// <summary>
        /// Weapons come only from selected parts, so a selection of ships alone adds nothing. A
        /// null condition accepts every weapon.
        /// </summary>
        public void GetSelectedWeapons(ICollection<Weapon> weapons, Predicate<Weapon> condition = null)
        {
            if (weapons == null)
                throw new ArgumentNullException(nameof(weapons));
            if (SelectedParts.Count == 0)
                return;
            foreach (var part in SelectedParts)
                foreach (var weapon in Weapon.GetAllOnPart(part))
                    if (condition == null || condition(weapon))
                        weapons.Add(weapon);
        }

        /// <summary>
        /// Stops at the first matching weapon. With no parts selected it returns false even when
        /// ships are selected.
        /// </summary>
        public bool HasSelectedWeapons(Predicate<Weapon> condition = null)
        {
            if (SelectedParts.Count == 0)
                return false;
            foreach (var part in SelectedParts)
                foreach (var weapon in Weapon.GetAllOnPart(part))
                    if (condition == null || condition(weapon))
                        return true;
            return false;
        }

        /// <summary>
        /// Drops pending commands whose ship was deselected or whose command reports itself
        /// invalid.
        /// </summary>
        void CullPendingCommands()
        {
            PendingCommands.RemoveAll(kvp => !IsShipSelected(kvp.Key) || !kvp.Value.IsValid());
        }

        /// <summary>
        /// Runs both culls on each update, so selections and pending commands never hold ships that
        /// have left the simulation or the player's sight for longer than one update.
        /// </summary>
        protected override void Update(Halfling.Scene2D.SceneRoot root)
        {
            CullSelectedShipsAndParts();
            CullPendingCommands();
        }

        void CullSelectedShipsAndParts()
        {
            // A ship with no Sim has left the simulation. A part goes once its ship is null or
            // gone, or once the part itself is out of sight.
            DeselectShips(s => s.Sim == null || !s.IsWithinSightOfLocalPlayer);
            DeselectParts(p => p.Ship?.Sim == null || !p.IsWithinSightOfLocalPlayer);
        }

        /// <summary>Checks for clicks and hovers over command widgets for currently selected ships. Returns true if they reacted
        /// to the cursor, false otherwise.</summary>
        bool InputCommandWidgets(bool widgetMode, bool appendMode)
        {
            // Runs only with ships selected and no parts selected. guiReacted is true when the GUI
            // reacted, no non-world command is active, and the UI click is either not held or was
            // just pressed, but was not just released.
            if (SelectedShips.Count > 0 && SelectedParts.Count == 0)
            {
                float scale = Sim.Camera.UniformScale;
                float pixelToWorldScale = Sim.PixelToWorldScale;
                bool guiReacted = Game?.Gui.Reacted == true && !Inputs.NonWorldCommandEnabled && (!Inputs.General.UIClick || Inputs.General.UIClick.WasPressed)
                    && !Inputs.General.UIClick.WasReleased;
                bool reacted = guiReacted;
                foreach (var ship in SelectedCommandExecutableShips)
                {
                    var commands = ship.Commands;
                    // The running reacted flag is passed in, so each ship's widgets know whether
                    // an earlier ship or the GUI already claimed the cursor.
                    reacted |= commands.InputCommands(Sim.WorldMouseLoc, Mouse.Location, 
                        ScreenMouseLocOnCommandPressed, scale, pixelToWorldScale, widgetMode, appendMode, reacted);
                }
                // Returns true only when widgets reacted and the GUI did not, so a cursor the GUI
                // claimed does not block the selection and command input.
                return reacted && guiReacted == false;
            }
            return false;
        }

        /// <summary>
        /// Part and nugget contexts act on release. Other contexts create pending commands on
        /// press, adjust them while the button is held and send them on release. When neither
        /// holds, or when parts mode is on, pending commands are dropped.
        /// </summary>
        void InputShipCommands(bool appendMode, PartInputMode partMode)
        {
            if (Inputs.Game.Command.WasReleased)
            {
                bool hasSelectedParts = Sim.PlayerInput.SelectedParts.Count > 0;
                // A GUI-supplied context wins. Otherwise ship contexts are excluded when parts are
                // selected or parts mode is on, and nugget contexts are excluded when parts are
                // selected.
                var context = Game.Gui.UICommandContext ?? GetCommandContext(allowShip: !hasSelectedParts && partMode != PartInputMode.On, allowPart: true, allowNugget: !hasSelectedParts, allowSelf: false);
                if (context is CommandContext.PartContext partContext)
                {
                    // Attack takes priority when the part's ship defaults to attack or any
                    // selected ship is attacking it. After that comes salvage with auto-cancel
                    // when no parts are selected, then weapon targeting in parts mode, and finally
                    // a flash of the cancel button when parts are selected.
                    if (partContext.Part.Ship.DefaultToAttack || Sim.PlayerInput.SelectedShips.Any(s => s.Commands.CurDisplayedCommand is AttackCommand attackCmd && attackCmd.Target == partContext.Part.Ship))
                        HandleWeaponTargetContextClicked(partContext.Part, appendMode);
                    else if (!hasSelectedParts && partContext.Part.CanBeSalvagedByLocalPlayer(Inputs.Game.AllowSalvageOwnShip))
                        HandleSalvageContextClicked(partContext.Part, GetMultiClickCount(), true);
                    else if (partMode == PartInputMode.On)
                        HandleWeaponTargetContextClicked(partContext.Part, appendMode);
                    else if (hasSelectedParts)
                        Game.Gui.ShipGui.FlashCancelButton();
                    // Returning here skips the release handling of pending commands below for this
                    // frame.
                    return;
                }
                if (context is CommandContext.NuggetContext nuggetContext)
                {
                    HandleNuggetContextClicked(nuggetContext.Nugget, GetMultiClickCount());
                    return;
                }
            }
            if (Inputs.Game.Command.WasPressed)
            {
                bool hasSelectedParts = Sim.PlayerInput.SelectedParts.Count > 0;
                var context = Game.Gui.UICommandContext ??
                    GetCommandContext(allowShip: partMode != PartInputMode.On, allowPart: true, allowNugget: true, allowSelf: false);
                // On press, part and nugget contexts do nothing, since they are handled on
                // release. A non-ship context with parts selected flashes the cancel button
                // instead of creating commands.
                if (context is CommandContext.PartContext || context is CommandContext.NuggetContext) { }
                else if (hasSelectedParts && !(context is CommandContext.ShipContext))
                    Game.Gui.ShipGui.FlashCancelButton();
                else
                {
                    foreach (var ship in SelectedCommandExecutableShips)
                    {
                        // A ship that already has a pending command keeps it, and a null result
                        // from CreateCommand is not stored.
                        if (!PendingCommands.ContainsKey(ship))
                        {
                            var command = ship.Commands.CreateCommand(context, appendMode, true, SelectedShips);
                            if (command != null)
                                PendingCommands[ship] = command;
                        }
                    }
                    // After the commands are created, SeparateCommands is applied to them around
                    // the mouse point, and the double, triple and quadruple click counters are
                    // reset.
                    Command.SeparateCommands(PendingCommands.Values, Sim.WorldMouseLoc);
                    Inputs.Game.CommandDoubleClick.ResetPresses();
                    Inputs.Game.CommandTripleClick.ResetPresses();
                    Inputs.Game.CommandQuadrupleClick.ResetPresses();
                }
            }
            else if (partMode != PartInputMode.On && Inputs.Game.Command.WasReleased)
            {
                // Each command is stamped with its release time. Only valid commands from ships
                // still accepting local commands are sent, and all of them go as a single input.
                var input = new MPEnqueueCommandsInput(appendMode, true);
                foreach (var command in PendingCommands.Values)
                {
                    command.PlayerTimeGiven = App.Clock.Time;
                    if (command.IsValid() && command.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
                        input.Commands.Add(command);
                }
                // XOR with the setting. With EnableArrivalMatching on, a single-click release
                // matches arrival times and a double-click release does not, and the reverse holds
                // with the setting off.
                if (Inputs.Game.CommandDoubleClick.WasReleased != Settings.EnableArrivalMatching)
                    input.MatchArrivalTimes();
                // In append mode a double-click release queues the removal of earlier double-click
                // commands before the new commands are queued.
                if (appendMode && Inputs.Game.CommandDoubleClick.WasReleased)
                    Game.NetManager.EnqueueInput(input.CreateRemovePreviousDoubleClickCommandsInput(true));

                Game.NetManager.EnqueueInput(input);
                PendingCommands.Clear();
            }
            else if (partMode != PartInputMode.On && Inputs.Game.Command)
            {
                // While the button is held, only commands not yet stamped, whose PlayerTimeGiven
                // is still MaxValue, follow the cursor. They are adjusted relative to the screen
                // point where the press began.
                var pt = Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;
                foreach (var command in PendingCommands.Values.Where(c => c.PlayerTimeGiven == Time.MaxValue))
                    command.HoldClickAdjust(pt, Mouse.Location, ScreenMouseLocOnCommandPressed.Value);
            }
            else
                PendingCommands.Clear();
        }

        void OnShipAdded(object sender, Ship ship)
        {
            // Every ship added after construction reports splits to OnShipSplit.
            ship.StructureContiguity.ShipSplit += OnShipSplit;
        }

        void OnShipRemoving(object sender, Ship ship)
        {
            ship.StructureContiguity.ShipSplit -= OnShipSplit;
        }

        void OnShipSplit(Ship oldShip, Ship newShip)
        {
            // When a selected ship splits, the new piece joins the selection if it is significant.
            // A null Game or selection state makes the lifted expression null, and ?? turns that
            // into true, so selection goes ahead unless a state explicitly disables it.
            if (IsShipSelected(oldShip) && newShip.IsSignificant)
                if (!Game?.Gui.GetSelectionState(true)?.DisableSplitShipSelection ?? true)
                    SelectShip(newShip);
        }

        void OnFrameOfReferenceChanged(object sender, Halfling.Events.ValueChangedEventArgs<IFrameOfReference> e)
        {
            // During a drag, the stored point is taken from the old frame into world space and
            // then into the new frame, so it keeps the same world position. A null frame means the
            // point is already in world coordinates.
            if (_camRelSelectionStart != null)
            {
                var oldWorldPt = e.OldValue?.SelectionRectFrameOfReference.TransformPointToWorld(_prevFRViewLoc) ?? _prevFRViewLoc;
                _prevFRViewLoc = e.NewValue?.SelectionRectFrameOfReference.TransformPointFromWorld(oldWorldPt) ?? oldWorldPt;
            }
        }

        /// <summary>
        /// Checked from the highest count down, so the largest count released this frame wins; it
        /// returns 1 when no multi-click was released.
        /// </summary>
        internal static int GetMultiClickCount()
        {
            if (Inputs.Game.CommandQuadrupleClick.WasReleased) return 4;
            if (Inputs.Game.CommandTripleClick.WasReleased) return 3;
            if (Inputs.Game.CommandDoubleClick.WasReleased) return 2;
            return 1;
        }
    }
}
