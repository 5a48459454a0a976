/*
 * Keeps one ship's ordered command queue, with a lookup by command ID, and flags each command as
 * confirmed (acting on the ship) and as displayed (drawn and open to input). New confirmed
 * commands go after the last confirmed one, and unconfirmed ones go at the end. Each fixed update
 * first shifts commands when part changes have moved the ship's centre, then drops invalid or
 * finished commands and updates the confirmed ones. A separate proxy drives the thrusters from the
 * first confirmed command, or from a null command when there is none. Command points from provider
 * and consumer parts decide whether commands can run at all, and events fire when that changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships.Parts.Commands;
using Garvetix.Simulation;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
partial class CommandManager : PermanentShipComponent,
  CommandProvider.ICommandManagerMembers, CommandConsumer.ICommandManagerMembers,
  IEnumerable<Command>
{
  public event EventHandler<EventArgs> CommandExecutionGained;
  public event EventHandler<EventArgs> CommandExecutionLost;

  public int Count => _commands.Count;
  /// <summary>
  /// Scans the whole list on every read, so each call costs time in proportion to the queue length.
  /// </summary>
  public int ConfirmedCount => _commands.Count(c => c.IsConfirmed);
  public int DisplayedCount => _commands.Count(c => c.IsDisplayed);

  public Command this[int index] => _commands[index];
  /// <summary>
  /// Returns null for an unknown ID, because TryGetValue leaves the out value at its default.
  /// </summary>
  public Command this[CommandID id] {
    get {
      _commandsByID.TryGetValue(id, out var command);
      return command;
    }
  }

  /// <summary>
  /// The first confirmed command in list order is the one driving the thrusters. For example, with
  /// [A unconfirmed, B confirmed, C confirmed] the result is B.
  /// </summary>
  public Command CurConfirmedCommand {
    get {
      for (int i = 0; i < _commands.Count; i++) {
        var command = _commands[i];
        if (command.IsConfirmed) return command;
      }
      return null;
    }
  }

  public Command CurDisplayedCommand {
    get {
      for (int i = 0; i < _commands.Count; i++) {
        var command = _commands[i];
        if (command.IsDisplayed) return command;
      }
      return null;
    }
  }

  /// <summary>
  /// Scans from the back, so with the same queue [A, B, C] the result is C.
  /// </summary>
  public Command LastConfirmedCommand {
    get {
      for (int i = _commands.Count - 1; i >= 0; i--) {
        var command = _commands[i];
        if (command.IsConfirmed) return command;
      }
      return null;
    }
  }

  public Command LastDisplayedCommand {
    get {
      for (int i = _commands.Count - 1; i >= 0; i--) {
        var command = _commands[i];
        if (command.IsDisplayed) return command;
      }
      return null;
    }
  }

  public IEnumerable<Command> ConfirmedCommands => _commands.Where(c => c.IsConfirmed);
  public IEnumerable<Command> DisplayedCommands => _commands.Where(c => c.IsDisplayed);

  /// <summary>
  /// When player input holds a pending command for this ship, the pending command is always yielded
  /// last. The displayed commands come before it only while AppendSelection is held. Without a
  /// pending command, or with no simulation, only the displayed commands are yielded.
  /// </summary>
  public IEnumerable<Command> DisplayedCommandsWithPending {
    get {
      if (Sim != null) {
        if (Sim.PlayerInput.PendingCommands.TryGetValue(Ship, out Command pending)) {
          if (Garvetix.Input.Inputs.Game.AppendSelection) {
            foreach (var command in _commands) {
              if (command.IsDisplayed) yield return command;
            }
          }
          yield return pending;
          yield break;
        }
      }
      foreach (var command in _commands) {
        if (command.IsDisplayed) yield return command;
      }
    }
  }

  /// <summary>
  /// Chains origins from the ship's world centre through each displayed, valid command in order.
  /// Hidden or invalid commands are skipped without moving the origin, and an empty queue gives the
  /// ship centre.
  /// </summary>
  public Vector2 NextDisplayedCommandOrigin {
    get {
      var origin = Ship.WorldCenter;
      foreach (var command in _commands) {
        if (command.IsDisplayed && command.IsValid()) {
          origin = command.GetNextCommandOrigin(origin);
        }
      }
      return origin;
    }
  }

  public int CommandPointsProvided { get; private set; }
  public int CommandPointsUsed { get; private set; }
  public int CommandPointsRemaining => CommandPointsProvided - CommandPointsUsed;

  /// <summary>
  /// The events fire only when the value actually flips, so repeated refreshes with the same result
  /// raise nothing.
  /// </summary>
  public bool CanExecuteCommands {
    get => p_canExecuteCommands;
    private set {
      if (value != p_canExecuteCommands) {
        p_canExecuteCommands = value;
        if (value) CommandExecutionGained?.Invoke(this, EventArgs.Empty);
        else CommandExecutionLost?.Invoke(this, EventArgs.Empty);
      }
    }
  }

  /// <summary>
  /// Counts provider parts that have been added, whether or not they are operational; command
  /// points track operation separately.
  /// </summary>
  public bool HasCommandParts => _commandProviders > 0;

  public bool IsCommandableByLocalPlayer => Game != null && IsCommandableBy(Game.LocalPlayerIndex);
  public bool CanExecuteCommandsFromLocalPlayer => Game != null && CanExecuteCommandsFrom(Game.LocalPlayerIndex);
  public bool CanExecuteCrewCommandsFromLocalPlayer => Game != null && CanExecuteCrewCommandsFrom(Game.LocalPlayerIndex);

  public CommandRules Rules => GameApp.Rules.Commands;

  readonly List<Command> _commands = new();
  readonly Dictionary<CommandID, Command> _commandsByID = new();
  [Serialize(Alias = "NextGlobalCommandID", Optional = true, DefaultValue = 0)]
  int _nextGlobalCommandID = int.MinValue; // Start with a negative so there's never a collision with auto-allocated
  [Serialize(Alias = "NextLocalCommandID", Optional = true, DefaultValue = 0)]
  int _nextLocalCommandID = int.MinValue;  // Start with a negative so there's never a collision with auto-allocated

  /// <summary>
  /// Used for thrusters only when no valid confirmed command exists; this one instance is reused
  /// for the ship's whole life.
  /// </summary>
  readonly NullCommand _nullCommand; // NullCommand is stateful
  readonly CustomFixedUpdateProxy _setThrusterActivationsProxy;

  /// <summary>
  /// The number of added provider parts, changed only by the provider add and remove callbacks.
  /// </summary>
  int _commandProviders;
  /// <summary>
  /// The ship's local centre, recorded when parts begin changing and cleared by
  /// HandleShipCenterChanges. While it is set, fixed updating stays enabled so that handler gets to
  /// run.
  /// </summary>
  Vector2? _prevShipLocalCenter;

  bool p_canExecuteCommands;

  public CommandManager(Ship ship)
    : base(ship) {
    if (ship == null) throw new ArgumentNullException(nameof(ship));

    // The manager and the thruster proxy run in separate fixed-update buckets, -9 and -8, so queue
    // upkeep and thruster setting are separate steps.
    FixedUpdateBucket = -9;
    _setThrusterActivationsProxy = new CustomFixedUpdateProxy(-8, SetThrusterActivations, ship);
    ship.Components.Add(_setThrusterActivationsProxy);
    // This must come after the proxy is created, because the refresh also sets the proxy's flag.
    RefreshFixedUpdatingEnabled();
    _nullCommand = new NullCommand(ship);

    ship.Parented += OnShipParented;
    ship.Unparenting += OnShipUnparenting;
    // Leaving the parent empties the whole queue, and each confirmed command's effects are
    // deactivated on the way out.
    ship.Unparenting += OnUnparenting;
    ship.StructureContiguity.ShipSplit += OnShipSplit;
    ship.Metadata.PlayerIndexChanged += OnPlayerIndexChanged;
    ship.Components.Add(this);
  }

  /// <summary>
  /// Only the update flag, the confirmed commands and the global ID counter are hashed.
  /// Displayed-only commands and the local ID counter cannot change the hash.
  /// </summary>
  public void GetIntegrityHash(IntegrityHash iHash) {
    FixedUpdatingEnabled.GetIntegrityHash(iHash);
    ConfirmedCount.GetIntegrityHash(iHash);
    foreach (var command in ConfirmedCommands) {
      command.GetIntegrityHash(iHash);
    }
    _nextGlobalCommandID.GetIntegrityHash(iHash);
  }

  /// <summary>Gets the command with the given ID if it is confirmed; otherwise null.</summary>
  public Command GetConfirmedCommand(CommandID id) {
    var command = this[id];
    return (command != null && command.IsConfirmed) ? command : null;
  }

  /// <summary>Gets the command with the given ID if it is displayed; otherwise null.</summary>
  public Command GetDisplayedCommand(CommandID id) {
    var command = this[id];
    return (command != null && command.IsDisplayed) ? command : null;
  }

  /// <summary>
  /// For a confirmed command without append, all confirmed commands are removed first.
  /// FindLastIndex gives -1 when none is confirmed, so the insert index becomes 0. For example,
  /// appending D to [A confirmed, B confirmed, C unconfirmed] inserts at index 2, giving [A, B, D,
  /// C]. An unconfirmed command without append only hides the others and does not remove them.
  /// </summary>
  public void EnqueueCommand(Command command, bool append = false, bool confirmed = true) {
    if (confirmed) {
      if (!append) ClearConfirmed();
      var insertIndex = _commands.FindLastIndex(c => c.IsConfirmed) + 1;
      InsertCommand(insertIndex, command, true);
    } else {
      if (!append) SetAllDisplayed(false);
      InsertCommand(_commands.Count, command, false);
    }
  }

  /// <summary>
  /// The index is not checked against confirmed ordering, so callers choose where the command
  /// lands. Dictionary.Add throws on a duplicate UniqueID, so IDs must be unique within the queue.
  /// </summary>
  public void InsertCommand(int index, Command command, bool confirmed) {
    if (command == null) throw new ArgumentNullException(nameof(command));
    if (command.Ship != Ship) throw new InvalidOperationException("Cannot enqueue a command created for a different ship.");
    _commands.Insert(index, command);
    _commandsByID.Add(command.UniqueID, command);

    var c = (ICommandMembers)command;
    // Every inserted command starts displayed, and Enqueued runs before the confirmed flag is set.
    // Effects are activated only for confirmed commands.
    c.IsDisplayed = true; c.Enqueued();
    c.IsConfirmed = confirmed;

    if (confirmed) {
      c.EffectsActivated();
      RefreshFixedUpdatingEnabled();
    }
  }

  public void InsertCommandBefore(Command command, Command beforeCommand, bool confirmed) {
    if (beforeCommand == null) throw new ArgumentNullException(nameof(beforeCommand));
    var beforeCommandIndex = _commands.IndexOf(beforeCommand);
    if (beforeCommandIndex < 0) throw new InvalidOperationException("The specified 'beforeCommand' is not in the command queue.");
    InsertCommand(beforeCommandIndex, command, confirmed);
  }

  public void InsertCommandAfter(Command command, Command afterCommand, bool confirmed) {
    if (afterCommand == null) throw new ArgumentNullException(nameof(afterCommand));
    var afterCommandIndex = _commands.IndexOf(afterCommand);
    if (afterCommandIndex < 0) throw new InvalidOperationException("The specified 'afterCommand' is not in the command queue.");
    InsertCommand(afterCommandIndex + 1, command, confirmed);
  }

  /// <summary>
  /// List.Remove ignores a command that is not queued. Effects are deactivated only if the command
  /// is still flagged confirmed, and this always happens before Dequeued.
  /// </summary>
  public void RemoveCommand(Command command) {
    if (command == null) throw new ArgumentNullException(nameof(command));
    _commands.Remove(command);
    _commandsByID.Remove(command.UniqueID);

    var c = (ICommandMembers)command;
    if (command.IsConfirmed) { c.EffectsDeactivated(); RefreshFixedUpdatingEnabled(); }
    c.Dequeued();
  }

  /// <summary>
  /// The dictionary indexer throws KeyNotFoundException for an ID that is not queued.
  /// </summary>
  public void RemoveCommand(CommandID id) => RemoveCommand(_commandsByID[id]);

  public void Clear() {
    // Walks backwards so removing an item never shifts the entries still to be visited.
    for (int i = _commands.Count - 1; i >= 0; i--) {
      RemoveCommand(_commands[i]);
    }
  }

  public void ClearConfirmed() {
    for (int i = _commands.Count - 1; i >= 0; i--) {
      var c = _commands[i];
      if (c.IsConfirmed) RemoveCommand(c);
    }
  }

  public void ClearDisplayed() {
    for (int i = _commands.Count - 1; i >= 0; i--) {
      var c = _commands[i];
      if (c.IsDisplayed) RemoveCommand(c);
    }
  }

  /// <summary>
  /// Only the flag and the effects change. The command keeps its place in the list, and fixed
  /// updating is not refreshed here.
  /// </summary>
  public void SetConfirmed(Command command, bool confirmed) {
    if (command == null) throw new ArgumentNullException(nameof(command));
    if (command.IsConfirmed != confirmed) {
      var c = (ICommandMembers)command;
      c.IsConfirmed = confirmed;
      if (confirmed) c.EffectsActivated();
      else c.EffectsDeactivated();
    }
  }

  public void SetDisplayed(Command command, bool displayed) {
    if (command == null) throw new ArgumentNullException(nameof(command));
    ((ICommandMembers)command).IsDisplayed = displayed;
  }

  public void SetAllConfirmed(bool confirmed) {
    for (int i = _commands.Count - 1; i >= 0; i--) {
      SetConfirmed(_commands[i], confirmed);
    }
  }

  public void SetAllDisplayed(bool displayed) {
    for (int i = _commands.Count - 1; i >= 0; i--) {
      SetDisplayed(_commands[i], displayed);
    }
  }

  public IEnumerator<Command> GetEnumerator() => _commands.GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

  /// <summary>
  /// Besides the ship's own player index, the value -4 passes this check for every ship.
  /// </summary>
  public bool IsCommandableBy(int playerIndex) {
    return playerIndex == -4 || playerIndex == Ship.Metadata.PlayerIndex;
  }

  public bool CanExecuteCommandsFrom(int playerIndex) {
    return CanExecuteCommands && IsCommandableBy(playerIndex);
  }

  /// <summary>
  /// Crew commands depend on assigned crew rather than on command points.
  /// </summary>
  public bool CanExecuteCrewCommandsFrom(int playerIndex) {
    return Ship.Crew.Assigned.Count > 0 && IsCommandableBy(playerIndex);
  }

  /// <summary>
  /// The origin advances only past displayed, valid commands, the same chain
  /// NextDisplayedCommandOrigin uses, so each underlay starts where the previous command ends.
  /// </summary>
  public void DrawCommandUnderlays(Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool widgetMode) {
    var loc = Ship.WorldCenter;
    foreach (var command in _commands) {
      if (command.IsDisplayed && command.IsValid()) {
        command.DrawUnderlay(loc, worldMouseLoc, cameraScale, pixelToWorldScale, widgetMode, false);
        loc = command.GetNextCommandOrigin(loc);
      }
    }
  }

  public void DrawCommandOverlays(Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool widgetMode) {
    var loc = Ship.WorldCenter;
    foreach (var command in _commands) {
      if (command.IsDisplayed && command.IsValid()) {
        command.DrawOverlay(loc, worldMouseLoc, cameraScale, pixelToWorldScale, widgetMode, false);
        loc = command.GetNextCommandOrigin(loc);
      }
    }
  }

  /// <summary>
  /// Input commands, if possible, and returns the new value of reacted. If reacted is returned
  /// as true, then we've completely consumed the current event and no one else should react to it.
  /// </summary>
  public bool InputCommands(Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2? originScreenMouseLoc,
    float cameraScale, float pixelToWorldScale, bool widgetMode, bool appendMode, bool reacted) {
    // The pooled list is released when the using block ends.
    using (var origins = Halfling.Pooling.TempList<Vector2>.Alloc()) {
      // origins[0] is the ship centre. With an empty queue the loops below never run and the
      // incoming reacted value is returned unchanged.
      origins.Add(Ship.WorldCenter);
      // Origins chain from the ship centre through displayed, valid commands only, as drawing and
      // NextDisplayedCommandOrigin do, and origins[i] still lines up with _commands[i].
      for (int i = 1; i < _commands.Count; i++) {
        var origin = origins[i - 1];
        var prev = _commands[i - 1];
        origins.Add(prev.IsDisplayed && prev.IsValid() ? prev.GetNextCommandOrigin(origin) : origin);
      }

      // Goes from back to front, so later commands see input first. Reacted is OR-ed in, so once
      // it is true it stays true and is passed to every earlier command. Edits are not applied
      // here; they are sent through the net manager instead. A null edit requests removal, and any
      // other edit requests replacement.
      for (int i = _commands.Count - 1; i >= 0; i--) {
        var command = _commands[i];
        if (command.IsDisplayed && command.IsValid()) {
          var edited = command;
          reacted = command.Input(origins[i], worldMouseLoc, screenMouseLoc, originScreenMouseLoc,
            cameraScale, pixelToWorldScale, widgetMode, appendMode, ref edited, reacted) || reacted;
          if (edited != command) {
            if (edited == null) Game.NetManager.EnqueueInput(new MPRemoveCommandInput(command, false));
            else Game.NetManager.EnqueueInput(new MPReplaceCommandInput(command, edited, true));
          }
        }
      }
      return reacted;
    }
  }

  /// <summary>
  /// Returns null for a null context, for a context some displayed command already satisfies, or
  /// when the ship is displayed following any of the given ships in formation. Append mode checks
  /// every displayed command, while replace mode checks only the current one.
  /// </summary>
  public Command CreateCommand(CommandContext context, bool appendMode, bool isTentative, IEnumerable<Ship> skipIfInFormationWith) {
    if (context == null) return null;

    if (appendMode && DisplayedCommands.Any(c => c.AlreadySatisfiesContext(context))) return null;
    if (!appendMode && CurDisplayedCommand != null && CurDisplayedCommand.AlreadySatisfiesContext(context)) return null;
    if (skipIfInFormationWith != null && IsFollowingInFormationDisplayed(skipIfInFormationWith)) return null;

    // Holding the invert input flips the setting. For example, setting true with invert held gives
    // false, and setting false with invert held gives true.
    var collisionAvoidance = Garvetix.Input.Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance;
    switch (context) {
      case CommandContext.PointContext pointContext:
        return new MoveCommand(Ship, AllocLocalCommandID(), pointContext.Location, null, collisionAvoidance, isTentative, false, false);
      case CommandContext.DoodadContext doodadContext:
        return new MoveCommand(Ship, AllocLocalCommandID(), doodadContext.Doodad.WorldLocation, null, collisionAvoidance, isTentative, false, false) {
          TargetObjectID = doodadContext.Doodad.UniqueID,
        };
      case CommandContext.StasisLandmarkContext stasisLandmarkContext:
        return new MoveCommand(Ship, AllocLocalCommandID(), stasisLandmarkContext.Landmark.WorldLocation, null, collisionAvoidance, isTentative, false, false) {
          TargetObjectID = stasisLandmarkContext.Landmark.StasisSpawner.ReservedObjectID,
        };
      // The guard excludes this ship, so a context naming itself falls through to return null. For
      // another ship, the order is: its special command, then an attack if it defaults to attack
      // and can be attacked, then nothing if it is already displayed following this ship, and
      // otherwise a follow.
      case CommandContext.ShipContext shipContext when shipContext.Ship != Ship:
        var specialAttack = shipContext.Ship.SpecialCommandContext?.CreateCommand(Ship, isTentative);
        if (specialAttack != null) return specialAttack;
        if (shipContext.Ship.DefaultToAttack && shipContext.Ship.CanBeAttackedBy(Ship, false)) {
          return new AttackCommand(Ship, AllocLocalCommandID(), shipContext.Ship, collisionAvoidance, isTentative, false, false, false);
        }
        if (shipContext.Ship.Commands.DisplayedCommands.Any(c => c is FollowCommand fc && fc.IsFollowingDisplayed(Ship))) return null;
        return new FollowCommand(Ship, AllocLocalCommandID(), shipContext.Ship, collisionAvoidance, isTentative, false);
    }
    return null;
  }

  public bool IsAttackingDisplayed(Ship ship) {
    if (ship == null) throw new ArgumentNullException(nameof(ship));
    return (CurDisplayedCommand is IAttackCommand ac && ac.Target == ship);
  }

  public bool IsAttackingConfirmed(Ship ship) {
    if (ship == null) throw new ArgumentNullException(nameof(ship));
    return (CurConfirmedCommand is IAttackCommand ac && ac.Target == ship);
  }

  public bool IsFollowingDisplayed(Ship ship) {
    if (ship == null) throw new ArgumentNullException(nameof(ship));
    return (CurDisplayedCommand is FollowCommand fc && fc.IsFollowingDisplayed(ship));
  }

  public bool IsFollowingInFormationDisplayed(Ship ship) {
    if (ship == null) throw new ArgumentNullException(nameof(ship));
    return (CurDisplayedCommand is FollowCommand fc && fc.IsFormation && fc.IsFollowingDisplayed(ship));
  }
  /// <summary>
  /// Needs a formation follow command as the current displayed command, and that command must
  /// follow at least one of the ships.
  /// </summary>
  public bool IsFollowingInFormationDisplayed(IEnumerable<Ship> ships) {
    if (ships == null) throw new ArgumentNullException(nameof(ships));
    var cmd = CurDisplayedCommand;
    return cmd is FollowCommand fc && fc.IsFormation && ships.Any(s => fc.IsFollowingDisplayed(s));
  }

  /// <summary>
  /// The reflective read restores the serialized ID counters first. Saved commands are then
  /// appended as confirmed, in their stored order, and each one lands after the one before it.
  /// </summary>
  public void ReadFrom(GenericSerialReader reader) {
    if (reader == null) throw new ArgumentNullException(nameof(reader));
    reader.ReflectiveRead(this);

    foreach (var command in reader.ReadFromPath<Command[]>("CommandQueue")) {
      EnqueueCommand(command, true, true);
    }
  }
  /// <summary>
  /// Only confirmed commands are written, so displayed-only commands are not saved.
  /// </summary>
  public void WriteTo(GenericSerialWriter writer) {
    if (writer == null) throw new ArgumentNullException(nameof(writer));
    writer.ReflectiveWrite(this);

    var commands = new List<Command>(ConfirmedCommands);
    writer.WriteToPath("CommandQueue", commands);
  }

  /// <summary>
  /// Copies only the local ID counter; the global counter is left as it is.
  /// </summary>
  public void OnResyncedFrom(CommandManager from) {
    _nextLocalCommandID = from._nextLocalCommandID;
  }

  public CommandID AllocGlobalCommandID(bool assertOnSceneThread = true) {
    // Global IDs carry no player part, and each call advances the shared counter by one.
    return new CommandID(null, _nextGlobalCommandID++);
  }

  public CommandID AllocLocalCommandID() {
    // Local IDs are tagged with the local player's ID, or its default value when there is no game.
    return new CommandID(Game?.NetManager.LocalPlayerID ?? default, _nextLocalCommandID++);
  }

  void CommandProvider.ICommandManagerMembers.OnCommandProviderAdded() {
    _commandProviders++;
  }

  void CommandProvider.ICommandManagerMembers.OnCommandProviderRemoved() {
    _commandProviders--;
  }

  /// <summary>
  /// Provider and consumer callbacks add and subtract symmetrically, and each one re-evaluates
  /// CanExecuteCommands.
  /// </summary>
  void CommandProvider.ICommandManagerMembers.OnCommandProviderOperational(int commandPoints) {
    CommandPointsProvided += commandPoints;
    RefreshCanExecuteCommands();
  }

  void CommandProvider.ICommandManagerMembers.OnCommandProviderNonOperational(int commandPoints) {
    CommandPointsProvided -= commandPoints;
    RefreshCanExecuteCommands();
  }

  void CommandConsumer.ICommandManagerMembers.OnCommandConsumerOperational(int commandPoints) {
    CommandPointsUsed += commandPoints;
    RefreshCanExecuteCommands();
  }

  void CommandConsumer.ICommandManagerMembers.OnCommandConsumerNonOperational(int commandPoints) {
    CommandPointsUsed -= commandPoints;
    RefreshCanExecuteCommands();
  }

  /// <summary>
  /// Part changes are watched only while the ship is parented, and the handler is removed when the
  /// ship unparents.
  /// </summary>
  void OnShipParented(object sender, NodeEventArgs e) {
    Ship.Parts.PartsChanging += OnShipPartsChanging;
  }

  void OnShipUnparenting(object sender, NodeEventArgs e) {
    Ship.Parts.PartsChanging -= OnShipPartsChanging;
  }

  void OnShipPartsChanging(object sender, EventArgs e) {
    // Records the centre only at the first change before the next fixed update, so one adjustment
    // covers several part changes. Fixed updating is refreshed so that adjustment gets to run.
    var prevLocalCenter = _prevShipLocalCenter ?? (_prevShipLocalCenter = Ship.LocalCenter).Value;
    RefreshFixedUpdatingEnabled();
  }

  /// <summary>
  /// After the ship's parts changed, tells every command how far (in the world) the ship's centre
  /// moved with them, then stops holding the recorded centre.
  /// </summary>
  void HandleShipCenterChanges() {
    if (_prevShipLocalCenter is not Vector2 prevLocalCenter) return;
    _prevShipLocalCenter = null;

    // Both local points go through the current transform. For example, with no rotation, a centre
    // moving from (0,0) to (2,0) gives an adjustment of (2,0). A zero adjustment notifies no
    // command.
    var centerAdjust = Ship.DetTransformPointToWorld(Ship.LocalCenter) - Ship.DetTransformPointToWorld(prevLocalCenter);
    if (centerAdjust != Vector2.Zero) {
      foreach (var command in _commands) command.OnShipPartsChanged(centerAdjust);
    }
    RefreshFixedUpdatingEnabled();
  }

  void OnUnparenting(object sender, NodeEventArgs e) {
    Clear();
  }

  void OnShipSplit(Ship oldShip, Ship newShip) {
    // The new ship's counters continue from this ship's current values instead of restarting at
    // their initial values.
    newShip.Commands._nextGlobalCommandID = _nextGlobalCommandID;
    newShip.Commands._nextLocalCommandID = _nextLocalCommandID;
  }

  void OnPlayerIndexChanged(object sender, ValueChangedEventArgs<int> e) {
    RefreshFixedUpdatingEnabled();
    RefreshCanExecuteCommands();
  }

  protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root) {
    HandleShipCenterChanges();

    for (int i = 0; i < _commands.Count; i++) {
      var command = _commands[i];
      // A command is removed when it is invalid, or when it is the current confirmed command, is
      // satisfied, and another confirmed command remains. So the last confirmed command stays even
      // when satisfied.
      if (!command.IsValid() || (command.IsConfirmed && command == CurConfirmedCommand && ConfirmedCount > 1 && command.IsSatisfied())) {
        RemoveCommand(command);
        // RemoveCommand leaves the confirmed flag in place, so this test still sees it. The revert
        // command takes the same index.
        if (command.IsConfirmed && command.RevertToCommand != null) {
          InsertCommand(i, command.RevertToCommand, true);
        }
        // Revisits index i, which now holds the revert command or the command that followed.
        i--; continue;
      }
      if (command.IsConfirmed) {
        var edited = command;
        // A replacement takes the same index and is first updated on the next tick, since the loop
        // moves on to i + 1.
        command.Update(ref edited);
        if (edited != command) {
          RemoveCommand(command);
          InsertCommand(i, edited, true);
        }
      }
    }
  }

  void SetThrusterActivations(FixedUpdater fixedUpdater, SceneRoot root) {
    // When commands cannot execute, neither the command nor the null command touches the thrusters
    // here.
    if (CanExecuteCommands) {
      var command = CurConfirmedCommand;
      if (command != null && command.IsValid()) {
        command.SetThrusterActivations();
      }
      else {
        _nullCommand.SetThrusterActivations();
      }
    }
  }

  void RefreshFixedUpdatingEnabled() {
    // Fixed updating stays on while a centre change is pending, while any confirmed command
    // exists, or while the ship is not junk.
    var fixedUpdating = _prevShipLocalCenter.HasValue || CurConfirmedCommand != null || !Ship.IsJunk;
    FixedUpdatingEnabled = fixedUpdating;
    _setThrusterActivationsProxy.FixedUpdatingEnabled = fixedUpdating;
  }

  // A ship built before it joins a scene (loaded from a file) had its refreshes skipped while inactive.
  protected override void OnComponentActivated() => RefreshCanExecuteCommands();

  void RefreshCanExecuteCommands() {
    // At least one point must be provided, and use may not exceed supply. For example, 3 provided
    // and 3 used gives true, and 0 provided gives false. Junk ships never execute. While inactive
    // the value is left as it is.
    if (IsActive) CanExecuteCommands = CommandPointsProvided > 0 && CommandPointsProvided >= CommandPointsUsed && !Ship.IsJunk;
  }

  /// <summary>
  /// The manager casts every command to this interface when inserting, removing or flagging it, so
  /// a command that does not implement it makes those casts throw.
  /// </summary>
  public interface ICommandMembers {
    bool IsConfirmed { get; set; }
    bool IsDisplayed { get; set; }
    void Enqueued();
    void Dequeued();
    void EffectsActivated();
    void EffectsDeactivated();
  }
}
