using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;

#nullable enable

namespace Garvetix.Ships;

partial class ShipUpdateInfo
{
  public bool TryAddBlueprintDoors(List<DoorInfo> doors, bool mirrorPhysical, bool allowOverwrite, bool force = false)
  {
    if (doors is null) throw new ArgumentNullException(nameof(doors));
    // Count how many doors each part will have so we can check it doesn't exceed MaxDoors
    if (!force)
    {
      using var partDoorCounts = TempDictionary<BlueprintPart, int>.Alloc();
      void _AddDoorCount(BlueprintPart part)
      {
        // The first time a part is seen, its count starts from the doors it already borders, so
        // for example a part with 2 existing doors and 1 new door counts 3.
        if (partDoorCounts.TryGetValue(part, out int count)) partDoorCounts[part] = count + 1;
        else partDoorCounts.Add(part, Ship.BlueprintDoors.CountBordering(part) + 1);
      }
      foreach (var door in doors)
      {
        // One blocked location rejects the whole batch before anything is queued.
        if (!Ship.BlueprintDoors.CanAddDoorAt(door.Location, allowOverwrite, false, mirrorPhysical))
          return false;
        var partA = Ship.BlueprintParts[door.Location.Cell];
        if (partA != null) _AddDoorCount(partA);
        var partB = Ship.BlueprintParts[door.Location.OppositeCell];
        if (partB != null) _AddDoorCount(partB);
      }
      foreach (var (part, count) in partDoorCounts)
      {
        if (count > part.Rules.MaxDoors)
        {
          // Count how many old doors we are going to overwrite and will be removed
          int overwriteCount = Ship.BlueprintDoors.CountBordering(part);
          // Doors bordering this part are counted as if all will be replaced; if the count still
          // exceeds MaxDoors after subtracting them, no removal can make room.
          if (count - overwriteCount > part.Rules.MaxDoors) return false;

          int excess = count - part.Rules.MaxDoors;
          if (excess > 0)
          {
            // Remove existing doors until the limit is met
            foreach (var door in part.GetBlueprintDoors())
            {
              // Doors in the incoming list are kept; only other bordering doors are queued for
              // removal to bring the count down to MaxDoors.
              if (!doors.Contains(door))
              {
                BlueprintDoorsToRemove.Add(door);
                if (mirrorPhysical && HasExistingOrQueuedDoor(door, false)) DoorsToRemove.Add(door);
              }
              // The excess drops for every door visited, including incoming doors that were
              // skipped, so the loop ends after the first excess doors.
              if (--excess <= 0) break;
            }
            // The part ran out of bordering doors before the excess reached zero, so the limit
            // cannot be met.
            if (excess > 0) return false;
          }
        }
      }
    }
    foreach (var doorA in doors)
    {
      // A fresh DoorInfo is built from the rules and location, so only those two fields reach the
      // queues.
      var door = new DoorInfo(doorA.Rules, doorA.Location);
      // Check if we already have a BP door on the given location
      var existingDoorBP = Ship.BlueprintDoors.GetExactDoor(door.Rules, door.Location);
      // A door whose exact match is already in the blueprint is skipped, and later doors in the
      // list are still queued.
      if (existingDoorBP is not null) continue;
      if (allowOverwrite && Ship.BlueprintDoors.HasDoorAt(door.Location))
      {
        // Remove the existing one
        var existingDoor = Ship.BlueprintDoors[door.Location];
        if (existingDoor is not null)
        {
          BlueprintDoorsToRemove.Add(existingDoor);
          if (mirrorPhysical && HasExistingOrQueuedDoor(existingDoor, false))
            DoorsToRemove.Add(existingDoor);
        }
      }
      BlueprintDoorsToAdd.Add(door);
      if (mirrorPhysical) DoorsToAdd.Add(door);
    }
    return true;
  }

  public bool TryRemoveBlueprintPart(BlueprintPart part, bool mirrorPhysical,
    out InvalidReasons reasons, bool force = false, bool grabbed = false)
  {
    if (part is null) throw new ArgumentNullException(nameof(part));
    using var parts = TempList<BlueprintPart>.Alloc();
    parts.Add(part);
    return TryRemoveBlueprintParts(parts, mirrorPhysical, out reasons, force, grabbed);
  }

