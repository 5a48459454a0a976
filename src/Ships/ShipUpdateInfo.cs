/*
 * ShipUpdateInfo describes a pending set of ship changes in reference-counted, pooled and
 * serializable form. It covers physical parts and doors to add, remove or repair, crew to hire or
 * fire, and blueprint parts and doors to add or remove. Summary properties report which kinds of
 * change are present, and the Matches methods compare two updates. Clone, Reverse, Exclude and
 * SetPhysicalToBlueprints build or reshape updates from existing ones. The CanApply family checks
 * an update against the associated ship's current parts, doors, crew, queued construction and
 * game-mode locks, so an instance must have a ship before any of those are called.
 */
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Modes;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Ships;

[ReflectiveSerialization(Explicit = true)]
partial class ShipUpdateInfo : ReferenceCounted, ICloneable<ShipUpdateInfo>
{
    /// <summary>
    /// Physical changes are kept in sorted sets and blueprint changes in hash sets; both reject
    /// duplicates, so adding the same part or door twice records it once.
    /// </summary>
    [Serialize]
    public readonly SortedSet<DoorInfo> DoorsToRemove = new SortedSet<DoorInfo>();
    [Serialize]
    public readonly SortedSet<PartInfo> PartsToRemove = new SortedSet<PartInfo>();
    [Serialize]
    public readonly SortedSet<PartInfo> PartsToAdd = new SortedSet<PartInfo>();
    [Serialize]
    public readonly SortedSet<DoorInfo> DoorsToAdd = new SortedSet<DoorInfo>();
    [Serialize]
    public readonly SortedSet<PartInfo> PartsToRepair = new SortedSet<PartInfo>();
    /// <summary>
    /// Net anonymous crew change: a positive value hires that many and a negative value fires that
    /// many; specific firings are listed separately in CrewIDsToFire.
    /// </summary>
    [Serialize]
    public int CrewToHireOrFire;
    [Serialize]
    public readonly SortedSet<ObjectID> CrewIDsToFire = new SortedSet<ObjectID>();
    [Serialize]
    public readonly HashSet<DoorInfo> BlueprintDoorsToRemove = new HashSet<DoorInfo>();
    [Serialize]
    public readonly HashSet<PartInfo> BlueprintPartsToRemove = new HashSet<PartInfo>();
    [Serialize]
    public readonly HashSet<PartInfo> BlueprintPartsToAdd = new HashSet<PartInfo>();
    [Serialize]
    public readonly HashSet<DoorInfo> BlueprintDoorsToAdd = new HashSet<DoorInfo>();

    /// <summary>
    /// Serialized under the alias "Ship" so the stored name matches the public property rather than
    /// this backing field.
    /// </summary>
    [Serialize(Alias = "Ship")]
    Ship? p_ship;
    /// <summary>
    /// Throws rather than returning null, so every member that reads Ship, including Clone,
    /// Reverse, the Matches methods and all CanApply checks, fails on an update without a ship.
    /// </summary>
    public Ship Ship => p_ship ?? throw new InvalidOperationException("ShipUpdateInfo isn't associated with a ship.");
    /// <summary>
    /// The attribute lets nullable analysis treat p_ship as non-null after a true HasShip check.
    /// </summary>
    [MemberNotNullWhen(true, nameof(p_ship))]
    public bool HasShip => p_ship != null;

    /// <summary>
    /// Private so that instances come from the object pool rather than direct construction.
    /// </summary>
    ShipUpdateInfo()
    {
    }
    static ShipUpdateInfo()
    {
        // The pool creates empty instances and the initializer resets only the reference count.
        // Pooled updates rely on being cleared before they are reused.
        ObjectPool<ShipUpdateInfo>.Allocator = () =>
        {
            return new ShipUpdateInfo();
        };
        ObjectPool<ShipUpdateInfo>.Initializer = (ref ShipUpdateInfo obj) =>
        {
            obj._refCount = 1;
        };
    }

