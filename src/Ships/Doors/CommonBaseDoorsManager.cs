using System.Collections;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Pooling;

#nullable enable

namespace Garvetix.Ships.Doors;

/// <summary>
/// Base for a ship's door registry keyed by DoorLocation, so at most one door exists per location;
/// TotalMoneyValue is kept equal to the sum of the stored doors' Rules.Cost.
/// </summary>
internal abstract class CommonBaseDoorsManager<TDoor, TPart>
	: SimpleShipComponent, IEnumerable<TDoor>
	where TDoor : CommonBaseDoor  where TPart : CommonBasePart
{
	private readonly CommonBasePartsManager<TPart> _parts;
	private readonly Dictionary<DoorLocation, TDoor> _doors = new();
	
	
	protected CommonBaseDoorsManager(Ship ship, CommonBasePartsManager<TPart> parts)
		: base(ship)
	{
		_parts = parts ?? throw new ArgumentNullException(nameof(parts));
	}


	public DoorSaveData[] GetSaveData()
	{
		// The array is sized from Count and filled by enumeration, so both must describe the same
		// dictionary; the order follows the dictionary's enumeration order.
		DoorSaveData[] saveData = new DoorSaveData[Count];
		int i = 0;
		foreach(var door in this)
			saveData[i++] = new DoorSaveData(door);
		return saveData;
	}


	public event Action<TDoor>? DoorAdding, DoorAdded, DoorRemoving, DoorRemoved;
	public event EventHandler<EventArgs>? DoorsChanging, DoorsChanged;
	
	public int Count => _doors.Count;
	public int TotalMoneyValue { get; private set; }
	
	
	/// <summary>
	/// Returns the door at the specified location, or null if there isn't one.
	/// </summary>
    public TDoor? this[DoorLocation doorLoc] => _doors.TryGetValue(
	    doorLoc, out var door) ? door : null;
    
    
    public virtual bool CanAddDoorAt(DoorLocation doorLoc, bool allowOverwrite = false)
    {
	    if(!allowOverwrite && HasDoorAt(doorLoc))
		    return false;
	    
	    // Either side may have no part; null rules then go to PartRules with zero placeholders for
	    // location, rotation and flip.
	    var blockAtLoc = _parts[doorLoc.Cell];
	    var blockAtOppLoc = _parts[doorLoc.OppositeCell];
	    return PartRules.AllowsDoorBetween(doorLoc,
		    blockAtLoc?.Rules, blockAtLoc?.Location ?? IntVector2.Zero,
		        blockAtLoc?.Rotation ?? 0, blockAtLoc?.FlipX ?? false,
		    blockAtOppLoc?.Rules, blockAtOppLoc?.Location ?? IntVector2.Zero,
		    blockAtOppLoc?.Rotation ?? 0, blockAtOppLoc?.FlipX ?? false);
    }
	
	
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	
	public IEnumerator<TDoor> GetEnumerator()
	{
		return _doors.Values.GetEnumerator();
	}

	/// <summary>
	/// Throws when there are no doors.
	/// </summary>
	public TDoor GetAnyDoor() => _doors.Values.First()!;

	
	public bool HasDoor(TDoor door)
	{
		if(door == null)
			throw new ArgumentNullException(nameof(door));
		
		// Matches by reference, so an equal door at the same location that is not the stored
		// instance gives false.
		return _doors.TryGetValue(door.Location, out var blockAtLoc)
			&& blockAtLoc == door;
	}
	
	/// <summary>
	/// Returns true if there is a door at the specified location,
	/// and (if specified) if the door matches the passed condition.
	/// </summary>
	public bool HasDoorAt(DoorLocation doorLoc,
		Predicate<TDoor>? condition = null)
	{
		return _doors.TryGetValue(doorLoc, out var door) &&
			(condition == null || condition(door));
	}
	
	/// <summary>
	/// Returns true if there is a door at the specified location,
	/// and (if specified) if the door matches the passed condition.
	/// </summary>
	public bool HasDoorAt(IntVector2 cell, TravelDirection dir,
		Predicate<TDoor>? condition = null)
    {
	    // A door on a cell's left or top edge is stored at that cell; its right and bottom edges
	    // belong to the neighbouring cell, hence the +1 offsets. Any other direction yields false.
	    switch(dir)
	    {
		    case TravelDirection.Left:
			    return HasDoorAt(new DoorLocation(cell, DoorOrientation.Vertical),
				    condition);
		    case TravelDirection.Up:
			    return HasDoorAt(new DoorLocation(cell, DoorOrientation.Horizontal),
				    condition);
		    case TravelDirection.Right:
			    return HasDoorAt(new DoorLocation(
				    new IntVector2(cell.X + 1, cell.Y), DoorOrientation.Vertical),
				    condition);
		    case TravelDirection.Down:
			    return HasDoorAt(new DoorLocation(
				    new IntVector2(cell.X, cell.Y + 1), DoorOrientation.Horizontal),
				    condition);
	    }
	    
	    return false;
    }
	
	/// <summary>
	/// Returns the door at the specified location, if it matches the specified rules,
	/// else returns null.
	/// </summary>
	public TDoor? GetExactDoor(DoorRules rules, DoorLocation loc)
	{
		if(rules == null)
			throw new ArgumentNullException(nameof(rules));
		
		var door = this[loc];
		if(door != null && door.Rules == rules)
			return door;
		
		return null;
	}
	
	/// <summary>
	/// Returns the door at the specified location, if it matches the specified rules,
	/// else returns null.
	/// </summary>
	public TDoor? GetExactDoor(DoorInfo di)
	{
		var door = this[di.Location];
		if(door != null && door.Rules == di.Rules)
			return door;
		
		return null;
	}
	
	/// <summary>
	/// Looks up the door in the manager, for the specified location and rules,
	/// and returns it. If there is no matching door, returns null.
	/// </summary>
	public TDoor? GetMatchingDoor(CommonBaseDoor door)
    {
	    return GetExactDoor(door.Rules, door.Location);
    }
	
	/// <summary>
	/// Returns the door that's under the specified world point,
	/// or null if there isn't one.
	/// </summary>
	public TDoor? GetDoorUnderWorldPoint(Vector2 worldPoint)
    {
	    return GetDoorUnderShipPoint(Ship.TransformPointFromWorld(worldPoint));
    }
	
	/// <summary>
	/// Returns the door that's under the specified ship point,
	/// or null if there isn't one.
	/// </summary>
	public TDoor? GetDoorUnderShipPoint(Vector2 shipPoint)
	{
		var cell = Ship.GetCellFromShipLoc(shipPoint);
		const float tolerance = 0.3f;
		float minDist = tolerance;
		TDoor? hitDoor = default;
		
		// Only the four edges of the cell under the point are checked, and only those closer than
		// 0.3 cells; the nearest edge holding a door wins. E.g. a point at local (0.1, 0.2) hits
		// the left door before the top one; at (0.5, 0.5) nothing is hit.
		float leftDist = shipPoint.X - cell.X;
		if(leftDist < minDist)
		{
			var door = this[new DoorLocation(cell, DoorOrientation.Vertical)];
			if(door != null)
			{
				minDist = leftDist;
				hitDoor = door;
			}
		}
		
		float topDist = shipPoint.Y - cell.Y;
		// Strict less-than means that on an exact tie the edge checked earlier (left, top, right,
		// bottom) keeps the hit.
		if(topDist < minDist)
		{
			var door = this[new DoorLocation(cell, DoorOrientation.Horizontal)];
			if(door != null)
			{
				minDist = topDist;
				hitDoor = door;
			}
		}
		
		float rightDist = (cell.X + 1) - shipPoint.X;
		if(rightDist < minDist)
		{
			var door = this[new DoorLocation(
				new IntVector2(cell.X + 1, cell.Y), DoorOrientation.Vertical)];
			if(door != null)
			{
				minDist = rightDist;
				hitDoor = door;
			}
		}
		
		float bottomDist = (cell.Y + 1) - shipPoint.Y;
		if(bottomDist < minDist)
		{
			var door = this[new DoorLocation(
				new IntVector2(cell.X, cell.Y + 1), DoorOrientation.Horizontal)];
			if(door != null)
			{
				minDist = bottomDist;
				hitDoor = door;
			}
		}
		
		return hitDoor;
	}
	
	/// <summary>
	/// Returns an enumerable that yields each combination of possible mirrored
	/// locations of the specified door, not including the door itself.
	/// Note that the returned enumerable is dynamically generated,
	/// and bases itself off the door manager's stored mirror options
	/// - thus, the door is assumed to be a door in this door manager.
	/// Therefore, if you enumerate the result after you remove or change the door,
	/// or simply check for the symmetry when you remove or change the door afterwards,
	/// then in some (edge) cases you might not remove or change all of the intended
	/// doors.
	/// </summary>
	public IEnumerable<TDoor> GetMirroredDoors(TDoor door,
		MirrorClass mirrorClass, bool allowDuplicates = false)
	{
		if(door == null)
			throw new ArgumentNullException(nameof(door));
		
		foreach(var t in GetMirroredDoorsAxes(door, mirrorClass, allowDuplicates))
			yield return t.Item1;
	}
	
	/// <summary>
	/// Returns an enumerable that yields each combination of possible mirrored
	/// locations of the specified door, not including the door itself, and
	/// the corresponding axes.
	/// Note that the returned enumerable is dynamically generated,
	/// and bases itself off the door manager's stored mirror options
	/// - thus, the door is assumed to be a door in this door manager.
	/// Therefore, if you enumerate the result after you remove or change the door,
	/// or simply check for the symmetry when you remove or change the door afterwards,
	/// then in some (edge) cases you might not remove or change all of the intended
	/// doors.
	/// </summary>
	public IEnumerable<(TDoor, MirrorAxis)>
		GetMirroredDoorsAxes(
			TDoor door, MirrorClass mirrorClass, bool allowDuplicates = false)
	{
		if(door == null)
			throw new ArgumentNullException(nameof(door));
		
		// Enumeration is lazy, so this check and the axis and centerline reads below happen when
		// the caller starts iterating, not when the method is called.
		if(!Ship.Metadata.GetMirrorEnabled(mirrorClass))
			yield break;
		
		using var seenDoorInfos = TempHashSet<(DoorInfo, MirrorAxis)>.Alloc();
		using var seenDoors = (allowDuplicates ? null : TempHashSet<DoorInfo>.Alloc());
		
		// The door itself is seeded with no axes so every later pass mirrors it too, and it is
		// marked seen so it is never yielded back as its own mirror.
		seenDoorInfos.Add((door, 0));
		seenDoors?.Add(door);
		var axis = Ship.Metadata.GetMirrorAxis(mirrorClass);
		
		if((axis & MirrorAxis.Vertical) != 0)
		{
			// Each pass copies the set first because it adds to seenDoorInfos while looping; the
			// copy lets later passes combine axes, e.g. with vertical and horizontal on, the
			// door's vertical mirror is mirrored again horizontally to give the opposite-corner
			// door.
			using var newInfos = TempList<(DoorInfo, MirrorAxis)>.Alloc(seenDoorInfos);
			foreach(var (curDoorInfo, curAxis) in newInfos)
			{
				var newDoorInfo = curDoorInfo.MirrorX(Ship.Metadata
					.GetCenterlineX(mirrorClass));
				var newAxis = curAxis | MirrorAxis.Vertical;
				// The mirrored info is kept even when no door exists there, so later axes still
				// reach combined positions through an empty cell.
				seenDoorInfos.Add((newDoorInfo, newAxis));

				if(newDoorInfo.GetDoor<TDoor, TPart>(this) is not { } newDoor)
					continue;
				// With allowDuplicates false, a door reached by two axis combinations is yielded
				// only once; with it true, seenDoors is null and every hit is yielded.
				if(!(seenDoors?.Add(newDoor) ?? true))
					continue;
				
				yield return (newDoor, newAxis);
			}
		}
		
		if((axis & MirrorAxis.Horizontal) != 0)
		{
			using var newInfos = TempList<(DoorInfo, MirrorAxis)>.Alloc(seenDoorInfos);
			foreach(var (curDoorInfo, curAxis) in newInfos)
			{
				var newDoorInfo = curDoorInfo.MirrorY(Ship.Metadata
					.GetCenterlineY(mirrorClass));
				var newAxis = curAxis | MirrorAxis.Horizontal;
				seenDoorInfos.Add((newDoorInfo, newAxis));

				if(newDoorInfo.GetDoor<TDoor, TPart>(this) is not { } newDoor)
					continue;
				if(!(seenDoors?.Add(newDoor) ?? true))
					continue;
				
				yield return (newDoor, newAxis);
			}
		}
		
		if((axis & MirrorAxis.DiagonalNESW) != 0)
		{
			using var newInfos = TempList<(DoorInfo, MirrorAxis)>.Alloc(seenDoorInfos);
			foreach(var (curDoorInfo, curAxis) in newInfos)
			{
				var newDoorInfo = curDoorInfo.MirrorNESW(Ship.Metadata
					.GetCenterlineNESW(mirrorClass));
				var newAxis = curAxis | MirrorAxis.DiagonalNESW;
				seenDoorInfos.Add((newDoorInfo, newAxis));

				if(newDoorInfo.GetDoor<TDoor, TPart>(this) is not { } newDoor)
					continue;
				if(!(seenDoors?.Add(newDoor) ?? true))
					continue;
				
				yield return (newDoor, newAxis);
			}
		}
		
		if((axis & MirrorAxis.DiagonalNWSE) != 0)
		{
			using var newInfos = TempList<(DoorInfo, MirrorAxis)>.Alloc(seenDoorInfos);
			foreach(var (curDoorInfo, curAxis) in newInfos)
			{
				var newDoorInfo = curDoorInfo.MirrorNWSE(Ship.Metadata
					.GetCenterlineNWSE(mirrorClass));
				var newAxis = curAxis | MirrorAxis.DiagonalNWSE;
				seenDoorInfos.Add((newDoorInfo, newAxis));

				if(newDoorInfo.GetDoor<TDoor, TPart>(this) is not { } newDoor)
					continue;
				if(!(seenDoors?.Add(newDoor) ?? true))
					continue;
				
				yield return (newDoor, newAxis);
			}
		}
	}
	
	
	protected void AddDoor(TDoor door, Action? onAddedBeforeEvents = null)
	{
		if(door == null)
			throw new ArgumentNullException(nameof(door));
		if(door.Ship != null)
			throw new InvalidOperationException(
				"The specified door already belongs to a ship.");
		
		// The "-ing" events fire before any state changes, so handlers still see the manager
		// without the door.
		DoorAdding?.Invoke(door);
		DoorsChanging?.Invoke(this, EventArgs.Empty);
		
		// Throws if the location is already taken, before Ship or the cost total are touched;
		// callers replacing a door must remove the old one first.
		_doors.Add(door.Location, door);
		((CommonBaseDoorsManager<CommonBaseDoor, CommonBasePart>.ICommonBaseDoorMembers) door).Ship = Ship;
		
		TotalMoneyValue += door.Rules.Cost;
		
		// The callback runs after the door is stored and costed but before the "-ed" events, so
		// subclass bookkeeping is done when handlers run.
		onAddedBeforeEvents?.Invoke();
		
		DoorAdded?.Invoke(door);
		DoorsChanged?.Invoke(this, EventArgs.Empty);
	}
	
	protected void RemoveDoor(TDoor door, Action? onRemovedBeforeEvents = null)
	{
		if(door == null)
			throw new ArgumentNullException(nameof(door));
		// Ensures only a door belonging to this ship is removed, so the cost subtraction stays in
		// step with the adds.
		if(door.Ship != Ship)
			throw new InvalidOperationException(
				"The specified door does not belong to the ship.");
		
		DoorRemoving?.Invoke(door);
		DoorsChanging?.Invoke(this, EventArgs.Empty);
		
		TotalMoneyValue -= door.Rules.Cost;
		((CommonBaseDoorsManager<CommonBaseDoor, CommonBasePart>.ICommonBaseDoorMembers) door).Ship = null!;
		// Removal is by location, so the given door is expected to be the one stored there.
		_doors.Remove(door.Location);
		
		onRemovedBeforeEvents?.Invoke();
		
		DoorRemoved?.Invoke(door);
		DoorsChanged?.Invoke(this, EventArgs.Empty);
	}
	
	
	/// <summary>
	/// Lets the manager set a door's Ship while keeping the setter off the door's public surface.
	/// </summary>
	public interface ICommonBaseDoorMembers
	{
		Ship Ship { set; }
	}
}