  public bool TryRemoveBlueprintParts(List<BlueprintPart> parts, bool mirrorPhysical,
    out InvalidReasons reasons, bool force = false, bool grabbed = false)
  {
    if (parts is null) throw new ArgumentNullException(nameof(parts));
    // Check that we are not removing the last part
    if (!force && mirrorPhysical)
    {
      // This blocks removal when the batch covers every blueprint part, unless the mode allows
      // deleting the last part.
      if (Ship.BlueprintParts.Count <= parts.Count && !Ship.Sim.Mode.AllowLastPartDeletion)
      {
        reasons = InvalidReasons.CantRemoveLastPart;
        return false;
      }
      // Check that the ship is still valid after the removal
      // We're not going to check after removals for parts that introduce new tiles - we can't predict how the
      // user will fill those in.
      if (!grabbed || parts.All(bp => bp.Rules.CreatePartPerTileWhenGrabbed == default))
      {
        // The removal runs on a throwaway clone so validity can be tested without touching this
        // instance's queues; force is passed so the clone does not clone again.
        using var infoClone = Alloc(Ship);
        // Call TryRemoveBlueprintParts on the clone without checking validity to avoid a stack overflow
        infoClone.TryRemoveBlueprintParts(parts, false, out _, true);
        // Then check if the result is valid
        if (!infoClone.TestValidity(true, out reasons)) return false;
      }
    }
    int crewToFire = 0;
    foreach (var bpPart in parts)
    {
      BlueprintPartsToRemove.Add(bpPart);
      // Remove the actual parts at this location
      if (mirrorPhysical)
      {
        foreach (var partInfo in GetExistingOrQueuedPartsInside(bpPart.Rect, false))
        {
          PartsToRemove.Add(partInfo);
          // This totals the crew capacity lost with the removed physical parts, to decide below
          // whether crew must be fired.
          crewToFire += partInfo.Rules.CrewCapacity;
        }
      }
      if (grabbed)
      {
        // Add extra parts that PartRules.CreatePartPerTileWhenGrabbed specifies
        if (bpPart.Rules.CreatePartPerTileWhenGrabbed != default)
        {
          if (!bpPart.Rules.ShipRules.PartsByID.TryGetValue(bpPart.Rules.CreatePartPerTileWhenGrabbed, out var extraPartRules))
            throw new InvalidOperationException($"Part '{bpPart.Rules.ID}' has CreatePartPerTileWhenGrabbed " +
              $"'{bpPart.Rules.CreatePartPerTileWhenGrabbed}' which does not exist.");
          foreach (var cell in bpPart.PhysicalRect)
          {
            // AddBlueprintPart can fail if the part is at a cell where there's already one and Force=false
            // But we know there isn't
            TryAddBlueprintPart(extraPartRules, cell, 0, false, mirrorPhysical,
                allowOverwrite: false, addDoors: false, hireCrew: false, out _, force: true);
          }
          // Currently ExtraPartOnMirror cannot be combined with CreatePartPerTileWhenGrabbed because TryAddBlueprintPart
          // might rotate the part. But also maybe it just wouldn't end up being useful.
        }
      }
      foreach (var door in bpPart.GetBlueprintDoors())
      {
        // If this door wasn't the result of other parts, remove it
        var blueprintA = GetCurrentBlueprintPartAtCell(door.Location.Cell);
        var blueprintB = GetCurrentBlueprintPartAtCell(door.Location.OppositeCell);
        // When grabbed, a door that the neighbouring parts would allow on their own is kept;
        // otherwise every door on the part is removed.
        bool autoDoor = grabbed && PartRules.AllowsDoorBetween(door.Location,
          blueprintA?.Rules, blueprintA?.Location ?? IntVector2.Zero, blueprintA?.Rotation ?? 0, blueprintA?.FlipX ?? false,
          blueprintB?.Rules, blueprintB?.Location ?? IntVector2.Zero, blueprintB?.Rotation ?? 0, blueprintB?.FlipX ?? false);
        if (!autoDoor)
        {
          BlueprintDoorsToRemove.Add(door);
          if (mirrorPhysical && HasExistingOrQueuedDoor(door, false))
            DoorsToRemove.Add(door);
        }
      }
    }
    if (mirrorPhysical && crewToFire > 0)
    {
      // Check if removing this would make us lose crew members
      int remainingCapacity = Ship.Crew.RemainingCrewCapacityWithConstruction - crewToFire;
      // Crew is fired only when capacity goes negative and lower than it is now, so a ship that is
      // already over capacity is not charged twice. For example, with 2 capacity left and 5
      // removed, -3 is stored.
      if (remainingCapacity < 0 && remainingCapacity < Ship.Crew.RemainingCrewCapacity)
        CrewToHireOrFire = remainingCapacity;
    }
    reasons = InvalidReasons.None;
    return true;
  }