    /// <summary>
    /// Counts only design changes to parts and doors; repairs are added on top in
    /// HasPhysicalModifications.
    /// </summary>
    public bool HasPhysicalDesignModifications =>
        DoorsToRemove.Count > 0
        || PartsToRemove.Count > 0
        || PartsToAdd.Count > 0
        || DoorsToAdd.Count > 0;
    public bool HasPhysicalModifications =>
        HasPhysicalDesignModifications
        || PartsToRepair.Count > 0;
    public bool HasCrewModifications =>
        CrewToHireOrFire != 0
        || CrewIDsToFire.Count > 0;
    public bool HasCrewAdditions =>
        CrewToHireOrFire > 0;
    /// <summary>
    /// A removal is either a negative anonymous count or at least one specific crew ID to fire.
    /// </summary>
    public bool HasCrewRemovals =>
        CrewToHireOrFire < 0
        || CrewIDsToFire.Count > 0;
    public bool HasBlueprintModifications =>
        BlueprintDoorsToRemove.Count > 0
        || BlueprintPartsToRemove.Count > 0
        || BlueprintPartsToAdd.Count > 0
        || BlueprintDoorsToAdd.Count > 0;
    public bool HasModifications =>
        HasPhysicalModifications
        || HasCrewModifications
        || HasBlueprintModifications;
    public bool HasBlueprintAdditions =>
        BlueprintPartsToAdd.Count > 0
        || BlueprintDoorsToAdd.Count > 0;

    /// <summary>
    /// Crew fields are compared here along with physical ones, so two updates that differ only in
    /// hiring do not match. Both updates must have a ship, because Ship throws otherwise.
    /// </summary>
    public bool MatchesPhysicalUpdates(ShipUpdateInfo other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return Ship == other.Ship
            && DoorsToRemove.SetEquals(other.DoorsToRemove)
            && PartsToRemove.SetEquals(other.PartsToRemove)
            && PartsToAdd.SetEquals(other.PartsToAdd)
            && DoorsToAdd.SetEquals(other.DoorsToAdd)
            && PartsToRepair.SetEquals(other.PartsToRepair)
            && CrewToHireOrFire == other.CrewToHireOrFire
            && CrewIDsToFire.SetEquals(other.CrewIDsToFire);
    }
    public bool MatchesBlueprintUpdates(ShipUpdateInfo other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return Ship == other.Ship
            && BlueprintDoorsToRemove.SetEquals(other.BlueprintDoorsToRemove)
            && BlueprintPartsToRemove.SetEquals(other.BlueprintPartsToRemove)
            && BlueprintPartsToAdd.SetEquals(other.BlueprintPartsToAdd)
            && BlueprintDoorsToAdd.SetEquals(other.BlueprintDoorsToAdd);
    }
    /// <summary>
    /// True only when both the physical half (crew included) and the blueprint half are equal as
    /// sets.
    /// </summary>
    public bool MatchesUpdates(ShipUpdateInfo other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return MatchesPhysicalUpdates(other) && MatchesBlueprintUpdates(other);
    }

    object ICloneable.Clone() => Clone();
    public ShipUpdateInfo Clone()
    {
        // Every collection is copied item by item into the new instance, so the two updates share
        // no sets afterwards.
        ShipUpdateInfo result = Alloc(Ship);
        result.DoorsToRemove.AddRange(DoorsToRemove);
        result.PartsToRemove.AddRange(PartsToRemove);
        result.PartsToAdd.AddRange(PartsToAdd);
        result.DoorsToAdd.AddRange(DoorsToAdd);
        result.PartsToRepair.AddRange(PartsToRepair);
        result.CrewToHireOrFire = CrewToHireOrFire;
        result.CrewIDsToFire.AddRange(CrewIDsToFire);
        result.BlueprintDoorsToRemove.AddRange(BlueprintDoorsToRemove);
        result.BlueprintPartsToRemove.AddRange(BlueprintPartsToRemove);
        result.BlueprintPartsToAdd.AddRange(BlueprintPartsToAdd);
        result.BlueprintDoorsToAdd.AddRange(BlueprintDoorsToAdd);
        return result;
    }

