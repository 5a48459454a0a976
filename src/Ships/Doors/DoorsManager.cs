/*
 * Manages a ship's physical doors on top of a shared base manager and tracks which doors differ
 * from the ship's blueprint. A door is unmatched when no blueprint door matches it and its
 * deconstruction is not queued. Handlers for physical doors, blueprint doors and deconstruction
 * queueing move doors in and out of that set, and MatchesBlueprints needs both this set and the
 * blueprint side's unmatched set to be empty. Callers can attach callbacks to a single
 * DoorLocation that run after a door there is added or removed. Blueprint events are hooked once
 * the ship raises ComponentsCreated, and deconstruction events only after
 * OnConstructionManagerCreated is called.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Doors;

internal class DoorsManager : CommonBaseDoorsManager<Door, Part>
{
	public IReadOnlyCollection<Door> UnmatchedDoors => _unmatchedDoors;

	public bool MatchesBlueprints
	{
		get
		{
			if (_unmatchedDoors.Count == 0)
			{
				return Ship.BlueprintDoors.UnmatchedDoors.Count == 0;
			}
			return false;
		}
	}

	/// <summary>
	/// This set holds physical doors with no matching blueprint door whose deconstruction is not
	/// queued.
	/// </summary>
	private readonly HashSet<Door> _unmatchedDoors = new HashSet<Door>();

	/// <summary>
	/// The dictionary keeps one multicast delegate per location, and an entry is deleted when its
	/// last callback is unregistered.
	/// </summary>
	private readonly Dictionary<DoorLocation, Action<Door>> _doorAddHandlers = new Dictionary<DoorLocation, Action<Door>>();

	private readonly Dictionary<DoorLocation, Action<Door>> _doorRemoveHandlers = new Dictionary<DoorLocation, Action<Door>>();

	public DoorsManager(Ship ship)
		: base(ship, ship.Parts)
	{
		ship.ComponentsCreated += OnShipComponentsCreated;
		DoorAdded += OnPhysicalDoorAdded;
		DoorRemoving += OnPhysicalDoorRemoving;
	}

	public void GetIntegrityHash(IntegrityHash iHash)
	{
		// Only the number of doors enters the integrity hash, not their rules or locations.
		base.Count.GetIntegrityHash(iHash);
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}
		// Enumerates this manager into a new list and writes it under the Doors key that ReadFrom
		// reads back.
		writer.WriteToPath("Doors", new List<Door>(this));
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		Door[] array = reader.ReadFromPath<Door[]>("Doors");
		// Null entries are skipped, and each door goes through AddDoor, so per-location add
		// handlers also fire while loading.
		foreach (Door door in array)
		{
			if (door != null)
			{
				AddDoor(door);
			}
		}
	}

	public Door CreateDoor(DoorRules rules, DoorLocation doorLoc, bool builtByPlayer = false, bool underConstruction = false)
	{
		if (rules == null)
		{
			throw new ArgumentNullException("rules");
		}
		// The flags combine, so a door can be both built by the player and under construction.
		DoorFlags doorFlags = DoorFlags.None;
		if (builtByPlayer)
		{
			doorFlags |= DoorFlags.BuiltByPlayer;
		}
		if (underConstruction)
		{
			doorFlags |= DoorFlags.UnderConstruction;
		}
		Door door = new Door(rules, doorLoc, doorFlags);
		AddDoor(door);
		return door;
	}

	public void AddDoor(Door door)
	{
		// The base adds the door first, so the per-location handler runs with the door already in
		// place.
		AddDoor(door, null);
		if (_doorAddHandlers.TryGetValue(door.Location, out var value))
		{
			value(door);
		}
	}

	public void RemoveDoor(Door door, bool destroyed = false)
	{
		if (door == null)
		{
			throw new ArgumentNullException("door");
		}
		RemoveDoor(door, null);
		if (_doorRemoveHandlers.TryGetValue(door.Location, out var removeHandler))
		{
			removeHandler(door);
		}
		if (!destroyed)
		{
			return;
		}
		// Only a destroyed door can leave a destroyed-door record, and only when both cells it
		// joins hold a live or destroyed part.
		bool partAtCell = Ship.Parts.HasPartAt(door.Location.Cell);
		if (!partAtCell)
		{
			partAtCell = Ship.DestroyedParts.HasPartAt(door.Location.Cell);
		}
		if (!partAtCell)
		{
			return;
		}
		bool partAtOppositeCell = Ship.Parts.HasPartAt(door.Location.OppositeCell);
		if (!partAtOppositeCell)
		{
			partAtOppositeCell = Ship.DestroyedParts.HasPartAt(door.Location.OppositeCell);
		}
		if (partAtOppositeCell)
		{
			Ship.DestroyedDoors.CreateDestroyedDoor(door.Rules, door.Location);
		}
	}

	public void RegisterDoorAddHandler(DoorLocation loc, Action<Door> callback)
	{
		if (callback == null)
		{
			throw new ArgumentNullException("callback");
		}
		// TryGetValue leaves value null when the key is absent, and combining null with callback
		// yields callback alone. Registering the same callback twice makes it run twice.
		_doorAddHandlers.TryGetValue(loc, out var value);
		value = (Action<Door>)Delegate.Combine(value, callback);
		_doorAddHandlers[loc] = value;
	}

	public void UnregisterDoorAddHandler(DoorLocation loc, Action<Door> callback)
	{
		if (callback == null)
		{
			throw new ArgumentNullException("callback");
		}
		if (_doorAddHandlers.TryGetValue(loc, out var value))
		{
			// Delegate.Remove drops one matching occurrence; when nothing is left, the key is
			// deleted rather than storing null.
			value = (Action<Door>)Delegate.Remove(value, callback);
			if (value != null)
			{
				_doorAddHandlers[loc] = value;
			}
			else
			{
				_doorAddHandlers.Remove(loc);
			}
		}
	}

	public void RegisterDoorRemoveHandler(DoorLocation loc, Action<Door> callback)
	{
		if (callback == null)
		{
			throw new ArgumentNullException("callback");
		}
		_doorRemoveHandlers.TryGetValue(loc, out var value);
		value = (Action<Door>)Delegate.Combine(value, callback);
		_doorRemoveHandlers[loc] = value;
	}

	public void UnregisterDoorRemoveHandler(DoorLocation loc, Action<Door> callback)
	{
		if (callback == null)
		{
			throw new ArgumentNullException("callback");
		}
		if (_doorRemoveHandlers.TryGetValue(loc, out var value))
		{
			// This follows the same bookkeeping as the add handlers.
			value = (Action<Door>)Delegate.Remove(value, callback);
			if (value != null)
			{
				_doorRemoveHandlers[loc] = value;
			}
			else
			{
				_doorRemoveHandlers.Remove(loc);
			}
		}
	}

	public void OnConstructionManagerCreated(ConstructionManager cm)
	{
		cm.DoorDeconstructionQueued += OnDoorDeconstructionQueued;
		cm.DoorDeconstructionUnqueued += OnDoorDeconstructionUnqueued;
	}

	/// <summary>
	/// Lists every door position on rect's border: horizontal doors on the Top and Bottom lines for
	/// each column, and vertical doors on the Left and Right lines for each row. A rect 2 wide and
	/// 3 tall yields 4 + 6 = 10 locations. Since a door's cell is its higher side, the bottom and
	/// right doors use the exclusive Bottom and Right values.
	/// </summary>
	public static IEnumerable<DoorLocation> GetAllDoorLocationsFor(IntRect rect)
	{
		for (int i = rect.Left; i < rect.Right; i++)
		{
			yield return new DoorLocation(new IntVector2(i, rect.Top), DoorOrientation.Horizontal);
			yield return new DoorLocation(new IntVector2(i, rect.Bottom), DoorOrientation.Horizontal);
		}
		for (int i = rect.Top; i < rect.Bottom; i++)
		{
			yield return new DoorLocation(new IntVector2(rect.Left, i), DoorOrientation.Vertical);
			yield return new DoorLocation(new IntVector2(rect.Right, i), DoorOrientation.Vertical);
		}
	}

	private void OnShipComponentsCreated(object sender, EventArgs e)
	{
		Ship.BlueprintDoors.DoorAdded += OnBlueprintDoorAdded;
		Ship.BlueprintDoors.DoorRemoving += OnBlueprintDoorRemoving;
	}

	private void OnBlueprintDoorAdded(BlueprintDoor blueprintDoor)
	{
		Door matchingDoor = GetMatchingDoor(blueprintDoor);
		if (matchingDoor != null)
		{
			_unmatchedDoors.Remove(matchingDoor);
		}
	}

	private void OnBlueprintDoorRemoving(BlueprintDoor blueprintDoor)
	{
		Door matchingDoor = GetMatchingDoor(blueprintDoor);
		// A door with queued deconstruction stays out of the set. With no construction manager,
		// the null result compares unequal to true, so the door counts as not queued.
		if (matchingDoor != null && Ship.OptionalConstructionManager?.IsDeconstructionQueued(matchingDoor) != true)
		{
			_unmatchedDoors.Add(matchingDoor);
		}
	}

	private void OnPhysicalDoorAdded(Door door)
	{
		// A new door starts unmatched under the same two conditions as in the blueprint-removal
		// handler.
		if (Ship.BlueprintDoors.GetMatchingDoor(door) == null && Ship.OptionalConstructionManager?.IsDeconstructionQueued(door) != true)
		{
			_unmatchedDoors.Add(door);
		}
	}

	private void OnPhysicalDoorRemoving(Door door)
	{
		_unmatchedDoors.Remove(door);
	}

	private void OnDoorDeconstructionQueued(QueuedDoorDeconstruction qdd)
	{
		// GetExactDoor resolves the queued door to the instance held here, and that instance
		// leaves the unmatched set.
		Door exactDoor = GetExactDoor(qdd.Door);
		if (exactDoor != null)
		{
			_unmatchedDoors.Remove(exactDoor);
		}
	}

	private void OnDoorDeconstructionUnqueued(QueuedDoorDeconstruction qdd)
	{
		Door exactDoor = GetExactDoor(qdd.Door);
		// An unqueued door rejoins the set only if it has no matching blueprint door.
		if (exactDoor != null && exactDoor.MatchingBlueprintDoor == null)
		{
			_unmatchedDoors.Add(exactDoor);
		}
	}
}