  public void RemoveBlueprintDoor(BlueprintDoor door, bool mirrorPhysical)
  {
    if (door is null) throw new ArgumentNullException(nameof(door));
    using var doors = TempList<BlueprintDoor>.Alloc();
    doors.Add(door);
    RemoveBlueprintDoors(doors, mirrorPhysical);
  }
  public void RemoveBlueprintDoors(List<BlueprintDoor> doors, bool mirrorPhysical)
  {
    if (doors is null) throw new ArgumentNullException(nameof(doors));
    foreach (var door in doors)
    {
      BlueprintDoorsToRemove.Add(door);
      if (mirrorPhysical && HasExistingOrQueuedDoor(door, false))
        DoorsToRemove.Add(door);
    }
  }


  public void RepairPart(Part part)
  {
    if (part is null) throw new ArgumentNullException(nameof(part));
    if (part.DamageFraction > 0)
      PartsToRepair.Add(part);
  }

  public bool TryRebuildPart(DestroyedPart destroyedPart, bool rebuildDoors, bool hireCrew,
    out InvalidReasons reasons, bool force = false)
  {
    if (destroyedPart is null) throw new ArgumentNullException(nameof(destroyedPart));
    if (!force)
    {
      // Check if this part is contiguous with other parts
      if (!HasContiguousNeighbor(destroyedPart))
      {
        reasons = InvalidReasons.NotContiguous;
        return false;
      }
      // Make sure it doesn't obstruct anything
      if (Ship.Sim is not null && TestBlockage(Ship, destroyedPart.Rect, true))
      {
        reasons = InvalidReasons.Blocked;
        return false;
      }
    }
    var ship = destroyedPart.Ship;
    // maxHired starts from the spare capacity, drops by the capacity of parts replaced inside the
    // rect, and rises by the rebuilt part's capacity, so hiring never exceeds what will fit.
    int maxHired = ship.Crew.RemainingCrewCapacityWithConstruction;
    // Remove any parts inside (ladders, conduits...)
    foreach (var partInfo in GetExistingOrQueuedPartsInside(destroyedPart.Rect, false))
    {
      PartsToRemove.Add(partInfo);
      // reduce by how many crew we're losing with these removals
      maxHired -= partInfo.Rules.CrewCapacity;
    }
    PartsToAdd.Add(destroyedPart);
    maxHired += destroyedPart.Rules.CrewCapacity;
    // Rebuild destroyed doors
    if (rebuildDoors)
    {
      foreach (var destroyedDoor in destroyedPart.GetDestroyedDoors())
      {
        // Get both sides of the door
        var cellA = GetExistingOrQueuedOrAddedPart(destroyedDoor.Location.Cell, true);
        // A destroyed door is rebuilt only if both cells hold a present or pending part that is
        // backed by a blueprint part.
        if (cellA is PartInfo partA && partA.GetBlueprintPart(Ship, false) is not null)
        {
          var cellB = GetExistingOrQueuedOrAddedPart(destroyedDoor.Location.OppositeCell, true);
          if (cellB is PartInfo partB && partB.GetBlueprintPart(Ship, false) is not null)
            DoorsToAdd.Add(destroyedDoor);
        }
      }
    }
    // Hire crew
    if (hireCrew)
    {
      // Hiring is capped by the part's capacity, the number of crew killed, and the room left. For
      // example, 4, 2 and 3 give 2.
      int crewToHire = Mathx.Min(destroyedPart.Rules.CrewCapacity, ship.Crew.KilledCrew);
      crewToHire = Mathx.Min(crewToHire, maxHired);
      if (crewToHire > 0)
        CrewToHireOrFire = crewToHire;
    }
    reasons = InvalidReasons.None;
    return true;
  }
  public bool TryRebuildDoor(DestroyedDoor destroyedDoor, out InvalidReasons reasons, bool force = false)
  {
    if (destroyedDoor is null) throw new ArgumentNullException(nameof(destroyedDoor));
    if (!force && !CanPlaceDoorAt(destroyedDoor.Location, false))
    {
      reasons = InvalidReasons.NotAllowed;
      return false;
    }
    DoorsToAdd.Add(destroyedDoor);
    reasons = InvalidReasons.None;
    return true;
  }