    /// <summary>
    /// Clears every change but keeps the ship association and the reference count.
    /// </summary>
    public void Clear()
    {
        DoorsToRemove.Clear();
        PartsToRemove.Clear();
        PartsToAdd.Clear();
        DoorsToAdd.Clear();
        PartsToRepair.Clear();
        CrewToHireOrFire = 0;
        CrewIDsToFire.Clear();
        BlueprintDoorsToRemove.Clear();
        BlueprintPartsToRemove.Clear();
        BlueprintPartsToAdd.Clear();
        BlueprintDoorsToAdd.Clear();
    }

    /// <summary>Returns a copy of this update info where the added and removed objects are swapped. This will result in a copy that undoes what this update info would do.</summary>
    public ShipUpdateInfo Reverse()
    {
        // Repairs are not carried into the reversed update, because a repair has no
        // added-or-removed counterpart to swap.
        ShipUpdateInfo newInfo = Alloc(Ship);
        foreach (DoorInfo d in DoorsToRemove)
            newInfo.DoorsToAdd.Add(d);
        foreach (PartInfo p in PartsToRemove)
            newInfo.PartsToAdd.Add(p);
        foreach (PartInfo p in PartsToAdd)
            newInfo.PartsToRemove.Add(p);
        foreach (DoorInfo d in DoorsToAdd)
            newInfo.DoorsToRemove.Add(d);
        // Specific IDs to fire become anonymous hires. Example: CrewToHireOrFire 1 with two IDs to
        // fire gives -1 + 2 = 1 hire; hiring 3 alone gives -3, meaning fire three.
        newInfo.CrewToHireOrFire = -CrewToHireOrFire + CrewIDsToFire.Count;

        foreach (DoorInfo d in BlueprintDoorsToRemove)
            newInfo.BlueprintDoorsToAdd.Add(d);
        foreach (PartInfo p in BlueprintPartsToRemove)
            newInfo.BlueprintPartsToAdd.Add(p);
        foreach (PartInfo p in BlueprintPartsToAdd)
            newInfo.BlueprintPartsToRemove.Add(p);
        foreach (DoorInfo d in BlueprintDoorsToAdd)
            newInfo.BlueprintDoorsToRemove.Add(d);
        return newInfo;
    }
    /// <summary>
    /// Subtracts another update from this one in place, set by set; items that excluded lists but
    /// this update lacks are ignored.
    /// </summary>
    public void Exclude(ShipUpdateInfo excluded)
    {
        ArgumentNullException.ThrowIfNull(excluded);
        foreach (DoorInfo d in excluded.DoorsToRemove)
            DoorsToRemove.Remove(d);
        foreach (PartInfo p in excluded.PartsToRemove)
            PartsToRemove.Remove(p);
        foreach (PartInfo p in excluded.PartsToAdd)
            PartsToAdd.Remove(p);
        foreach (DoorInfo d in excluded.DoorsToAdd)
            DoorsToAdd.Remove(d);
        foreach (PartInfo p in excluded.PartsToRepair)
            PartsToRepair.Remove(p);
        // Crew counts subtract arithmetically: 3 hires minus an excluded 1 leaves 2, and the
        // result can change sign.
        CrewToHireOrFire -= excluded.CrewToHireOrFire;
        foreach (ObjectID id in excluded.CrewIDsToFire)
            CrewIDsToFire.Remove(id);

        foreach (DoorInfo d in excluded.BlueprintDoorsToRemove)
            BlueprintDoorsToRemove.Remove(d);
        foreach (PartInfo p in excluded.BlueprintPartsToRemove)
            BlueprintPartsToRemove.Remove(p);
        foreach (PartInfo p in excluded.BlueprintPartsToAdd)
            BlueprintPartsToAdd.Remove(p);
        foreach (DoorInfo d in excluded.BlueprintDoorsToAdd)
            BlueprintDoorsToAdd.Remove(d);
    }

