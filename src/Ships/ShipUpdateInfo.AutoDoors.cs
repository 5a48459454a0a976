using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Resources;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;

namespace Garvetix.Ships;

partial class ShipUpdateInfo : ReferenceCounted, ICloneable<ShipUpdateInfo>
{
    /// <summary>
    /// Yields the four edge-adjacent neighbours in the order left, right, up, down, skipping any
    /// whose offset from the cell is listed in doorLocsCache.IntVector2s.
    /// </summary>
    IEnumerable<IntVector2> GetCellsAroundCell(IntVector2 cell)
    {
        {
            var c = new IntVector2(cell.X - 1, cell.Y);
            if (IsValidDoorLoc(cell, c))
            {
                yield return c;
            }
        }
        {
            var c = new IntVector2(cell.X + 1, cell.Y);
            if (IsValidDoorLoc(cell, c))
            {
                yield return c;
            }
        }
        {
            var c = new IntVector2(cell.X, cell.Y - 1);
            if (IsValidDoorLoc(cell, c))
            {
                yield return c;
            }
        }
        {
            var c = new IntVector2(cell.X, cell.Y + 1);
            if (IsValidDoorLoc(cell, c))
            {
                yield return c;
            }
        }
    }

    /// <summary>
    /// Widens a single door location into the one-cell rectangle just outside the part, so the
    /// flood fill starts from the cell the door opens onto.
    /// </summary>
    void MarkCellsNotCloserToCenterThan(IntRect addedPartRect, DoorLocation searchOrigin, HashSet<DoorLocation> doorLocationsToCheck, int autoDoorPathLength)
    {
        var searchOriginCell = new IntRect(searchOrigin.IdentifyOutsideCell(addedPartRect), IntVector2.One);
        MarkCellsNotCloserToCenterThan(addedPartRect, searchOriginCell, doorLocationsToCheck, autoDoorPathLength);
    }
    /// <summary>
    /// Breadth-first flood from searchOrigin for autoDoorPathLength steps, removing from
    /// doorLocationsToCheck every door location whose outside cell is reached. A path length of 0
    /// clears only the origin cells themselves.
    /// </summary>
    void MarkCellsNotCloserToCenterThan(IntRect addedPartRect, IntRect searchOrigin, HashSet<DoorLocation> doorLocationsToCheck, int autoDoorPathLength)
    {
        using var visitedCellsTempSet = TempHashSet<IntVector2>.Alloc();
        using var queueA = TempQueue<IntVector2>.Alloc();
        using var queueB = TempQueue<IntVector2>.Alloc();

        // Two queues hold one distance ring each. Swapping them after every ring keeps dist equal
        // to the path length of the cells being processed.
        TempQueue<IntVector2> currentQueue = queueA, nextQueue = queueB;

        foreach (var cell in searchOrigin)
        {
            currentQueue.Enqueue(cell);
            // Origin cells are marked visited up front so that neighbouring origin cells are not
            // queued again at distance 1.
            visitedCellsTempSet.Add(cell);
        }

        for (var dist = 0; dist <= autoDoorPathLength && currentQueue.Count > 0; dist++)
        {
            while (currentQueue.Count > 0)
            {
                var cell = currentQueue.Dequeue();
                // Cells inside the part have no door location between the part and themselves.
                // They are still expanded, so the fill can cross the part.
                if (!addedPartRect.Contains(cell))
                {
                    doorLocationsToCheck.Remove(DoorLocation.BetweenRectAndCell(addedPartRect, cell));
                }
                foreach (var c in GetCellsAroundCell(cell))
                {
                    // HashSet.Add returns false for a cell already seen, so each cell is enqueued
                    // at most once, at its shortest distance.
                    if (visitedCellsTempSet.Add(c))
                    {
                        nextQueue.Enqueue(c);
                    }
                }
            }
            Util.Swap(ref currentQueue, ref nextQueue);
        }
    }

    bool IsValidDoorLoc(IntVector2 cell, IntVector2 otherCell)
    {
        // The check uses only the offset cell - otherCell. The absolute position plays no part.
        return !doorLocsCache.IntVector2s.Contains(cell - otherCell);
    }