  public void ClearBlueprints()
  {
    foreach (var door in this.Ship.BlueprintDoors)
      BlueprintDoorsToRemove.Add(door);
    foreach (var part in this.Ship.BlueprintParts)
      BlueprintPartsToRemove.Add(part);
  }

  public void RemoveInvalidBlueprints()
  {
    // This returns early when UpdateBlueprintValidity reports true, so the per-item IsValid checks
    // run only when it returns false.
    if (Ship.UpdateBlueprintValidity()) return;
    foreach (var bpPart in Ship.BlueprintParts)
    {
      if (!bpPart.IsValid)
      {
        BlueprintPartsToRemove.Add(bpPart);
        foreach (var bpDoor in bpPart.GetBlueprintDoors())
          BlueprintDoorsToRemove.Add(bpDoor);
      }
    }
    foreach (var door in Ship.BlueprintDoors)
    {
      if (!door.IsValid)
        BlueprintDoorsToRemove.Add(door);
    }
  }

  public void MatchPhysicalToBlueprints()
  {
    foreach (var part in Ship.Parts.UnmatchedParts)
      PartsToRemove.Add(part);
    foreach (var bpPart in Ship.BlueprintParts.UnmatchedParts)
      PartsToAdd.Add(bpPart);
    foreach (var door in Ship.Doors.UnmatchedDoors)
      DoorsToRemove.Add(door);
    foreach (var bpDoor in Ship.BlueprintDoors.UnmatchedDoors)
      DoorsToAdd.Add(bpDoor);
    // Queued constructions
    var ctor = Ship.OptionalConstructionManager;
    if (ctor is not null)
    {
      foreach (var queued in ctor.QueuedPartConstructions)
      {
        // Underlying queued constructions are skipped in both match directions.
        if (queued.IsUnderlying)
          continue;
        if (Ship.BlueprintParts.GetExactPart(queued.Part) is null)
          PartsToRemove.Add(queued.Part);
      }
      foreach (var queued in ctor.QueuedDoorConstructions)
      {
        if (Ship.BlueprintDoors.GetExactDoor(queued.Door) is null)
          DoorsToRemove.Add(queued.Door);
      }
    }
  }