    /// <summary>
    /// Replaces only the physical add and remove sets with the blueprint ones; repairs and crew
    /// changes stay as they were.
    /// </summary>
    public void SetPhysicalToBlueprints()
    {
        PartsToAdd.Clear();
        PartsToAdd.AddRange(BlueprintPartsToAdd);
        PartsToRemove.Clear();
        PartsToRemove.AddRange(BlueprintPartsToRemove);
        DoorsToAdd.Clear();
        DoorsToAdd.AddRange(BlueprintDoorsToAdd);
        DoorsToRemove.Clear();
        DoorsToRemove.AddRange(BlueprintDoorsToRemove);
    }

    /// <summary>
    /// Checks whether the physical changes and crew changes can be applied immediately to the ship
    /// as it is now.
    /// </summary>
    public bool CanApplyPhysical()
    {
        // Looks up the part on each side of a door location; a missing part passes null rules
        // together with a zero location, rotation 0 and no flip.
        bool _AllowsDoor(DoorLocation doorLoc)
        {
            PartInfo? firstCellPart = GetCurrentPhysicalPartAtCell(doorLoc.Cell, PartRectType.Normal);
            PartInfo? secondCellPart = GetCurrentPhysicalPartAtCell(doorLoc.OppositeCell, PartRectType.Normal);
            return PartRules.AllowsDoorBetween(doorLoc,
                                                      firstCellPart?.Rules, firstCellPart?.Location ?? IntVector2.Zero, firstCellPart?.Rotation ?? 0, firstCellPart?.FlipX ?? false,
                                                      secondCellPart?.Rules, secondCellPart?.Location ?? IntVector2.Zero, secondCellPart?.Rotation ?? 0, secondCellPart?.FlipX ?? false);
        }
        // Running crew capacity: removed parts subtract their capacity and added parts add theirs,
        // and hires are then checked against the total.
        int remainingCrewCapacity = Ship.Crew.RemainingCrewCapacityWithConstruction;
        foreach (DoorInfo d in DoorsToRemove)
        {
            if (Ship.Doors.GetExactDoor(d.Rules, d.Location) == null)
                return false;
        }
        foreach (PartInfo p in PartsToRemove)
        {
            // A removal must name an existing part exactly by rules, location, rotation and flip.
            Part? part = Ship.Parts.GetExactPart(p.Rules, p.Location, p.Rotation, p.FlipX, PartRectType.Normal);
            if (part == null)
                return false;
            // Each door on a removed part must either be removed as well or still be allowed by
            // whatever ends up on each side.
            foreach (Door d in part.GetDoors())
            {
                if (!DoorsToRemove.Contains(d) && !_AllowsDoor(d.Location))
                    return false;
            }
            remainingCrewCapacity -= p.Rules.CrewCapacity;
        }
        bool repairOnly = IsRepairOnly();
        foreach (PartInfo p in PartsToAdd)
        {
            // Parts that this update removes are ignored in the overlap test, so a part can be
            // replaced in the same rectangle.
            if (Ship.Parts.HasPartAt(p.Rect, PartRectType.Normal, (p) => !PartsToRemove.Contains(p)))
                return false;
            // Mode locks are checked with the repair-only flag from IsRepairOnly, so the same part
            // may be allowed or locked depending on that flag.
            if (Ship.Game.Mode.IsPartLocked(p.Rules, false, repairOnly, out _, Ship.Metadata.PlayerIndex))
                return false;
            remainingCrewCapacity += p.Rules.CrewCapacity;
        }
        foreach (DoorInfo d in DoorsToAdd)
        {
            // As with parts, a door being removed at the same location does not block a new one.
            if (Ship.Doors.HasDoorAt(d.Location, (door) => !DoorsToRemove.Contains(door)))
                return false;
            if (!_AllowsDoor(d.Location))
                return false;
            if (Ship.Game.Mode.IsDoorLocked(d.Rules, false, repairOnly, out _))
                return false;
        }
        foreach (PartInfo p in PartsToRepair)
        {
            Part? part = Ship.Parts.GetExactPart(p.Rules, p.Location, p.Rotation, p.FlipX, PartRectType.Normal);
            if (part == null)
                return false;
        }

        // Example: CrewToHireOrFire 1 with two IDs to fire gives -1, which needs at least one
        // assigned crew member; +2 would need remaining capacity of 2 or more.
        int crewChange = CrewToHireOrFire - CrewIDsToFire.Count;
        if (crewChange > 0)
        {
            if (crewChange > remainingCrewCapacity)
                return false;
        }
        else if (crewChange < 0)
        {
            if (-crewChange > Ship.Crew.Assigned.Count)
                return false;
        }
        // Each listed ID must belong to a currently assigned crew member; one unknown ID makes the
        // whole update fail.
        if (CrewIDsToFire.Count > 0)
        {
            int numToFire = 0;
            foreach (CrewSoul soul in Ship.Crew.Assigned)
            {
                if (CrewIDsToFire.Contains(soul.UniqueID))
                    numToFire++;
            }
            if (numToFire < CrewIDsToFire.Count)
                return false;
        }
        return true;
    }
    /// <summary>
    /// Like CanApplyPhysical, but judged against existing plus already queued parts and doors, for
    /// use when construction is queued; it makes no crew checks.
    /// </summary>
    public bool CanQueuePhysical()
    {
        bool _AllowsDoor(DoorLocation doorLoc)
        {
            PartInfo? firstCellPart = GetCurrentPhysicalOrQueuedPartAtCell(doorLoc.Cell);
            PartInfo? secondCellPart = GetCurrentPhysicalOrQueuedPartAtCell(doorLoc.OppositeCell);
            return PartRules.AllowsDoorBetween(doorLoc,
                                                      firstCellPart?.Rules, firstCellPart?.Location ?? IntVector2.Zero, firstCellPart?.Rotation ?? 0, firstCellPart?.FlipX ?? false,
                                                      secondCellPart?.Rules, secondCellPart?.Location ?? IntVector2.Zero, secondCellPart?.Rotation ?? 0, secondCellPart?.FlipX ?? false);
        }
        foreach (DoorInfo d in DoorsToRemove)
        {
            if (!HasExistingOrQueuedDoor(d))
                return false;
        }
        foreach (PartInfo p in PartsToRemove)
        {
            if (!HasExistingOrQueuedPart(p))
                return false;
            // A queued part has no door list of its own, so every door location around its
            // rectangle is probed for an existing or queued door.
            foreach (DoorLocation loc in DoorsManager.GetAllDoorLocationsFor(p.Rect))
            {
                if (GetExistingOrQueuedDoor(loc) is DoorInfo door)
                {
                    if (!DoorsToRemove.Contains(door) && !_AllowsDoor(door.Location))
                        return false;
                }
            }
        }
        bool repairOnly = IsRepairOnly();
        foreach (PartInfo p in PartsToAdd)
        {
            if (GetExistingOrQueuedPartsInside(p.Rect).Any((p) => !PartsToRemove.Contains(p)))
                return false;
            if (Ship.Game.Mode.IsPartLocked(p.Rules, false, repairOnly, out _, Ship.Metadata.PlayerIndex))
                return false;
        }
        foreach (DoorInfo d in DoorsToAdd)
        {
            // An occupied location is acceptable only if this update also removes the door already
            // there.
            if (GetExistingOrQueuedDoor(d.Location) is DoorInfo existingDoor)
            {
                if (!DoorsToRemove.Contains(existingDoor))
                    return false;
            }
            if (!_AllowsDoor(d.Location))
                return false;
            if (Ship.Game.Mode.IsDoorLocked(d.Rules, false, repairOnly, out _))
                return false;
        }
        // A repair is only valid on an existing part that is damaged and not already queued for
        // repair or deconstruction.
        foreach (PartInfo p in PartsToRepair)
        {
            Part? part = Ship.Parts.GetExactPart(p.Rules, p.Location, p.Rotation, p.FlipX, PartRectType.Normal);
            if (part == null)
                return false;
            if (part.DamageFraction <= 0)
                return false;
            // Under-construction parts are rejected only while their construction is still queued.
            if (part.IsUnderConstruction)
            {
                if (Ship.OptionalConstructionManager?.IsConstructionQueued(part) ?? false)
                    return false;
            }
            // Without a construction manager these queue checks all evaluate false, so they do not
            // block the repair.
            if (Ship.OptionalConstructionManager?.IsDeconstructionQueued(part, true) ?? false)
                return false;
            if (Ship.OptionalConstructionManager?.IsRepairQueued(part) ?? false)
                return false;
        }
        return true;
    }
    /// <summary>
    /// Checks the blueprint changes against the ship's blueprint parts and doors, using the same
    /// removal, overlap and door-permission rules as the physical check but without mode locks.
    /// </summary>
    public bool CanApplyBlueprints()
    {
        bool _AllowsDoor(DoorLocation doorLoc)
        {
            PartInfo? firstCellPart = GetCurrentBlueprintPartAtCell(doorLoc.Cell, PartRectType.Normal);
            PartInfo? secondCellPart = GetCurrentBlueprintPartAtCell(doorLoc.OppositeCell, PartRectType.Normal);
            return PartRules.AllowsDoorBetween(doorLoc,
                                                      firstCellPart?.Rules, firstCellPart?.Location ?? IntVector2.Zero, firstCellPart?.Rotation ?? 0, firstCellPart?.FlipX ?? false,
                                                      secondCellPart?.Rules, secondCellPart?.Location ?? IntVector2.Zero, secondCellPart?.Rotation ?? 0, secondCellPart?.FlipX ?? false);
        }
        foreach (DoorInfo d in BlueprintDoorsToRemove)
        {
            if (Ship.BlueprintDoors.GetExactDoor(d.Rules, d.Location) == null)
                return false;
        }
        foreach (PartInfo p in BlueprintPartsToRemove)
        {
            BlueprintPart? part = Ship.BlueprintParts.GetExactPart(p.Rules, p.Location, p.Rotation, p.FlipX, PartRectType.Normal);
            if (part == null)
                return false;
            foreach (BlueprintDoor d in part.GetBlueprintDoors())
            {
                if (!BlueprintDoorsToRemove.Contains(d) && !_AllowsDoor(d.Location))
                    return false;
            }
        }
        foreach (PartInfo p in BlueprintPartsToAdd)
        {
            if (Ship.BlueprintParts.HasPartAt(p.Rect, PartRectType.Normal, (p) => !BlueprintPartsToRemove.Contains(p)))
                return false;
        }
        foreach (DoorInfo d in BlueprintDoorsToAdd)
        {
            DoorInfo ourD = d;
            if (Ship.BlueprintDoors.HasDoorAt(ourD.Location, (door) => !BlueprintDoorsToRemove.Contains(door)))
                return false;
            if (!_AllowsDoor(ourD.Location))
                return false;

            // After the permission check, the parts on both sides of the new door must stay within
            // their door limit. Example: with MaxDoors 2, a CountBlueprintDoors result of 3
            // rejects the update.
            PartInfo? firstPart = GetCurrentBlueprintPartAtCell(ourD.Location.Cell, PartRectType.Normal);
            PartInfo? secondPart = GetCurrentBlueprintPartAtCell(ourD.Location.OppositeCell, PartRectType.Normal);
            if (firstPart != null && CountBlueprintDoors(firstPart.Value) > firstPart.Value.Rules.MaxDoors)
                return false;
            if (secondPart != null && CountBlueprintDoors(secondPart.Value) > secondPart.Value.Rules.MaxDoors)
                return false;
        }
        return true;
    }
    /// <summary>
    /// Blueprint changes are always checked first. Under CrewResources the physical half only needs
    /// to be queueable; any other mode, including the default InstantFree, requires immediate
    /// application.
    /// </summary>
    public bool CanApply(ConstructionMode constructionMode = ConstructionMode.InstantFree)
    {
        if (constructionMode == ConstructionMode.CrewResources)
            return CanApplyBlueprints() && CanQueuePhysical();
        else
            return CanApplyBlueprints() && CanApplyPhysical();
    }
}
