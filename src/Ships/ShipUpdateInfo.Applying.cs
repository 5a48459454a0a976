/*
 * Applies a prepared batch of ship changes to its Ship and tests such a batch before it is
 * applied. The batch covers parts, doors, blueprint parts and doors, and crew hires and fires.
 * Apply always runs ApplyBlueprints first. It then either changes the physical ship at once
 * (ApplyPhysical) or hands the work to the ship's ConstructionManager (QueuePhysical).
 * IsRepairOnly and IsPartialDeconstructionRefund classify a batch by comparing it with the ship's
 * destroyed records and the sim mode. TestValidity applies the blueprint changes, reads the
 * validity result, then applies the Reverse() update with the same caches, so blueprint objects
 * removed in the first pass can be re-added instead of rebuilt.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Blueprints;
using Garvetix.Game;
using Garvetix.Crew;
using Garvetix.Ships.Parts.Construction;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Garvetix.Ships.Repairs;
using Garvetix.Modes;

namespace Garvetix.Ships;

internal partial class ShipUpdateInfo : ReferenceCounted, Halfling.ICloneable<ShipUpdateInfo>, System.ICloneable
{
    /// <summary>
    /// Returns true only when every physical change restores something recorded as destroyed.
    /// Removed parts must be leftovers of destruction, and added parts and doors must exactly match
    /// destroyed records. The crew change may only re-hire up to KilledCrew. PartsToRepair is not
    /// inspected, so repairs never make this false. Example: with KilledCrew 3, CrewToHireOrFire 3
    /// passes, but 4 returns false.
    /// </summary>
    public bool IsRepairOnly()
    {
        // Any blueprint change disqualifies the batch, and so does a batch with no physical and no
        // crew change.
        if (HasBlueprintModifications || (!HasPhysicalModifications && !HasCrewModifications))
        {
            return false;
        }

        foreach (var info in PartsToRemove)
        {
            var existingPart = Ship.Parts.GetExactPart(info.Rules, info.Location, info.Rotation,
                info.FlipX, PartRectType.Normal);
            if (existingPart == null)
            {
                return false;
            }

            // A removal counts as repair cleanup only if the part was spawned from a destroyed
            // part or lies under one; removing an ordinary intact part is real deconstruction.
            if ((existingPart.Flags & PartFlags.SpawnedFromDestroyed) == PartFlags.None
                && !existingPart.IsUnderlyingOfDestroyed)
            {
                return false;
            }
        }

        foreach (var info in PartsToAdd)
        {
            // The match is exact on rules, location, rotation and flip, so rebuilding a destroyed
            // part rotated or moved counts as new construction.
            if (Ship.DestroyedParts.GetExactPart(info.Rules, info.Location, info.Rotation,
                    info.FlipX, PartRectType.Normal) == null)
            {
                return false;
            }
        }

        foreach (var info in DoorsToAdd)
        {
            if (Ship.DestroyedDoors.GetExactDoor(info.Rules, info.Location) == null)
            {
                return false;
            }
        }

        // Firing, whether by a negative count or by explicit IDs, is never part of a repair.
        if (CrewToHireOrFire < 0 || CrewIDsToFire.Count > 0)
        {
            return false;
        }
        if (CrewToHireOrFire > Ship.Crew.KilledCrew)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true as soon as one part in PartsToRemove or BlueprintPartsToRemove resolves on the
    /// ship and the current mode reports a partial refund for it. Entries that no longer resolve
    /// are skipped rather than failing, and an empty batch returns false.
    /// </summary>
    public bool IsPartialDeconstructionRefund()
    {
        var mode = Ship.Sim.Mode;
        foreach (var info in PartsToRemove)
        {
            var part = info.GetPart(Ship, false);
            if (part != null && mode.IsPartialDeconstructionRefund(part))
            {
                return true;
            }
        }
        foreach (var info in BlueprintPartsToRemove)
        {
            var part = info.GetPart(Ship, false);
            if (part != null && mode.IsPartialDeconstructionRefund(part))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Changes the ship immediately, in this order: fire by ID, remove doors, remove parts
    /// (clearing their crew), add parts (spawning crew), add doors, repair, then settle the
    /// remaining crew balance. It throws when a door or part to remove or repair cannot be found.
    /// Any steps already carried out stay in effect.
    /// </summary>
    public void ApplyPhysical(bool destroyBlocking = false, bool builtByPlayer = false,
        bool updateDestroyed = false)
    {
        if (!HasPhysicalModifications && !HasCrewModifications)
        {
            return;
        }

        // Running crew balance for the whole call. A positive value is crew still to place, a
        // negative value is crew still to remove. Crew cleared off removed parts raise it so they
        // can be placed again on new parts.
        var crewDelta = CrewToHireOrFire;

        if (CrewIDsToFire.Count > 0)
        {
            // Matches are collected first and deleted afterwards, because Delete changes
            // Ship.Crew.Assigned while the first loop is still enumerating it.
            using var toFire = TempList<CrewSoul>.Alloc();
            foreach (var soul in Ship.Crew.Assigned)
            {
                if (CrewIDsToFire.Contains(soul.UniqueID))
                {
                    toFire.Add(soul);
                }
            }
            foreach (var soul in toFire)
            {
                soul.Delete();
            }
        }

        // Doors go before parts, which is why RemovePart below is told not to remove doors itself.
        foreach (var info in DoorsToRemove)
        {
            var door = info.GetDoor(Ship);
            if (door == null)
            {
                throw new Exception("Door to remove doesn't exist!");
            }
            Ship.Doors.RemoveDoor(door);
        }

        // Collects souls deleted off removed parts. The queue is passed to both later
        // crew-creation calls.
        using var crewStored = TempQueue<CrewSoul>.Alloc();
        foreach (var info in PartsToRemove)
        {
            var part = info.GetPart(Ship, false);
            if (part == null)
            {
                throw new Exception("Part to remove doesn't exist!");
            }
            if (part.CrewPresent?.Count > 0)
            {
                // Each pass must take index 0 out of CrewPresent, either by Delete or by
                // ConvertToSpaceCrew; otherwise the loop would not end.
                while (part.CrewPresent.Count > 0)
                {
                    var crewSoul = part.CrewPresent[0].Soul;
                    // Crew belonging to this ship, when the mode allows removal, are deleted and
                    // counted back into crewDelta (+1 each). Visitors and crew the mode may not
                    // remove are turned into space crew instead.
                    if (crewSoul.HomeShip == Ship
                        && Ship.Sim.Mode.AllowRemoveCrew(Ship, true, out _))
                    {
                        ++crewDelta;
                        crewStored.Enqueue(crewSoul);
                        crewSoul.Delete();
                    }
                    else
                    {
                        crewSoul.ShipCrew.ConvertToSpaceCrew();
                    }
                }
            }

            // While firing is still owed, the removed part's crew source pays it off by deleting
            // its assigned crew from the end of the list. All of them are deleted, so the balance
            // can overshoot: with crewDelta -1 and 3 assigned, all 3 go and crewDelta ends at +2.
            if (crewDelta < 0)
            {
                var crewSource = CrewSource.GetOnPart(part);
                if (crewSource != null)
                {
                    while (crewSource.AssignedCrew.Count > 0)
                    {
                        var soul = crewSource.AssignedCrew[^1];
                        soul.Delete();
                        ++crewDelta;
                    }
                }
            }
            // CrewAction.None because the crew on and assigned to this part was already handled
            // above.
            Ship.Parts.RemovePart(part, PartsManager.CrewAction.None, destroyed: false, removeDoors: false);
        }
        foreach (var info in PartsToAdd)
        {
            var part = Ship.Parts.CreatePart(info.Rules, info.Location, info.Rotation,
                info.FlipX, builtByPlayer: builtByPlayer);
            
            // A new part with crew capacity takes part of a positive balance, capped by its crew
            // source's rules. Example: crewDelta 5 and Rules.Crew 2 spawns 2 here and leaves 3.
            if (crewDelta > 0 && info.Rules.CrewCapacity > 0)
            {
                var crewSource = CrewSource.GetOnPart(part);
                int numberOfCrewToSpawn = Mathx.Min(crewDelta, crewSource.Rules.Crew);
                Ship.Crew.CreateCrewsAtSource(crewSource, numberOfCrewToSpawn, crewStored);
                crewDelta -= numberOfCrewToSpawn;
            }

            // The part is being rebuilt, so its destroyed record is dropped so it is not counted
            // as destroyed any longer.
            if (updateDestroyed)
            {
                var destroyed = Ship.DestroyedParts.GetExactPart(info.Rules, info.Location,
                    info.Rotation, info.FlipX, PartRectType.Normal);
                if (destroyed != null)
                {
                    Ship.DestroyedParts.RemoveDestroyedPart(destroyed);
                }
            }

            // The new part's rect is moved to world space. Every part of another ship overlapping
            // it is set to self-destruct with zero health, which clears the space by destroying
            // those parts rather than moving them.
            if (destroyBlocking)
            {
                RotRect r = info.Rect;
                var rect = Ship.DetTransformShapeToWorld(r);
                using var ships = TempList<Ship>.Alloc();
                Ship.Sim.Ships.DetFindIntersectingWith(rect, ships, false, null,
                    ship => ship != Ship);
                foreach (var ship in ships)
                {
                    using var list = TempList<Part>.Alloc();
                    ship.Parts.FindIntersectsWithWorldShape(rect, list);
                    foreach (var p in list)
                    {
                        p.Flags |= PartFlags.SelfDestructing;
                        p.Health = 0;
                    }
                }
            }
        }

        foreach (var info in DoorsToAdd)
        {
            Ship.Doors.CreateDoor(info.Rules, info.Location, builtByPlayer, false);

            if (updateDestroyed)
            {
                // Destroyed doors are looked up by location only, so the record is removed only
                // when its rules and location both match the door just built.
                var destroyed = Ship.DestroyedDoors[info.Location];
                if (destroyed != null && destroyed.Rules == info.Rules
                        && destroyed.Location == info.Location)
                {
                    Ship.DestroyedDoors.RemoveDestroyedDoor(destroyed);
                }
            }
        }

        foreach (var info in PartsToRepair)
        {
            var part = info.GetPart(Ship, false);
            if (part == null)
            {
                throw new Exception("Part to repair doesn't exist!");
            }

            // A repair restores full health, puts out every fire inside the part's physical rect
            // and finishes any pending construction in one step.
            part.Health = part.Rules.MaxHealth;
            foreach (var pos in part.PhysicalRect)
            {
                if (Ship.Fires.HasFireAt(pos))
                {
                    Ship.Fires.RemoveFire(pos);
                }
            }

            if (part.IsUnderConstruction)
            {
                var tracker = PartConstructionTracker.GetConstructionTracker(part);
                tracker.CompleteConstruction(true);
            }
        }

        // Any remaining balance is settled across the whole ship. Hiring is capped by the
        // remaining capacity (construction included) and reduces KilledCrew, never below 0. Firing
        // is capped by the number of assigned crew and picks crew at random.
        if (crewDelta > 0)
        {
            int numberToHire = Mathx.Min(crewDelta, Ship.Crew.RemainingCrewCapacityWithConstruction);
            Ship.Crew.CreateCrewsAtRandomParts(numberToHire, crewStored);
            Ship.Crew.KilledCrew = Mathx.Max(Ship.Crew.KilledCrew - numberToHire, 0);
        }
        else if (crewDelta < 0)
        {
            int numberToFire = Mathx.Min(-crewDelta, Ship.Crew.Assigned.Count);
            Ship.Crew.DeleteRandomAssigned(numberToFire);
        }
        // KilledCrew is capped at what the ship could still host. Example: with remaining capacity
        // 2 and destroyed parts holding 3, a KilledCrew of 7 drops to 5.
        Ship.Crew.KilledCrew = Mathx.Min(Ship.Crew.KilledCrew, Ship.Crew.RemainingCrewCapacityWithConstruction
            + Ship.DestroyedParts.TotalCrewCapacity);

        // Contiguity is recomputed only after every change. Any crew member who can no longer
        // reach their crew source is then sent back to it.
        Ship.PathContiguity.UpdateContiguity();

        foreach (var soul in Ship.Crew.Assigned)
        {
            if (soul.CrewSource is { } crewSource && !soul.HasPathTo(crewSource))
            {
                soul.ResetToSource();
            }
        }

        // Physics fixtures and the ship's position entry are refreshed last, so they reflect the
        // final set of parts.
        Ship.Physics.ForceUpdateFixtures();

        Ship.Sim?.Ships.RefreshShipPosition(Ship);
    }

    /// <summary>
    /// Same sequence as ApplyPhysical, but removals, additions and repairs become
    /// ConstructionManager jobs. No crew are cleared off removed parts here, so crewDelta changes
    /// only through the hire and fire steps at the end. New crew are created without a stored-crew
    /// queue.
    /// </summary>
    public void QueuePhysical(bool updateDestroyed = false, bool isRepair = false,
        bool allowPartialConstruction = false)
    {
        if (!HasPhysicalModifications && !HasCrewModifications)
        {
            return;
        }

        var crewDelta = CrewToHireOrFire;

        if (CrewIDsToFire.Count > 0)
        {
            using var toFire = TempList<CrewSoul>.Alloc();
            foreach (var soul in Ship.Crew.Assigned)
            {
                if (CrewIDsToFire.Contains(soul.UniqueID))
                {
                    toFire.Add(soul);
                }
            }
            foreach (var soul in toFire)
            {
                soul.Delete();
            }
        }

        foreach (var info in DoorsToRemove)
        {
            Ship.ConstructionManager.QueueDeconstructDoor(info);
        }

        foreach (var info in PartsToRemove)
        {
            // Deconstruction is queued for the part itself first; its underlying parts are handled
            // just below.
            Ship.ConstructionManager.QueueDeconstructPart(info);

            var rules = info.Rules;
            // Rules that name no underlying part need no follow-up removal.
            if (rules.UnderlyingPart == default
                && rules.UnderlyingPartPerTile == default)
            {
                continue;
            }

            // Parts that exist or are queued inside the removed rect and match either underlying
            // ID are queued for removal too. Entries this batch already removes or adds are
            // skipped, so they are not queued twice and a planned addition is not undone.
            foreach (var inside in GetExistingOrQueuedPartsInside(info.Rect))
            {
                if ((inside.Rules.MatchesID(rules.UnderlyingPart)
                        || inside.Rules.MatchesID(rules.UnderlyingPartPerTile))
                    && !PartsToRemove.Contains(inside)
                    && !PartsToAdd.Contains(inside))
                {
                    Ship.ConstructionManager.QueueDeconstructPart(inside);
                }
            }
        }
        foreach (var info in PartsToAdd)
        {
            Ship.ConstructionManager.QueueConstructPart(info, isRepair,
                allowPartialConstruction);
            if (updateDestroyed)
            {
                var destroyed = Ship.DestroyedParts.GetExactPart(info.Rules, info.Location,
                    info.Rotation, info.FlipX, PartRectType.Normal);
                if (destroyed != null)
                {
                    Ship.DestroyedParts.RemoveDestroyedPart(destroyed);
                }
            }
        }

        foreach (var info in DoorsToAdd)
        {
            Ship.ConstructionManager.QueueConstructDoor(info, isRepair,
                allowPartialConstruction);
            if (updateDestroyed)
            {
                var destroyed = Ship.DestroyedDoors[info.Location];
                if (destroyed != null && destroyed.Rules == info.Rules
                        && destroyed.Location == info.Location)
                {
                    Ship.DestroyedDoors.RemoveDestroyedDoor(destroyed);
                }
            }
        }

        foreach (var info in PartsToRepair)
        {
            var part = info.GetPart(Ship, false);
            if (part == null)
            {
                throw new Exception("Part to repair doesn't exist!");
            }

            // A part still under construction is queued to finish building; any other part is
            // queued for repair.
            if (part.IsUnderConstruction)
            {
                Ship.ConstructionManager.QueueConstructPart(part, isRepair,
                    allowPartialConstruction);
            }
            else
            {
                Ship.ConstructionManager.QueueRepairPart(part, allowPartialConstruction);
            }
        }

        if (crewDelta > 0)
        {
            int numberToHire = Mathx.Min(crewDelta, Ship.Crew.RemainingCrewCapacityWithConstruction);
            Ship.Crew.CreateCrewsAtRandomParts(numberToHire);
            Ship.Crew.KilledCrew = Mathx.Max(Ship.Crew.KilledCrew - numberToHire, 0);
        }
        else if (crewDelta < 0)
        {
            int numberToFire = Mathx.Min(-crewDelta, Ship.Crew.Assigned.Count);
            Ship.Crew.DeleteRandomAssigned(numberToFire);
        }
        Ship.Crew.KilledCrew = Mathx.Min(Ship.Crew.KilledCrew, Ship.Crew.RemainingCrewCapacityWithConstruction
            + Ship.DestroyedParts.TotalCrewCapacity);
    }

    /// <summary>
    /// Blueprint changes run in this order: remove doors, remove parts, add parts, add doors. Each
    /// removed blueprint object is stored in its cache under its info. An addition whose info is in
    /// the cache takes that object back out and re-adds it; otherwise a new one is created.
    /// Dictionary.Add throws if an info is already cached, so a cache must not already hold the
    /// same key.
    /// </summary>
    public void ApplyBlueprints(Dictionary<PartInfo, BlueprintPart>? blueprintPartCache = null,
        Dictionary<DoorInfo, BlueprintDoor>? blueprintDoorCache = null,
        bool updateDestroyed = false)
    {
        if (!HasBlueprintModifications)
        {
            return;
        }

        foreach (var info in BlueprintDoorsToRemove)
        {
            // Throws if the blueprint door is missing; removals before this one in the same call
            // remain applied.
            var blueprintDoor = info.GetBlueprintDoor(Ship);
            if (blueprintDoor == null)
            {
                throw new Exception("Blueprint door to remove doesn't exist!");
            }
            Ship.BlueprintDoors.RemoveBlueprintDoor(blueprintDoor);
            blueprintDoorCache?.Add(info, blueprintDoor);
            if (updateDestroyed)
            {
                // As in ApplyPhysical, a destroyed door is cleared only when both its rules and
                // its location match.
                var destroyed = Ship.DestroyedDoors[info.Location];
                if (destroyed != null && destroyed.Rules == info.Rules
                        && destroyed.Location == info.Location)
                {
                    Ship.DestroyedDoors.RemoveDestroyedDoor(destroyed);
                }
            }
        }
        foreach (var info in BlueprintPartsToRemove)
        {
            var blueprintPart = info.GetBlueprintPart(Ship, false);
            if (blueprintPart == null)
            {
                throw new Exception("Blueprint part to remove doesn't exist!");
            }
            Ship.BlueprintParts.RemoveBlueprintPart(blueprintPart, false);
            blueprintPartCache?.Add(info, blueprintPart);

            if (updateDestroyed)
            {
                var destroyed = Ship.DestroyedParts.GetExactPart(info.Rules, info.Location,
                    info.Rotation, info.FlipX, PartRectType.Normal);
                if (destroyed != null)
                {
                    Ship.DestroyedParts.RemoveDestroyedPart(destroyed);
                }
            }
        }
        foreach (var info in BlueprintPartsToAdd)
        {
            // Remove both reads and empties the cache entry, so each cached object can be re-added
            // at most once.
            if (blueprintPartCache != null
                    && blueprintPartCache.Remove(info, out var blueprint))
            {
                Ship.BlueprintParts.AddBlueprintPart(blueprint);
            }
            else
            {
                Ship.BlueprintParts.CreateBlueprintPart(
                    info.Rules, info.Location, info.Rotation, info.FlipX);
            }
        }

        foreach (var info in BlueprintDoorsToAdd)
        {
            if (blueprintDoorCache != null
                    && blueprintDoorCache.Remove(info, out var door))
            {
                Ship.BlueprintDoors.AddBlueprintDoor(door, true);
            }
            else
            {
                Ship.BlueprintDoors.CreateBlueprintDoor(info.Rules, info.Location, true);
            }
        }
    }

    /// <summary>
    /// Blueprint changes always come first. The three instant modes change the physical ship
    /// directly, ignoring isRepair and allowPartialConstruction. CrewResources queues physical
    /// work, ignoring destroyBlocking and builtByPlayer. Any other mode throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public void Apply(ConstructionMode constructionMode = ConstructionMode.InstantFree,
        bool destroyBlocking = false, bool builtByPlayer = false,
        bool updateDestroyed = false, bool isRepair = false,
        bool allowPartialConstruction = false,
        Dictionary<PartInfo, BlueprintPart>? blueprintPartCache = null,
        Dictionary<DoorInfo, BlueprintDoor>? blueprintDoorCache = null)
    {
        switch (constructionMode)
        {
            case ConstructionMode.InstantFree:
            case ConstructionMode.AdminResources:
            case ConstructionMode.InstantResources:
                ApplyBlueprints(blueprintPartCache,
                    blueprintDoorCache, updateDestroyed);
                ApplyPhysical(destroyBlocking, builtByPlayer,
                    updateDestroyed);
                break;
            case ConstructionMode.CrewResources:
                ApplyBlueprints(blueprintPartCache,
                    blueprintDoorCache, updateDestroyed);
                QueuePhysical(updateDestroyed, isRepair,
                    allowPartialConstruction);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(constructionMode),
                    constructionMode, null);
        }
    }

    /// <summary>
    /// Returns whether the ship's blueprint would be valid with this batch applied. The changes are
    /// applied and then reversed, and reasons holds the InvalidReasons from the last check.
    /// </summary>
    public bool TestValidity(bool considerDestroyed,
        out InvalidReasons reasons,
        Action<BlueprintPart>? onInvalidPart = null)
    {
        using var blueprintPartCache = TempDictionary<PartInfo, BlueprintPart>.Alloc();
        using var blueprintDoorCache = TempDictionary<DoorInfo, BlueprintDoor>.Alloc();
        // The blueprint changes made while testing happen inside this disposable scope.
        using (Ship.BlueprintParts.StartTempValidityCheckUpdate())
        {
            // updateDestroyed is false here, so a trial run never touches destroyed records.
            ApplyBlueprints(blueprintPartCache, blueprintDoorCache, false);
            var valid = Ship.UpdateBlueprintValidity();
            reasons = Ship.BlueprintParts.InvalidReasons;

            // Optionally re-checks with destroyed parts treated as still gone. Each destroyed part
            // that this batch does not rebuild has its blueprint simulated as removed from
            // contiguity. Parts existing or queued inside its rect, and not being removed, are
            // simulated as present.
            if (valid && considerDestroyed && Ship.DestroyedParts.Count > 0)
            {
                using var blueprintPartsFakeDestroyed = TempList<BlueprintPart>.Alloc();
                using var blueprintPartsFakeExisted = TempList<BlueprintPart>.Alloc();
                foreach (var destroyed in Ship.DestroyedParts)
                {
                    if (PartsToAdd.Contains(destroyed))
                    {
                        continue;
                    }
                    var bp = Ship.BlueprintParts.GetExactPart(
                        new PartSaveData(destroyed),
                        PartRectType.Normal);
                    if (bp != null)
                    {
                        Ship.BlueprintContiguity.SimulateRemovePart(bp);
                        blueprintPartsFakeDestroyed.Add(bp);

                        foreach (var inside in GetExistingOrQueuedPartsInside(destroyed.Rect))
                        {
                            if (!PartsToRemove.Contains(inside))
                            {
                                var newPart = new BlueprintPart(
                                    inside.Rules, inside.Location,
                                    inside.Rotation, inside.FlipX, true);
                                Ship.BlueprintContiguity.SimulateAddPart(newPart);
                                blueprintPartsFakeExisted.Add(newPart);
                            }
                        }
                    }
                }

                // Only this second result is returned when it runs; both simulations are undone
                // right after.
                valid = Ship.UpdateBlueprintValidity();
                reasons = Ship.BlueprintParts.InvalidReasons;

                foreach (var part in blueprintPartsFakeDestroyed)
                {
                    Ship.BlueprintContiguity.UndoSimulateRemovePart(part);
                }
                foreach (var part in blueprintPartsFakeExisted)
                {
                    Ship.BlueprintContiguity.UndoSimulateAddPart(part);
                }
            }

            // Invalid blueprint parts are reported while the trial state is still applied, before
            // it is reversed.
            if (!valid && onInvalidPart != null)
            {
                foreach (var blueprint in Ship.BlueprintParts.InvalidParts)
                {
                    onInvalidPart(blueprint);
                }
            }
            // The reverse update re-adds blueprint objects from the caches filled above. Validity
            // is then recomputed so the ship's cached validity matches the restored blueprint.
            using var update = Reverse();
            update.ApplyBlueprints(blueprintPartCache, blueprintDoorCache, false);
            Ship.UpdateBlueprintValidity();
            return valid;
        }
    }

    /// <summary>
    /// Returns false as soon as any added part's rect is reported blocked by the static overload,
    /// and true otherwise, including when nothing is added. ignoreJunk is passed straight through.
    /// </summary>
    public bool TestBlockage(bool ignoreJunk)
    {
        foreach (var info in PartsToAdd)
        {
            if (ShipUpdateInfo.TestBlockage(Ship, info.Rect, ignoreJunk))
            {
                return false;
            }
        }
        return true;
    }
}