  public void MatchBlueprintsToPhysical(bool matchDestroyed)
  {
    foreach (var bpPart in Ship.BlueprintParts.UnmatchedParts)
    {
      // If the blueprint is destroyed and matches the destroyed part, keep it
      if (matchDestroyed && Ship.DestroyedParts[bpPart.Location]?.Rules == bpPart.Rules)
        continue;
      BlueprintPartsToRemove.Add(bpPart);
    }
    foreach (var part in Ship.Parts.UnmatchedParts)
    {
      // Skip parts that overlap a destroyed part, those are handled below
      if (matchDestroyed && Ship.DestroyedParts.HasPartAt(part.Rect))
        continue;
      BlueprintPartsToAdd.Add(part);
    }
    // Destroyed parts, only if we're matching them
    if (matchDestroyed)
    {
      foreach (var destroyedPart in Ship.DestroyedParts)
      {
        // Remove any uncovered blueprint parts
        foreach (var cell in destroyedPart.Rect)
        {
          var bpPart = Ship.BlueprintParts[cell];
          if (bpPart is not null)
            BlueprintPartsToRemove.Add(bpPart);
        }
        BlueprintPartsToAdd.Add(destroyedPart);
      }
    }
    foreach (var bpDoor in Ship.BlueprintDoors.UnmatchedDoors)
    {
      if (matchDestroyed && Ship.DestroyedDoors[bpDoor.Location]?.Rules == bpDoor.Rules)
        continue;
      BlueprintDoorsToRemove.Add(bpDoor);
    }
    foreach (var door in Ship.Doors.UnmatchedDoors)
      BlueprintDoorsToAdd.Add(door);
    if (matchDestroyed)
    {
      foreach (var destroyedDoor in Ship.DestroyedDoors)
      {
        // Destroyed doors are added only where no blueprint door already sits at that location.
        if (!Ship.BlueprintDoors.HasDoorAt(destroyedDoor.Location))
          BlueprintDoorsToAdd.Add(destroyedDoor);
      }
    }
    // Queued constructions
    var ctor = Ship.OptionalConstructionManager;
    if (ctor is not null)
    {
      foreach (var queued in ctor.QueuedPartConstructions)
      {
        if (queued.IsUnderlying)
          continue;
        if (Ship.BlueprintParts.GetExactPart(queued.Part) is null)
          BlueprintPartsToAdd.Add(queued.Part);
      }
      foreach (var queued in ctor.QueuedDoorConstructions)
      {
        if (Ship.BlueprintDoors.GetExactDoor(queued.Door) is null)
          BlueprintDoorsToAdd.Add(queued.Door);
      }
    }
  }

  public void CopyBlueprintsFromShip(Ship fromShip)
  {
    if (fromShip is null) throw new ArgumentNullException(nameof(fromShip));
    // The current blueprints are queued for removal first, so the copy replaces them instead of
    // merging with them.
    ClearBlueprints();
    foreach (var stolenPart in fromShip.BlueprintParts)
      BlueprintPartsToAdd.Add(new PartInfo(stolenPart.Rules, stolenPart.Location,
          stolenPart.Rotation, stolenPart.FlipX));
    foreach (var stolenDoor in fromShip.BlueprintDoors)
      BlueprintDoorsToAdd.Add(new DoorInfo(stolenDoor.Rules, stolenDoor.Location));
  }


  public PartInfo? GetExistingOrQueuedPart(IntVector2 cell, bool checkRemoving = false)
  {
    var exoPart = Ship.Parts[cell];
    // With checkRemoving set, parts already queued for removal are treated as absent; parts queued
    // for deconstruction always are.
    if (exoPart is not null && (!checkRemoving || !PartsToRemove.Contains(exoPart))
        && Ship.OptionalConstructionManager?.IsDeconstructionQueued(exoPart) != true)
    {
      return exoPart;
    }
    // If no physical part qualifies, a queued construction at the cell is returned next.
    var queued = Ship.OptionalConstructionManager?.GetQueuedConstruction(cell, false);
    if (queued is not null)
      return queued.Part;
    return null;
  }

  public PartInfo? GetExistingOrQueuedOrAddedPart(IntVector2 cell, bool checkRemoving = false)
  {
    var exoPart = Ship.Parts[cell];
    if (exoPart is not null && (!checkRemoving || !PartsToRemove.Contains(exoPart))
        && Ship.OptionalConstructionManager?.IsDeconstructionQueued(exoPart) != true)
    {
      return exoPart;
    }
    var queued = Ship.OptionalConstructionManager?.GetQueuedConstruction(cell, false);
    if (queued is not null)
      return queued.Part;
    // This falls back to parts pending in this update and returns the first one whose rect
    // contains the cell.
    foreach (var pToAdd in PartsToAdd)
    {
      var rect = pToAdd.Rect;
      if (rect.Contains(cell))
        return pToAdd;
    }
    return null;
  }
}
