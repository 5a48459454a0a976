/*
 * Keeps a ship's blueprint doors and tracks two sets: doors judged invalid and doors without a
 * matching physical door. Adding a door clears its invalidity and queues it. A custom update proxy
 * on the ship calls UpdateValidity, which updates blueprint contiguity, re-judges each queued
 * door, and moves it into or out of _invalidDoors. Event handlers keep the unmatched set: physical
 * door changes, which are hooked once ship components exist, blueprint door add and remove, and
 * construction queue events hooked in OnConstructionManagerCreated. A door is matched when its
 * physical door exists and is not queued for deconstruction, or when its construction is queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Blueprints;

internal class BlueprintDoorsManager : CommonBaseDoorsManager<BlueprintDoor, BlueprintPart>
{
	/// <summary>
	/// Indicates whether all BlueprintDoors are valid.
	/// </summary>
	public bool IsValid => _invalidDoors.Count == 0;
	
	public IReadOnlyCollection<BlueprintDoor> InvalidDoors => _invalidDoors;
	
	public IReadOnlyCollection<BlueprintDoor> UnmatchedDoors => _unmatchedDoors;
	
	/// <summary>
	/// Needs both directions: no blueprint door lacking a physical one, and no physical door
	/// lacking a blueprint one.
	/// </summary>
	public bool MatchesPhysical => (_unmatchedDoors.Count == 0 && Ship.Doors.UnmatchedDoors.Count == 0);

	/// <summary>
	/// A set, so flagging a door twice still re-judges it once.
	/// </summary>
	private readonly HashSet<BlueprintDoor> _doorsNeedingValidityUpdate = new HashSet<BlueprintDoor>();
	private readonly HashSet<BlueprintDoor> _invalidDoors = new HashSet<BlueprintDoor>();
	private readonly HashSet<BlueprintDoor> _unmatchedDoors = new HashSet<BlueprintDoor>();

	
	public BlueprintDoorsManager(Ship ship)
		: base(ship, ship.BlueprintParts)
	{
		ship.ComponentsCreated += OnShipComponentsCreated;
		DoorAdded += OnBlueprintDoorAdded;
		DoorRemoving += OnBlueprintDoorRemoving;

		// The proxy runs UpdateValidity as a ship component and throws its return value away.
		var proxy = new CustomUpdateProxy(3, _ => UpdateValidity(), null);
		ship.Components.Add(proxy);
	}

	
	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer is null)
			throw new ArgumentNullException(nameof(writer));
		
		// ReadFrom reads back the same "BlueprintDoors" path.
		writer.WriteToPath("BlueprintDoors", GetSaveData());
	}
	
	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader is null)
			throw new ArgumentNullException(nameof(reader));
		
		var saveData = reader.ReadFromPath<DoorSaveData[]>("BlueprintDoors");
		// Loads at zero offset, so doors land where they were saved; existing doors are not
		// cleared first.
		LoadSaveData(saveData, IntVector2.Zero);
	}
	

	/// <summary>
	/// Keeps the base signature but turns on the max-door check; destroyed parts are not checked.
	/// </summary>
	public override bool CanAddDoorAt(DoorLocation doorLoc, bool allowOverwrite = false)
	{
		return CanAddDoorAt(doorLoc, allowOverwrite, true);
	}
	
	public bool CanAddDoorAt(DoorLocation doorLoc, bool allowOverwrite = false, 
		bool checkMaxDoors = true, bool checkDestroyed = false)
	{
		if (!base.CanAddDoorAt(doorLoc, allowOverwrite))
			return false;
		
		if (checkDestroyed)
		{
			// Can't add a door between a part and an existing destroyed part
			if (Ship.DestroyedParts[doorLoc.Cell, PartRectType.Normal] != null)
				return false;
			if (Ship.DestroyedParts[doorLoc.OppositeCell, PartRectType.Normal] != null)
				return false;
		}
		
		if (checkMaxDoors)
		{
			// Can't add a door between a part and another that would exceed the max doors
			var cellPart = Ship.BlueprintParts[doorLoc.Cell, PartRectType.Normal];
			var oppPart = Ship.BlueprintParts[doorLoc.OppositeCell, PartRectType.Normal];
			// Uses >= because the new door is not yet counted: with MaxDoors 2 and two bordering
			// doors, 2 >= 2 refuses a third.
			if (cellPart != null && CountBordering(cellPart) >= cellPart.Rules.MaxDoors)
				return false;
			if (oppPart != null && CountBordering(oppPart) >= oppPart.Rules.MaxDoors)
				return false;
		}
		
		return true;
	}
	
	
	/// <summary>
	/// Adds a blueprint door for each saved one, moved by offset. A door saved without an ID is
	/// the ship's default door; one whose rules are not found is skipped. The doors are forced in
	/// and judged by the next validity update.
	/// </summary>
	public void LoadSaveData(DoorSaveData[] saveData, IntVector2 offset)
	{
		if (saveData is null)
			throw new ArgumentNullException(nameof(saveData));

		foreach (var data in saveData)
		{
			var rules = data.ID is { } id ? Ship.Rules.DoorsByID.GetValueOrDefault(id) : Ship.Rules.DefaultDoor;
			if (rules is null)
				continue;
			// Copies the location with only the cell shifted, e.g. cell (3,4) with offset (10,0)
			// becomes (13,4).
			CreateBlueprintDoor(rules, data.Location with { Cell = data.Location.Cell + offset }, force: true);
		}
	}

	public BlueprintDoor CreateBlueprintDoor(DoorRules rules, DoorLocation loc, bool force = false)
	{
		var door = new BlueprintDoor(rules, loc);
		AddBlueprintDoor(door, force);
		return door;
	}
	
	public void AddBlueprintDoor(BlueprintDoor door, bool force = false)
	{
		if (door is null)
			throw new ArgumentNullException(nameof (door));
		// force skips the placement check, but the door is still judged by the next
		// UpdateValidity.
		if (!force && !CanAddDoorAt(door.Location, false, true))
			throw new InvalidOperationException("Attempting to build a door to a non-allowed location.");
		
		AddDoor(door);
		IBlueprintDoorMembers memberInterface = door;
		// Resets IsValid to true, so a door object removed while invalid does not show a stale
		// invalid sprite before it is re-judged.
		memberInterface.ClearInvalidity();
		_doorsNeedingValidityUpdate.Add(door);
		
		if (Ship.OptionalBlueprintRenderer != null && Sim != null)
		{
			door.RefreshVisibility(Sim.Overlays.BlueprintGraphicsMode);
		}
	}
	
	public void RemoveBlueprintDoor(BlueprintDoor door)
	{
		RemoveDoor(door);
		// Dropping the door from both sets keeps UpdateValidity from judging it and keeps IsValid
		// from being held false by it; the unmatched set is cleared by the DoorRemoving handler.
		_doorsNeedingValidityUpdate.Remove(door);
		_invalidDoors.Remove(door);
	}
	
	public void Clear()
	{
		// Loops on Count because each removal changes the collection being emptied.
		while (Count > 0)
		{
			RemoveBlueprintDoor(GetAnyDoor());
		}
	}
	

	/// <summary>
	/// Does validity updates and other update logic for blueprint doors
	/// and their dependencies.
	/// </summary>
	/// <returns>Returns <c>IsValid</c>.</returns>
	public bool UpdateValidity()
	{
		// Contiguity is updated on every call, even when no doors are queued.
		Ship.BlueprintContiguity.UpdateContiguity();
		
		foreach (var door in _doorsNeedingValidityUpdate)
		{
			IBlueprintDoorMembers memberInterface = door;
			memberInterface.UpdateValidity(Ship);
			if (door.IsValid)
				_invalidDoors.Remove(door);
			else
				_invalidDoors.Add(door);
		}
		
		// Cleared after the loop because a HashSet cannot change while it is being enumerated.
		_doorsNeedingValidityUpdate.Clear();

		return IsValid;
	}
	
	/// <summary>
	/// Schedules the door for validity updating before the next frame is rendered.
	/// </summary>
	public void FlagForValidityUpdate(BlueprintDoor door)
	{
		if (door is null)
			throw new ArgumentNullException(nameof(door));
		if (!HasDoor(door))
			throw new InvalidOperationException("Can't flag a door for validity " +
												"checking that is not added to this BlueprintDoorsManager.");
		
		_doorsNeedingValidityUpdate.Add(door);
	}
	
	/// <summary>
	/// Schedules all doors in the collection for validity updates before the
	/// next frame is rendered.
	/// </summary>
	public void FlagAllForValidityUpdate()
	{
		// The manager enumerates its own doors, so every held door is queued.
		_doorsNeedingValidityUpdate.UnionWith(this);
	}
	
	
	public IEnumerable<DoorLocation> GetAllValidDoorLocations(bool checkMaxDoors = true, bool checkDestroyed = false)
	{
		// Lazily walks only the top edge with horizontal locations and the left edge with vertical
		// locations of each blueprint part's rect, yielding those that pass CanAddDoorAt.
		foreach (var rect in Ship.BlueprintParts.Select(p => p.Rect))
		{
			for (int x = rect.Left; x < rect.Right; x++)
			{
				var loc = new DoorLocation(new IntVector2(x, rect.Top), DoorOrientation.Horizontal);
				if (CanAddDoorAt(loc, false, checkMaxDoors, checkDestroyed))
					yield return loc;
			}
		
			for (int y = rect.Top; y < rect.Bottom; y++)
			{
				var loc = new DoorLocation(new IntVector2(rect.Left, y), DoorOrientation.Vertical);
				if (CanAddDoorAt(loc, false, checkMaxDoors, checkDestroyed))
					yield return loc;
			}
		}
	}
	
	/// <summary>
	/// Gets the number of doors in this collection which *may* touch the
	/// given BlueprintPart.
	/// </summary>
	/// <param name="part">The BlueprintPart to check doors against.</param>
	public int CountBordering(BlueprintPart part)
	{
		if (part is null)
			throw new ArgumentNullException(nameof(part));
		
		int count = 0;
		
		// Counts every occupied location around the rect, whatever the door's rules.
		foreach (var loc in DoorsManager.GetAllDoorLocationsFor(part.Rect))
		{
			if (this[loc] != null)
				++count;
		}
		
		return count;
	}
	
	
	public void OnConstructionManagerCreated(ConstructionManager cm)
	{
		cm.DoorConstructionQueued += OnDoorConstructionQueued;
		cm.DoorConstructionUnqueued += OnDoorConstructionUnqueued;
		cm.DoorDeconstructionQueued += OnDoorDeconstructionQueued;
		cm.DoorDeconstructionUnqueued += OnDoorDeconstructionUnqueued;
	}
	
	private void OnShipComponentsCreated(object sender, EventArgs e)
	{
		// Ship.Doors and DestroyedDoors are reached only after ComponentsCreated fires.
		Ship.Doors.DoorAdded += OnPhysicalDoorAdded;
		Ship.Doors.DoorRemoved += OnPhysicalDoorRemoved;
		Ship.DestroyedDoors.DoorAdded += OnDestroyedDoorAddedOrRemoved;
		Ship.DestroyedDoors.DoorRemoved += OnDestroyedDoorAddedOrRemoved;
	}
	
	private void OnPhysicalDoorAdded(Door door)
	{
		// A physical door arriving makes its blueprint door matched, unless that physical door is
		// queued for deconstruction.
		if (GetMatchingDoor(door) is BlueprintDoor blueprintDoor)
		{
			// The door became matched with an existing BlueprintDoor.
			if (Ship.OptionalConstructionManager?.IsDeconstructionQueued(door) != true)
				_unmatchedDoors.Remove(blueprintDoor);
			
			if (Ship.OptionalBlueprintRenderer != null && Sim != null)
				blueprintDoor.RefreshVisibility(Sim.Overlays.BlueprintGraphicsMode);
		}
	}

	private void OnPhysicalDoorRemoved(Door door)
	{
		if (GetMatchingDoor(door) is {} blueprintDoor)
		{
			// Losing the physical door makes the blueprint door unmatched, unless its construction
			// is queued.
			if (Ship.OptionalConstructionManager?.IsConstructionQueued(blueprintDoor) != true)
				_unmatchedDoors.Add(blueprintDoor);

			if (Ship.OptionalBlueprintRenderer != null && Sim != null)
				blueprintDoor.RefreshVisibility(Sim.Overlays.BlueprintGraphicsMode);
		}
	}
	
	/// <summary>
	/// Destroyed doors do not affect matching, only Delta-mode visibility.
	/// </summary>
	private void OnDestroyedDoorAddedOrRemoved(DestroyedDoor door)
	{
		if (Ship.OptionalBlueprintRenderer != null && Sim != null)
		{
			var bpDoor = GetMatchingDoor(door);
			bpDoor?.RefreshVisibility(Sim.Overlays.BlueprintGraphicsMode);
		}
	}

	private void OnBlueprintDoorAdded(BlueprintDoor blueprintDoor)
	{
		if (Ship.Doors.GetMatchingDoor(blueprintDoor) is not {} door)
		{
			if (Ship.OptionalConstructionManager?.IsConstructionQueued(blueprintDoor) != true)
				_unmatchedDoors.Add(blueprintDoor);
		}
		else
		{
			if (Ship.OptionalConstructionManager?.IsDeconstructionQueued(door) ?? false)
				_unmatchedDoors.Add(blueprintDoor);
		}
	}

	private void OnBlueprintDoorRemoving(BlueprintDoor blueprintDoor)
	{
		_unmatchedDoors.Remove(blueprintDoor);
	}
	
	private void OnDoorConstructionQueued(QueuedDoorConstruction qdc)
	{
		if (GetExactDoor(qdc.Door) is { } door)
			_unmatchedDoors.Remove(door);
	}
	
	private void OnDoorConstructionUnqueued(QueuedDoorConstruction qdc)
	{
		// Unqueuing makes the door unmatched only if no physical door stands in its place.
		if (GetExactDoor(qdc.Door) is { } door && door.MatchingPhysicalDoor == null)
			_unmatchedDoors.Add(door);
	}

	private void OnDoorDeconstructionQueued(QueuedDoorDeconstruction qdd)
	{
		// Queued deconstruction makes the door unmatched even though the physical door still
		// exists.
		if (GetExactDoor(qdd.Door) is { } door)
			_unmatchedDoors.Add(door);
	}
	
	private void OnDoorDeconstructionUnqueued(QueuedDoorDeconstruction qdd)
	{
		if (GetExactDoor(qdd.Door) is { } door)
			_unmatchedDoors.Remove(door);
	}
	
	
	/// <summary>
	/// Implemented explicitly by BlueprintDoor, so these calls are reachable only through this
	/// interface type, as the manager does.
	/// </summary>
	public interface IBlueprintDoorMembers
	{
		void UpdateValidity(Ship ship);
		void ClearInvalidity();
	}
}