    /// <summary>
    /// Returns an IEnumerable of <b>door locations</b> on the specified part at which a door
    /// would be automatically added if <i>part</i> was added at <i>partLoc</i>, preferring
    /// locations closest to the ship center, up to the part's MaxDoors.
    /// </summary>
    public IEnumerable<DoorLocation> GetHypotheticalBlueprintDoorLocations(PartRules part, IntVector2 partLoc, int partRot, bool partFlipX, bool considerDestroyed, Predicate<DoorLocation> condition = null)
    {
        if (part is null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        var centerlineX = Ship.Metadata.GetBuildCenterlineX();
        var centerlineY = Ship.Metadata.GetBuildCenterlineY();
        var shipCenter = new Vector2((centerlineX.Min + centerlineX.Max) / 2f, (centerlineY.Min + centerlineY.Max) / 2f);
        var partRect = part.GetRect(partLoc, partRot);

        // The fills below take no step toward the ship centre as seen from the part, so each one
        // reaches only cells that are not closer to the centre than where it starts.
        var fromCenter = partRect.Center - shipCenter;
        doorLocsCache.IntVector2s.Clear();
        if (fromCenter.X != 0)
        {
            doorLocsCache.IntVector2s.Add(new IntVector2(Math.Sign(fromCenter.X), 0));
        }
        if (fromCenter.Y != 0)
        {
            doorLocsCache.IntVector2s.Add(new IntVector2(0, Math.Sign(fromCenter.Y)));
        }

        // Candidates are only automatic spots that pass the conflict and capacity checks.
        var autoDoorLocsLeft = new HashSet<DoorLocation>(GetHypotheticalBlueprintDoorLocations(
            part, partLoc, partRot, partFlipX, true, true, considerDestroyed, condition));

        if (autoDoorLocsLeft.Count == 0)
        {
            yield break;
        }

        // Spots that already have a blueprint door count as served, so candidates within path
        // length of them are dropped.
        foreach (var loc in Doors.DoorsManager.GetAllDoorLocationsFor(partRect))
        {
            if (autoDoorLocsLeft.Contains(loc)
                && GetCurrentBlueprintDoorAtLocation(loc) is not null)
            {
                MarkCellsNotCloserToCenterThan(partRect, loc, autoDoorLocsLeft, part.AutoDoorMaxPathLength);
            }
        }

        // The whole part rectangle is seeded as well. The fill crosses it and reaches the outside
        // cells on the sides facing away from the centre, so only spots facing the centre are
        // left.
        MarkCellsNotCloserToCenterThan(partRect, partRect, autoDoorLocsLeft, part.AutoDoorMaxPathLength);

        // Doors the part already has count toward MaxDoors. If it already holds MaxDoors or more,
        // nothing is yielded.
        var i = CountBlueprintDoors(new PartInfo(part, partLoc, partRot, partFlipX));
        while (autoDoorLocsLeft.Count > 0 && i < part.MaxDoors)
        {
            var best = FindClosestTo(partRect, autoDoorLocsLeft);
            yield return best;
            // After each pick, candidates within path length of it are removed, so the following
            // picks are spread apart.
            MarkCellsNotCloserToCenterThan(partRect, best, autoDoorLocsLeft, part.AutoDoorMaxPathLength);
            i++;
        }

        DoorLocation FindClosestTo(IntRect partRect, HashSet<DoorLocation> locations)
        {
            return locations.MinValue(d =>
            {
                var cell = d.IdentifyOutsideCell(partRect);
                // The +0.5 moves the cell's corner to its centre. For example, cell (3,4) with the
                // ship centre at (0,0) gives 3.5² + 4.5² = 32.5.
                return (cell.ToVector2() + new Vector2(0.5f) - shipCenter).LengthSquared;
            });
        }
    }
    /// <summary>
    /// Returns an IEnumerable of the door locations allowed on the specified part if <i>part</i>
    /// was added at <i>partLoc</i>, filtered by the given options.
    /// </summary>
    /// <param name="autoOnly">
    /// True to return only door locations whose adjacent part allows automatic doors, false to
    /// return all allowed locations.
    /// </param>
    /// <param name="valid">
    /// True to yield only door locations that pass the conflict and capacity checks, false to
    /// yield only door locations that don't.
    /// </param>
    public IEnumerable<DoorLocation> GetHypotheticalBlueprintDoorLocations(PartRules part, IntVector2 partLoc, int partRot, bool partFlipX, bool autoOnly, bool valid, bool considerDestroyed, Predicate<DoorLocation> condition = null)
    {
        if (part is null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        // When autoOnly is set and the part forbids automatic doors, the sequence is empty.
        if (autoOnly && part.NoAutoDoors)
        {
            yield break;
        }

        using var partDoorCounts = TempDictionary<PartInfo, int>.Alloc();
        var placement = new PartDoorPlacement { part = part, partLoc = partLoc, partRot = partRot, partFlipX = partFlipX, partDoorCounts = partDoorCounts };

        foreach (var doorLoc in part.GetAllowedDoorLocations(partLoc, partRot, partFlipX))
        {
            if (condition is not null && !condition(doorLoc))
            {
                continue;
            }

            var outsideCell = doorLoc.IdentifyOutsideCell(part.GetRect(partLoc, partRot));
            var adjPart = GetCurrentBlueprintPartAtCell(outsideCell, PartRectType.Normal, considerDestroyed);

            if (autoOnly && (adjPart is null || adjPart.Value.Rules.NoAutoDoors))
            {
                continue;
            }

            // A location counts as valid only when both checks pass. The valid argument decides
            // whether valid or invalid locations are yielded.
            var locationCheck = new DoorLocationCheck { doorLoc = doorLoc };
            var adjacentCheck = new AdjacentPartCheck { adjPart = adjPart };
            var considerDoors = AllowsDoorToAdjacentPart(ref placement, ref locationCheck, ref adjacentCheck)
                && AdjacentPartHasDoorCapacity(ref placement, ref adjacentCheck);
            if (considerDoors != valid)
            {
                continue;
            }

            if (adjPart is not null)
            {
                // The first time an adjacent part is seen, its tally starts from its current
                // blueprint door count and then rises by one for each location yielded.
                if (!partDoorCounts.TryGetValue(adjPart.Value, out int i))
                {
                    partDoorCounts.Add(adjPart.Value, i = CountBlueprintDoors(adjPart.Value));
                }
                partDoorCounts[adjPart.Value] = i + 1;
            }

            yield return doorLoc;
        }
    }

    public IEnumerable<PartInfo> GetAllQueuedAndExistingPartsInRect(IntRect rect, bool checkRemoving)
    {
        using var shownParts = TempHashSet<PartInfo>.Alloc();

        // The bounds are half-open, so Right and Bottom are excluded. A part that covers several
        // cells is yielded only once.
        for (var y = rect.Top; y < rect.Bottom; y++)
        {
            for (var x = rect.Left; x < rect.Right; x++)
            {
                if (GetExistingOrQueuedPart(new IntVector2(x, y), checkRemoving) is PartInfo pi && shownParts.Add(pi))
                {
                    yield return pi;
                }
            }
        }
    }
}
