/*
 * Stages a pending ship change on this update object, across its blueprint part and door
 * add/remove collections, its physical part and door add/remove/repair collections, and a signed
 * crew hire/fire count. GetTotalBlueprintCost prices the staged blueprint changes, and the two
 * command-point methods sum part deltas over the physical or the blueprint lists. TryConstruct
 * fills the physical lists, either by matching the physical ship to its blueprint or by rebuilding
 * destroyed parts, and can add repairs and crew changes. TryAddBlueprintParts stages new blueprint
 * parts. When mirrorPhysical is set, each blueprint change is also copied into the physical lists.
 * It also handles overwritten parts, door limits, requested doors, default doors and crew.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Ships; 

internal partial class ShipUpdateInfo {
    /// <summary>
    /// Removals reduce the total and additions increase it. The amount is credits or resources
    /// depending on the construction mode. The result comes from ShipCost.Alloc, and costs of this
    /// kind are disposed with using elsewhere in this file.
    /// </summary>
    public ShipCost GetTotalBlueprintCost() {
        var result = ShipCost.Alloc(0);
        var totalCrewCapacityChange = 0;

        // The mode is read once and every loop branches on it. A mode not listed in a switch
        // throws ArgumentOutOfRangeException, even when the loop would otherwise do nothing.
        var mode = Ship.Sim.Mode.GetConstructionMode(Ship);
        foreach (var door in BlueprintDoorsToRemove)
            switch (mode) {
                case ConstructionMode.InstantFree:
                    break;
                case ConstructionMode.InstantCredits:
                    // Removed doors are credited at their sale refund value, so the credit total
                    // can become negative.
                    result.Credits -= Ship.Sim.Mode.GetShipSaleRefund(door.Rules.Cost, true);
                    break;
                case ConstructionMode.InstantResources:
                case ConstructionMode.CrewResources:
                    foreach (var (resource, count) in door.Rules.Resources)
                        result.Resources.AddCount(resource, -count);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

        foreach (var part in BlueprintPartsToRemove) {
            switch (mode) {
                case ConstructionMode.InstantFree:
                    break;
                case ConstructionMode.InstantCredits:
                    // A removed part subtracts both its refund and its spawned resource cost. This
                    // mirrors how added parts are charged below.
                    result.Credits -= Ship.Sim.Mode.GetShipSaleRefund(part.Rules.Cost, true)
                                      + Ship.Sim.Mode.GetSpawnedResourceCost(part, Ship);
                    break;
                case ConstructionMode.InstantResources:
                case ConstructionMode.CrewResources:
                    foreach (var (resource, count) in part.Rules.Resources)
                        result.Resources.AddCount(resource, -count);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Crew capacity is tallied in every mode, including InstantFree. The crew step at the
            // end is what skips pricing it there.
            totalCrewCapacityChange -= part.Rules.CrewCapacity;
        }

        foreach (var part in BlueprintPartsToAdd) {
            switch (mode) {
                case ConstructionMode.InstantFree:
                    break;
                case ConstructionMode.InstantCredits:
                    // Added parts are charged their full rule cost plus spawned resource cost, not
                    // the refund value used for removals.
                    result.Credits += part.Rules.Cost + Ship.Sim.Mode.GetSpawnedResourceCost(part, Ship);
                    break;
                case ConstructionMode.InstantResources:
                case ConstructionMode.CrewResources:
                    foreach (var (resource, count) in part.Rules.Resources)
                        result.Resources.AddCount(resource, count);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            totalCrewCapacityChange += part.Rules.CrewCapacity;
        }

        foreach (var door in BlueprintDoorsToAdd)
            switch (mode) {
                case ConstructionMode.InstantFree:
                    break;
                case ConstructionMode.InstantCredits:
                    // Added doors are charged only Rules.Cost, with no spawned resource term.
                    result.Credits += door.Rules.Cost;
                    break;
                case ConstructionMode.InstantResources:
                case ConstructionMode.CrewResources:
                    foreach (var (resource, count) in door.Rules.Resources)
                        result.Resources.AddCount(resource, count);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }


        // A net gain in capacity is charged CostPerCrew per seat, but only when the mode permits
        // adding crew. For example, +3 capacity at a CostPerCrew of 10 adds 30 credits.
        // AllowAddCrew is only called when the change is positive.
        if (totalCrewCapacityChange > 0 && Ship.Sim.Mode.AllowAddCrew(Ship, true) &&
            mode != ConstructionMode.InstantFree) {
            result.Credits += totalCrewCapacityChange * GameApp.Rules.Crew.CostPerCrew;
        } else if (totalCrewCapacityChange < 0 &&
                   Ship.Sim.Mode.AllowRemoveCrew(Ship, true, out var remove) && remove &&
                   mode != ConstructionMode.InstantFree) {
            // totalCrewCapacityChange is negative here, so adding it refunds credits. For
            // example, a change of -2 takes the cost down by 2 * CostPerCrew.
            result.Credits += totalCrewCapacityChange * GameApp.Rules.Crew.CostPerCrew;
        }

        return result;
    }

    /// <summary>
    /// Sums CommandPointsDelta over the physical parts being added and subtracts it for parts being
    /// removed. For example, adding a part worth 2 and removing one worth 1 gives 1.
    /// </summary>
    public int GetNetPhysicalCommandPointDelta() {
        var delta = 0;

        foreach (var part in PartsToAdd)
            delta += part.Rules.CommandPointsDelta;
        foreach (var part in PartsToRemove)
            delta -= part.Rules.CommandPointsDelta;

        return delta;
    }

    /// <summary>
    /// Same sum as the physical version, taken over the blueprint add and remove lists instead.
    /// </summary>
    public int GetNetBlueprintCommandPointDelta() {
        var delta = 0;

        foreach (var part in BlueprintPartsToAdd)
            delta += part.Rules.CommandPointsDelta;
        foreach (var part in BlueprintPartsToRemove)
            delta -= part.Rules.CommandPointsDelta;

        return delta;
    }

    /// <summary>
    /// Returns false only when checkBlocked is set and a target rect is blocked. Those checks run
    /// before anything is staged, so a false result leaves the lists as this call found them. Every
    /// other path returns true.
    /// </summary>
    public bool TryConstruct(ConstructionFlags flags = ConstructionFlags.Default,
        int maxCrewToHire = int.MaxValue, bool checkBlocked = true) {
        // remainingCapacity projects free crew seats after the staged changes. Removals lower it
        // and additions raise it, and it drives the hire/fire step at the end.
        var startRemaining = Ship.Crew.RemainingCrewCapacityWithConstruction;
        var remainingCapacity = startRemaining;

        // MatchBlueprints takes priority. RebuildDestroyed is only considered when MatchBlueprints
        // is not set.
        if ((flags & ConstructionFlags.MatchBlueprints) != 0) {
            if (checkBlocked)
                foreach (var part in Ship.BlueprintParts.UnmatchedParts)
                    if (TestBlockage(Ship, part.Rect, true))
                        return false;

            // Physical doors with no blueprint counterpart are staged for removal.
            foreach (var door in Ship.Doors.UnmatchedDoors)
                DoorsToRemove.Add(door);

            foreach (var part in Ship.Parts.UnmatchedParts) {
                PartsToRemove.Add(part);
                remainingCapacity -= part.Rules.CrewCapacity;
            }

            // Queued doors and parts with no exact blueprint match are cancelled through the
            // remove lists. Their crew capacity is not adjusted here.
            var manager = Ship.OptionalConstructionManager;
            if (manager != null) {
                // Remove queued things that aren't needed
                foreach (var queuedDoor in manager.QueuedDoorConstructions)
                    if (Ship.BlueprintDoors.GetExactDoor(queuedDoor.Door) == null)
                        DoorsToRemove.Add(queuedDoor.Door);
                foreach (var queuedPart in manager.QueuedPartConstructions)
                    // Underlying parts can't be removed
                    if (!queuedPart.IsUnderlying)
                        if (Ship.BlueprintParts.GetExactPart(queuedPart.Part, PartRectType.Normal) == null)
                            PartsToRemove.Add(queuedPart.Part);
            }

            // Blueprint parts not yet built become physical additions, and their capacity is added
            // to the projection.
            foreach (var part in Ship.BlueprintParts.UnmatchedParts) {
                PartsToAdd.Add(part);
                remainingCapacity += part.Rules.CrewCapacity;
            }

            foreach (var door in Ship.BlueprintDoors.UnmatchedDoors)
                DoorsToAdd.Add(door);
        } else if ((flags & ConstructionFlags.RebuildDestroyed) != 0) {
            if (checkBlocked)
                foreach (var part in Ship.DestroyedParts)
                    if (TestBlockage(Ship, part.Rect, true))
                        return false;

            // Each destroyed part is rebuilt. Any existing or queued parts inside its rect are
            // staged for removal, and their capacity is subtracted.
            foreach (var part in Ship.DestroyedParts) {
                PartsToAdd.Add(part);
                remainingCapacity += part.Rules.CrewCapacity;

                foreach (var other in GetExistingOrQueuedPartsInside(part.Rect, false)) {
                    PartsToRemove.Add(other);
                    remainingCapacity -= other.Rules.CrewCapacity;
                }
            }


            foreach (var door in Ship.DestroyedDoors)
                DoorsToAdd.Add(door);
        }

        // RepairExisting can combine with either mode above. Parts already staged for removal are
        // not repaired.
        if ((flags & ConstructionFlags.RepairExisting) != 0)
            foreach (var part in Ship.Parts.DamagedRepairableParts)
                if (!PartsToRemove.Contains(part))
                    PartsToRepair.Add(part);

        // Hiring is capped by maxCrewToHire; for example, 5 free seats with a cap of 3 hires 3.
        // Firing is measured from the starting value: a start of 1 and a projection of -2 gives a
        // change of -3, which is stored as a negative count.
        if ((flags & ConstructionFlags.HireCrew) != 0 && remainingCapacity > 0)
            CrewToHireOrFire = Mathx.Min(remainingCapacity, maxCrewToHire);
        else if ((flags & ConstructionFlags.FireCrew) != 0 && remainingCapacity < 0)
            if (remainingCapacity < Ship.Crew.RemainingCrewCapacity) {
                var change = remainingCapacity - startRemaining;
                if (change < 0)
                    CrewToHireOrFire = change;
            }

        return true;
    }

    /// <param name="force">If force is true, we can have invalid configurations</param>
    /// <returns>True if the command was accepted. This does not mean that the ship is 
    /// valid now.</returns>
    public bool TryAddBlueprintPart(PartRules part, IntVector2 loc, int rot, bool flipX, bool mirrorPhysical,
        bool allowOverwrite, bool addDoors, bool hireCrew, out InvalidReasons reasons, bool force = false) {
        // Wraps the single part in a pooled list and forwards it with no requested doors. The
        // pooled list is released when this method returns.
        if (part == null) throw new ArgumentNullException(nameof(part));
        using var parts = TempList<PartInfo>.Alloc();
        parts.Add(new PartInfo(part, loc, rot, flipX));
        return TryAddBlueprintParts(parts, mirrorPhysical, allowOverwrite, addDoors, hireCrew, out reasons,
            null, force);
    }

    /// <summary>
    /// Validation runs only when force is false. A false result carries a reason. A true result
    /// means the changes were staged or that nothing needed to change, and it does not mean the
    /// ship is valid.
    /// </summary>
    public bool TryAddBlueprintParts(List<PartInfo> parts, bool mirrorPhysical,
        bool allowOverwrite, bool addDoors, bool hireCrew, out InvalidReasons reasons,
        List<DoorInfo>? tryAddSpecificDoors = null,
        bool force = false) {
        if (parts == null) throw new ArgumentNullException(nameof(parts));
        if (!force) {
            if (!allowOverwrite) {
                foreach (var part in parts) {
                    if (Ship.BlueprintParts.HasPartAt(part.Rect)) {
                        reasons = InvalidReasons.ExistingPart;
                        return false;
                    }
                }
            }

            if (mirrorPhysical) {
                // A throwaway update on the same ship applies the parts with force and overwrite
                // allowed, but without mirroring, doors or crew. Its validity decides whether the
                // real staging proceeds. Blockage is then tested only when the ship has a Sim.
                using var trial = Alloc(Ship);
                trial.TryAddBlueprintParts(parts, false, true, false, false, out _, null, true);
                if (!trial.TestValidity(true, out reasons)) return false;

                if (Ship.Sim != null) {
                    foreach (var part in parts)
                        if (TestBlockage(Ship, part.Rect, true)) {
                            reasons = InvalidReasons.Blocked;
                            return false;
                        }
                }
            }
        }


        // actuallyNew keeps only parts whose exact rules, location, rotation and flip are not
        // already in the blueprint. The finally block disposes it on every return path.
        var actuallyNew = TempList<PartInfo>.Alloc();
        try {
            foreach (var part in parts)
                if (Ship.BlueprintParts.GetExactPart(part.Rules, part.Location, part.Rotation, part.FlipX,
                        PartRectType.Normal) == null)
                    actuallyNew.Add(part);

            // If there are no new parts and no requested doors, the method returns success without
            // staging anything.
            if (actuallyNew.Count == 0)
                if (tryAddSpecificDoors == null || tryAddSpecificDoors.Count == 0) {
                    // Nothing changed: don't bother sending the command. 
                    reasons = InvalidReasons.None;
                    return true;
                }

            // additionalCrewCapacity grows only for mirrored parts, so it stays 0 for
            // blueprint-only edits and no crew is hired.
            var additionalCrewCapacity = 0;
            foreach (var part in actuallyNew) {
                BlueprintPartsToAdd.Add(part);
                if (mirrorPhysical) {
                    PartsToAdd.Add(part);
                    additionalCrewCapacity += part.Rules.CrewCapacity;
                }
            }

            // The baseline includes construction that is already pending, and newRemainingCapacity
            // projects the seats left after this change.
            var remainingCapacity = Ship.Crew.RemainingCrewCapacityWithConstruction;
            var newRemainingCapacity = remainingCapacity + additionalCrewCapacity;

            // If we're not overwriting, we're allowed to assume that no removals are happening
            if (allowOverwrite) {
                // Handle removals (marking existing blueprint parts that are being overwritten as to be removed)
                using var handledCells = TempHashSet<IntVector2>.Alloc();
                // Collects every cell covered by the new parts. These cells decide which old parts
                // are overwritten and which of their cells need filling.
                foreach (var newPart in actuallyNew)
                    foreach (var pos in newPart.Rect)
                        handledCells.Add(pos);

                foreach (var pos in handledCells) {
                    var oldPart = Ship.BlueprintParts[pos];
                    // The Add result gates this block, so an old part spanning several covered
                    // cells is processed only once.
                    if (oldPart != null && BlueprintPartsToRemove.Add(oldPart)) {
                        if (mirrorPhysical) {
                            foreach (var toRemove in GetExistingOrQueuedPartsInside(oldPart.Rect, false)) {
                                PartsToRemove.Add(toRemove);
                                newRemainingCapacity -= toRemove.Rules.CrewCapacity;
                            }
                        }

                        // Cells of the old part that are not covered by the new parts are filled
                        // with its EditorReplacementPartID part, at rotation 0 and unflipped, when
                        // such an ID is set.
                        foreach (var rectPos in oldPart.PhysicalRect) {
                            if (!handledCells.Contains(rectPos)) {
                                if (oldPart.Rules.EditorReplacementPartID != default) {
                                    var info = new PartInfo(
                                        oldPart.Rules.ShipRules.PartsByID[oldPart.Rules.EditorReplacementPartID],
                                        rectPos, 0, false);
                                    BlueprintPartsToAdd.Add(info);
                                    if (mirrorPhysical) {
                                        PartsToAdd.Add(info);
                                        newRemainingCapacity += info.Rules.CrewCapacity;
                                    }
                                }
                            }
                        }

                        // Each door of the overwritten part is rechecked against the parts that
                        // will occupy both of its sides after staging. Doors no longer allowed are
                        // removed, and are removed physically too if they exist or are queued.
                        foreach (var door in oldPart.GetBlueprintDoors()) {
                            var part1 = GetCurrentBlueprintPartAtCell(door.Location.Cell, PartRectType.Normal,
                                mirrorPhysical);
                            var part2 = GetCurrentBlueprintPartAtCell(door.Location.OppositeCell, PartRectType.Normal,
                                mirrorPhysical);
                            var allowed = PartRules.AllowsDoorBetween(door.Location, part1?.Rules,
                                part1?.Location ?? IntVector2.Zero, part1?.Rotation ?? 0, part1?.FlipX ?? false,
                                part2?.Rules, part2?.Location ?? IntVector2.Zero, part2?.Rotation ?? 0,
                                part2?.FlipX ?? false);
                            if (!allowed) {
                                BlueprintDoorsToRemove.Add(door);
                                if (mirrorPhysical)
                                    if (HasExistingOrQueuedDoor(door, false))
                                        DoorsToRemove.Add(door);
                            }
                        }
                    }
                }
            }

            // For new parts with a finite MaxDoors, doors beyond the limit are staged for removal
            // in the order GetBlueprintDoors yields them. For example, a MaxDoors of 2 with three
            // doors removes the third.
            foreach (var part in actuallyNew)
                if (part.Rules.MaxDoors < int.MaxValue) {
                    var doorCount = 0;
                    foreach (var door in GetBlueprintDoors(part)) {
                        doorCount += 1;

                        if (doorCount > part.Rules.MaxDoors) {
                            BlueprintDoorsToRemove.Add(door);
                            if (mirrorPhysical && HasExistingOrQueuedDoor(door, false))
                                DoorsToRemove.Add(door);
                        }
                    }
                }

            // At this point we've only removed parts if they're being overwritten. But we might have removed doors.
            // We just removed them if they are being overwritten, might still be in the bad state
            if (tryAddSpecificDoors != null) {
                // Counts the doors accepted per part within this call only. The local functions
                // CanAdd and Add read and update these counts, and a missing part on a door side
                // is never limited.
                using var partDoorCounts = TempDictionary<PartInfo, int>.Alloc();

                foreach (var door in tryAddSpecificDoors) {
                    var part1 = GetCurrentBlueprintPartAtCell(door.Location.Cell, PartRectType.Normal, mirrorPhysical);
                    var part2 =
                        GetCurrentBlueprintPartAtCell(door.Location.OppositeCell, PartRectType.Normal, mirrorPhysical);
                    var allowed = PartRules.AllowsDoorBetween(door.Location, part1?.Rules,
                        part1?.Location ?? IntVector2.Zero, part1?.Rotation ?? 0, part1?.FlipX ?? false,
                        part2?.Rules, part2?.Location ?? IntVector2.Zero, part2?.Rotation ?? 0, part2?.FlipX ?? false);

                    // A requested door needs an allowed placement and room under both neighbours'
                    // limits. Once accepted, it counts against both sides.
                    if (allowed && CanAdd(part1) && CanAdd(part2)) {
                        Add(part1);
                        Add(part2);

                        // A door that is already staged for removal is un-staged rather than added
                        // again.
                        if (BlueprintDoorsToRemove.Contains(door)) {
                            BlueprintDoorsToRemove.Remove(door);
                            if (mirrorPhysical)
                                DoorsToRemove.Remove(door);
                        } else {
                            // An empty location gets the door. A different existing door is
                            // replaced by it, and an identical door needs no change.
                            var existing = Ship.BlueprintDoors[door.Location];
                            if (existing == null) {
                                BlueprintDoorsToAdd.Add(door);
                                if (mirrorPhysical)
                                    DoorsToAdd.Add(door);
                            } else if (door != existing) {
                                BlueprintDoorsToRemove.Add(existing);
                                BlueprintDoorsToAdd.Add(door);
                                if (mirrorPhysical) {
                                    DoorsToRemove.Add(existing);
                                    DoorsToAdd.Add(door);
                                }
                            }
                        }
                    }
                }

                // True for a missing part or an unlimited one. Otherwise the part is limited by
                // how many doors this call has already accepted for it.
                bool CanAdd(PartInfo? part) {
                    if (part == null || part.Value.Rules.MaxDoors == int.MaxValue) return true;
                    partDoorCounts.TryGetValue(part.Value, out var count);
                    return count < part.Value.Rules.MaxDoors;
                }

                // Increments the per-part count. A missing side is ignored.
                void Add(PartInfo? part) {
                    if (part == null) return;
                    partDoorCounts.TryGetValue(part.Value, out var count);
                    partDoorCounts[part.Value] = count + 1;
                }
            }

            // Default doors are placed only for new parts that touch existing blueprint parts on a
            // side. A location with a staged removal gets that door back. If the ship has no
            // DefaultDoor, nothing is added.
            if (addDoors) {
                foreach (var part in actuallyNew) {
                    var rect = part.Rules.GetPhysicalRect(part.Location, part.Rotation, part.FlipX);

                    if (Ship.BlueprintParts.HasPartAdjacentTo(rect, PartRectType.Physical,
                            AdjacencyFlags.Sides)) {
                        foreach (var loc in GetHypotheticalBlueprintDoorLocations(part.Rules, part.Location, part.Rotation,
                                     part.FlipX, mirrorPhysical, x => true)) {
                            var old = Ship.BlueprintDoors[loc];
                            if (old != null && BlueprintDoorsToRemove.Contains(old)) {
                                BlueprintDoorsToRemove.Remove(old);
                                if (mirrorPhysical && HasExistingOrQueuedDoor(old, false))
                                    DoorsToRemove.Remove(old);
                            } else if (!Ship.BlueprintDoors.HasDoorAt(loc)) {
                                if (Ship.Rules.DefaultDoor != null) {
                                    var info = new DoorInfo(Ship.Rules.DefaultDoor, loc);
                                    BlueprintDoorsToAdd.Add(info);
                                    if (mirrorPhysical) DoorsToAdd.Add(info);
                                }
                            }
                        }
                    }
                }
            }

            // When the projection drops below zero and below the current free capacity, the
            // shortfall relative to the baseline is fired. Otherwise, when hiring is requested and
            // seats were added, the hire count is bounded by affordability, free seats and added
            // seats.
            if (mirrorPhysical) {
                if (newRemainingCapacity < 0 && newRemainingCapacity < Ship.Crew.RemainingCrewCapacity) {
                    var change = newRemainingCapacity - remainingCapacity;
                    if (change < 0) CrewToHireOrFire = change;
                } else if (newRemainingCapacity > 0 & hireCrew && additionalCrewCapacity > 0) {
                    // * optional queued ship update IS most likely already accounted for in funds.
                    // * no need to use delayed confirm because this info has no effect for the requestor,
                    //   and resources are spent in TrySimCommand, so if we have enough funds there, we have them here.
                    using var cost = GetTotalPhysicalCost(MPValueType.Confirmed, null, null, true, false);
                    // Available credits are the local player's spendable money minus the confirmed
                    // physical cost, floored at 0 before dividing. For example, 250 credits at a
                    // CostPerCrew of 100 affords 2 crew, so with 5 free seats and 3 added seats
                    // the count is 2.
                    var spendableMoney = Ship.Game.LocalPlayerSpendableMoney - cost.Credits;
                    var maxCrewFromConstructionCredits = Ship.Sim.Mode.GetConstructionMode(Ship)
                                                         == ConstructionMode.InstantFree
                        ? int.MaxValue
                        : Mathx.Max(0, spendableMoney) / GameApp.Rules.Crew.CostPerCrew;
                    var crewToHireFromConstruction = Mathx.Min(maxCrewFromConstructionCredits,
                        Mathx.Min(newRemainingCapacity, additionalCrewCapacity));
                    CrewToHireOrFire = crewToHireFromConstruction;
                }
            }

            reasons = InvalidReasons.None;
            return true;
        }
        finally {
            // The null-conditional call covers every exit from the try block, including the early
            // returns.
            actuallyNew?.Dispose();
        }
    }
    
    /// <param name="force">When true, allows the setting of an invalid blueprint configuration</param>
    public bool TryAddBlueprintDoor(DoorRules door, DoorLocation loc, bool mirrorPhysical,
        bool allowOverwrite, bool force = false) {
        // Wraps the single door in a pooled list and forwards it to TryAddBlueprintDoors. The list
        // is released when this method returns.
        if (door == null) throw new ArgumentNullException(nameof(door));

        using var doors = TempList<DoorInfo>.Alloc();
        doors.Add(new DoorInfo(door, loc));
        return TryAddBlueprintDoors(doors, mirrorPhysical, allowOverwrite, force);
    }
}
