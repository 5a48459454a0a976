/*
 * Keeps per-direction crew movement cost grids for a ship and answers path and reachability
 * searches over them. Part, door and fire events recompute the costs of the affected cells and of
 * the edges leading into them, growing the grids first when a rect lies outside the covered
 * bounds. Three cost layers are kept: base costs, costs at full traffic, and a blend of the two
 * weighted by recorded traffic. Searches pick either the base layer or the blended one. Registered
 * paths are indexed by every cell they cross, so a change to a cell can release the paths through
 * it and withdraw their traffic. Each thread gets its own pathfinder built over the current grids,
 * and all of them are rebuilt when the grids are reallocated.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Fires;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.Performance;
using Halfling.Pooling;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Halfling.Pathfinding;

namespace Garvetix.Ships.Crew.Pathing;

partial class PathManager : SimpleShipComponent, IDisposable {
    /// <summary>
    /// Margin in cells added beyond a rect's edges whenever the grids are created or grown, so a
    /// part placed just outside the bounds does not force another reallocation. Example: a first
    /// rect spanning X 10 to 14 gives bounds spanning X 5 to 19.
    /// </summary>
    private const int EXTEND_EDGE_BY = 5;

    /// <summary>
    /// One A* pathfinder per thread, created by CreatePathfinder on the first Value access from
    /// that thread. It stays null until the first cost update allocates the grids.
    /// </summary>
    private ThreadLocal<AStarGridPathfinder>? _pathfinders;

    /// <summary>
    /// World-space rect covered by the grids. A world cell (x, y) lives at raw index (x -
    /// _bounds.X, y - _bounds.Y).
    /// </summary>
    private IntRect _bounds;
    /// <summary>
    /// Grids are indexed [direction, rawX, rawY], with the first index being a TravelDirection cast
    /// to int. Each entry is the cost of stepping out of that cell in that direction, and positive
    /// infinity means blocked. This layer is computed with traffic 0.
    /// </summary>
    private Fast3DArray<float> _baseCosts;
    /// <summary>
    /// The same edges computed with traffic 1, used as the far end of the interpolation in
    /// UpdateTrafficCost.
    /// </summary>
    private Fast3DArray<float> _baseCostsWithTraffic;
    /// <summary>
    /// Per-edge blend of the two layers above, weighted by _traffic. Searches use it when
    /// useTraffic is set.
    /// </summary>
    private Fast3DArray<float> _trafficCosts;
    /// <summary>
    /// Recorded traffic per cell and direction, used as the interpolation weight. _traffic[dir]
    /// weights the cell's edge in the opposite direction.
    /// </summary>
    private Fast3DArray<float> _traffic;

    public CrewRules Rules => GameApp.Rules.Crew;

    /// <summary>
    /// True while no grids exist. Otherwise it reports the flag of the calling thread's pathfinder,
    /// creating one for this thread if needed, so it reflects the last search run on this thread.
    /// </summary>
    public bool DidReachMaxIterations => _pathfinders == null || _pathfinders.Value.DidReachMaxIterations;

    /// <summary>
    /// Maps each cell to the registered paths crossing it, using lists from the TempList pool. A
    /// path that crosses a cell twice appears twice in that cell's list, and this is matched by two
    /// removals on release.
    /// </summary>
    readonly Dictionary<IntVector2, TempList<CrewPath>> _pathsByCell = new();

    /// <summary>
    /// Members of CrewPath that PathManager calls through a cast. RegisterPath and ReleasePath cast
    /// directly, so every CrewPath passed to them must implement this interface.
    /// </summary>
    public interface ICrewPathMembers {
        List<IntVector2> GetGridPathList();
        void SetLength(float length);
        void SetFinalPoint(Vector2? finalPoint);
        void OnReleased();
    }

    /// <summary>
    /// Only subscribes to events. The grids stay unallocated until the first added part with a
    /// non-zero crew speed reaches UpdateCosts.
    /// </summary>
    public PathManager(Ship ship) : base(ship) {
        ship.Parts.PartAdded += OnPartAdded;
        ship.Parts.PartRemoving += OnPartRemoving;
        ship.Doors.DoorAdded += OnDoorModified;
        ship.Doors.DoorRemoved += OnDoorModified;
        ship.Fires.FireAdded += OnFireAdded;
        ship.Fires.FireRemoved += OnFireRemoved;
    }

    /// <summary>
    /// Disposes only the per-thread pathfinder container.
    /// </summary>
    public void Dispose() {
        _pathfinders?.Dispose();
    }

    /// <summary>
    /// Wraps both cells as 1x1 rects for the rect-to-rect overload.
    /// </summary>
    public CrewPath? FindPath(IntVector2 start, IntVector2 end, bool useTraffic) {
        IntRect startRect = new(start.X, start.Y, 1, 1);
        IntRect endRect = new(end.X, end.Y, 1, 1);
        return FindPath(startRect, endRect, useTraffic);
    }

    /// <summary>
    /// When a specific point is given and the part forces Manhattan paths inside it, only that
    /// point's cell is the goal. Otherwise any cell of the part's physical rect is a goal, even
    /// when a point is given. The point, or null, is then stored on the resulting path; a null
    /// result skips this step.
    /// </summary>
    public CrewPath? FindPath(IntVector2 start, Destination end, bool useTraffic) {
        CrewPath? result;
        if (end.SpecificPoint is { } finalPoint) {
            var endCell = Ship.GetCellFromShipLoc(finalPoint);
            if (end.Part.Rules.ForceManhattanPathInPart) {
                result = FindPath(start, endCell, useTraffic);
            } else {
                result = FindPath(start, end.Part.PhysicalRect, useTraffic);
            }
        } else {
            result = FindPath(start, end.Part.PhysicalRect, useTraffic);
        }

        (result as ICrewPathMembers)?.SetFinalPoint(end.SpecificPoint);
        return result;
    }

    public CrewPath? FindPath(IntRect start, IntVector2 end, bool useTraffic) {
        IntRect endRect = new(end.X, end.Y, 1, 1);
        return FindPath(start, endRect, useTraffic);
    }

    public CrewPath? FindPath(IntVector2 start, IntRect end, bool useTraffic) {
        IntRect startRect = new(start.X, start.Y, 1, 1);
        return FindPath(startRect, end, useTraffic);
    }

    /// <summary>
    /// Indexes the path under each of its grid cells, creating a pooled list the first time a cell
    /// is used, then adds Rules.TotalPathTrafficIncrease of traffic along it. Registering one path
    /// twice adds it twice to each list and doubles its traffic.
    /// </summary>
    public void RegisterPath(CrewPath path) {
        if (path == null) throw new ArgumentNullException(nameof(path));
        var gridPath = ((ICrewPathMembers)path).GetGridPathList();
        for (int i = 0, count = gridPath.Count; i < count; ++i) {
            IntVector2 cell = gridPath[i];

            if (!_pathsByCell.TryGetValue(cell, out var pathList)) {
                _pathsByCell.Add(cell, pathList = TempList<CrewPath>.Alloc());
            }
            pathList.Add(path);
        }

        AddPathTraffic(path, Rules.TotalPathTrafficIncrease);
    }

    /// <summary>
    /// Reverses RegisterPath: traffic is withdrawn first, then the path is removed from each cell's
    /// list. Every cell of the path must still have a list, or the dictionary indexer throws
    /// KeyNotFoundException. OnReleased runs last.
    /// </summary>
    public void ReleasePath(CrewPath path, bool releaseLists) {
        if (path == null) throw new ArgumentNullException(nameof(path));
        AddPathTraffic(path, -Rules.TotalPathTrafficIncrease);

        var gridPath = ((ICrewPathMembers)path).GetGridPathList();
        for (int i = 0, count = gridPath.Count; i < count; ++i) {
            IntVector2 cell = gridPath[i];

            var pathList = _pathsByCell[cell];
            pathList.Remove(path);

            // Emptied lists go back to the pool only when releaseLists is set; otherwise they stay
            // in the map for reuse.
            if (releaseLists && pathList.Count == 0) {
                _pathsByCell.Remove(cell);
                pathList.Dispose();
            }
        }
        ((ICrewPathMembers)path).OnReleased();
    }

    /// <summary>
    /// This is an iterator, so nothing runs, not even the Reset, until enumeration starts, and it
    /// then runs on the enumerating thread. Each reached cell yields every crew member standing
    /// there, paired with that cell's shortest distance.
    /// </summary>
    public IEnumerable<(ShipCrew crew, float shortestDist)> SearchCrewFrom(IntRect searchOrigin, bool useTraffic, int maxSearchIterations = int.MaxValue) {
        if (_pathfinders == null) yield break;
        var pathFinder = _pathfinders.Value;
        pathFinder.Reset(useTraffic ? _trafficCosts : _baseCosts);
        foreach (var cellDistPair in pathFinder.FindAllShortestPaths(searchOrigin, maxSearchIterations: maxSearchIterations)) {
            var crewList = Ship.Crew.GetCrewAt(cellDistPair.cell);
            for (int i = 0, count = crewList.Count; i < count; ++i) {
                yield return (crewList[i], cellDistPair.shortestDist);
            }
        }
    }

    /// <summary>
    /// Unlike the crew and part searches, the Reset here runs at call time on the calling thread.
    /// The returned sequence comes from that thread's pathfinder.
    /// </summary>
    public IEnumerable<(IntVector2 cell, float shortestDist)> SearchCellsFrom(IntRect searchOrigin, bool useTraffic, int maxSearchIterations = int.MaxValue) {
        if (_pathfinders == null) return Enumerable.Empty<(IntVector2 cell, float shortestDist)>();
        var pathFinder = _pathfinders.Value;
        pathFinder.Reset(useTraffic ? _trafficCosts : _baseCosts);
        return pathFinder.FindAllShortestPaths(searchOrigin, maxSearchIterations: maxSearchIterations);
    }

    public IEnumerable<(IntVector2 cell, float shortestDist)> SearchCellsFrom(IntVector2 searchOrigin, bool useTraffic, int maxSearchIterations = int.MaxValue) {
        return SearchCellsFrom(new IntRect(searchOrigin, IntVector2.One), useTraffic, maxSearchIterations);
    }

    /// <summary>
    /// Yields each part once, at the first cell where the search reaches it, with that cell's
    /// distance. The pooled set is disposed when enumeration finishes or the enumerator is
    /// disposed.
    /// </summary>
    public IEnumerable<(Part part, float shortestDist, IntVector2 cell)> SearchPartsFrom(IntRect searchOrigin, bool useTraffic, int maxSearchIterations = int.MaxValue) {
        if (_pathfinders == null) yield break;
        using var parts = TempHashSet<Part>.Alloc();

        var pathFinder = _pathfinders.Value;
        pathFinder.Reset(useTraffic ? _trafficCosts : _baseCosts);

        foreach (var (cell, dist) in pathFinder.FindAllShortestPaths(searchOrigin, maxSearchIterations: maxSearchIterations)) {
            var part = Ship.Parts[cell, PartRectType.Physical];
            if (!parts.Add(part)) continue;
            yield return (part, dist, cell);
        }
    }

    public IEnumerable<(Part part, float shortestDist, IntVector2 cell)> SearchPartsFrom(IntVector2 searchOrigin, bool useTraffic, int maxSearchIterations = int.MaxValue) {
        return SearchPartsFrom(new IntRect(searchOrigin, IntVector2.One), useTraffic, maxSearchIterations);
    }

    public IEnumerable<(IntVector2 cell, int dist)> BreadthFirstPassabilitySearch(IntVector2 searchOrigin, int maxBreadthExpansions = int.MaxValue, Predicate<IntVector2>? allowCell = null, PartRules? overrideOriginType = null) {
        return BreadthFirstPassabilitySearch(new IntRect(searchOrigin, IntVector2.One), maxBreadthExpansions, allowCell, overrideOriginType);
    }

    /// <summary>
    /// Level-by-level breadth-first walk over passability that ignores cost values. dist counts
    /// steps from the origin, with origin cells at 0. allowCell filters only newly reached cells,
    /// never origin cells, and overrideOriginType changes how the neighbours of origin cells are
    /// found. Cells up to maxBreadthExpansions steps away are yielded: a value of 0 yields only the
    /// origin, and 1 adds its passable neighbours.
    /// </summary>
    public IEnumerable<(IntVector2 cell, int dist)> BreadthFirstPassabilitySearch(IntRect searchOrigin, int maxBreadthExpansions = int.MaxValue, Predicate<IntVector2>? allowCell = null, PartRules? overrideOriginType = null) {
        // Cells are marked as soon as they are queued, so a cell reachable from several cells of
        // one level is yielded once, at its smallest distance.
        var known = new HashSet<IntVector2>();

        var queue = new Queue<IntVector2>();
        var nextQueue = new Queue<IntVector2>();
        foreach (IntVector2 cell in searchOrigin) {
            queue.Enqueue(cell);
            known.Add(cell);
        }

        // queue holds level i while nextQueue collects level i + 1.
        for (int i = 0; i <= maxBreadthExpansions && queue.Count > 0; ++i) {
            while (queue.Count > 0) {
                var cell = queue.Dequeue();
                yield return (cell, i);

                foreach (IntVector2 adjacent in GetAdjacentPassableCells(cell, searchOrigin.Contains(cell) ? overrideOriginType : null)) {
                    if (known.Contains(adjacent)) continue;
                    if (allowCell != null && !allowCell(adjacent)) continue;
                    known.Add(adjacent);
                    nextQueue.Enqueue(adjacent);
                }
            }

            // The swap hands the emptied queue back as the collector for the next level.
            Util.Swap(ref queue, ref nextQueue);
        }
    }

    /// <summary>
    /// A cell is passable when a physical part covers it, that part moves crew at a non-zero speed,
    /// and its rules do not block travel at that cell with no direction.
    /// </summary>
    public bool IsPassable(IntVector2 cell) {
        var part = Ship.Parts[cell, PartRectType.Physical];
        return part != null
            && part.Rules.CrewSpeedFactor.IsNonZero // Prevents, for example, doors from considering the wall inside of them passable
            && !part.Rules.IsTravelBlocked(cell, TravelDirection.None, part.Location, part.Rotation, part.FlipX);
    }

    /// <summary>
    /// Dumps the base grid as text, one character per cell, with one row per raw Y. Height is the
    /// raw X extent and Depth the raw Y extent, because the arrays are allocated as (4, width,
    /// height).
    /// </summary>
    public void LogPassabilityState() {
        Logger.Log("XOffset: " + -_bounds.X);
        Logger.Log("YOffset: " + -_bounds.Y);
        Logger.Log("Array width: " + _baseCosts.Height);
        Logger.Log("Array height: " + _baseCosts.Depth);
        var strbuf = new StringBuilder();
        for (int y = 0; y < _baseCosts.Depth; y++) {
            for (int x = 0; x < _baseCosts.Height; x++) {
                // Bits 1, 2, 4 and 8 mark finite Up, Left, Right and Down exits; bit 16 marks a
                // cell with no physical part or a zero-speed one. Walkable cells print heavy box
                // lines, other cells print light ones, and X or x marks a cell with no exits.
                // Example: a walkable cell open only Up and Down gives 9, a heavy vertical bar.
                int mask = 0;
                if (!float.IsPositiveInfinity(_baseCosts[(int)TravelDirection.Up, x, y])) mask |= 1;
                if (!float.IsPositiveInfinity(_baseCosts[(int)TravelDirection.Left, x, y])) mask |= 2;
                if (!float.IsPositiveInfinity(_baseCosts[(int)TravelDirection.Right, x, y])) mask |= 4;
                if (!float.IsPositiveInfinity(_baseCosts[(int)TravelDirection.Down, x, y])) mask |= 8;

                var part = Ship.Parts[x + _bounds.X, y + _bounds.Y, PartRectType.Physical];
                if (part == null || part.Rules.CrewSpeedFactor.IsZero) {
                    mask |= 1 << 4;
                }

                switch (mask) {
                    case 0:
                        strbuf.Append('X');
                        break;
                    case 1:
                        strbuf.Append('╹');
                        break;
                    case 2:
                        strbuf.Append('╸');
                        break;
                    case 3:
                        strbuf.Append('┛');
                        break;
                    case 4:
                        strbuf.Append('╺');
                        break;
                    case 5:
                        strbuf.Append('┗');
                        break;
                    case 6:
                        strbuf.Append('━');
                        break;
                    case 7:
                        strbuf.Append('┻');
                        break;
                    case 8:
                        strbuf.Append('╻');
                        break;
                    case 9:
                        strbuf.Append('┃');
                        break;
                    case 10:
                        strbuf.Append('┓');
                        break;
                    case 11:
                        strbuf.Append('┫');
                        break;
                    case 12:
                        strbuf.Append('┏');
                        break;
                    case 13:
                        strbuf.Append('┣');
                        break;
                    case 14:
                        strbuf.Append('┳');
                        break;
                    case 15:
                        strbuf.Append('╋');
                        break;
                    case 16:
                        strbuf.Append('x');
                        break;
                    case 17:
                        strbuf.Append('╵');
                        break;
                    case 18:
                        strbuf.Append('╴');
                        break;
                    case 19:
                        strbuf.Append('┘');
                        break;
                    case 20:
                        strbuf.Append('╶');
                        break;
                    case 21:
                        strbuf.Append('└');
                        break;
                    case 22:
                        strbuf.Append('─');
                        break;
                    case 23:
                        strbuf.Append('┴');
                        break;
                    case 24:
                        strbuf.Append('╷');
                        break;
                    case 25:
                        strbuf.Append('│');
                        break;
                    case 26:
                        strbuf.Append('┐');
                        break;
                    case 27:
                        strbuf.Append('┤');
                        break;
                    case 28:
                        strbuf.Append('┌');
                        break;
                    case 29:
                        strbuf.Append('├');
                        break;
                    case 30:
                        strbuf.Append('┬');
                        break;
                    case 31:
                        strbuf.Append('┼');
                        break;
                    default:
                        strbuf.Append('?');
                        break;
                }
            }
            strbuf.AppendLine();
        }
        Logger.Log(strbuf.ToString());
    }

    /// <summary>
    /// Parts that crew cannot move through are never written into the grids.
    /// </summary>
    void OnPartAdded(Part part) {
        if (part.Rules.CrewSpeedFactor.IsNonZero) {
            UpdateCosts(part, part.PhysicalRect);
        }
    }

    /// <summary>
    /// Paths crossing the part are released and their lists returned to the pool. Then the part's
    /// cells and the edges leading into them are set to infinity. RemoveCosts does not grow the
    /// grids, so it relies on this part's earlier UpdateCosts having covered its rect.
    /// </summary>
    void OnPartRemoving(Part part) {
        if (part.Rules.CrewSpeedFactor.IsNonZero) {
            RemovePaths(part.PhysicalRect, releaseLists: true);
            RemoveCosts(part.PhysicalRect);
        }
    }

    /// <summary>
    /// Doors under construction are ignored. A door affects only the two cells it joins, and both
    /// must be covered by a part. UpdateCosts on each single cell also refreshes the neighbours'
    /// edges into it, so the crossing is recomputed in both directions.
    /// </summary>
    void OnDoorModified(Door door) {
        if (door.IsUnderConstruction) return;

        var existingPart = Ship.Parts[door.Location.Cell, PartRectType.Normal];
        var newPart = Ship.Parts[door.Location.OppositeCell, PartRectType.Normal];
        if (existingPart != null && newPart != null) {
            // Recompute the cells on both sides of the door after dropping the paths through them
            var existingPartRect = new IntRect(door.Location.Cell, IntVector2.One);
            var newPartRect = new IntRect(door.Location.OppositeCell, IntVector2.One);
            RemovePaths(existingPartRect, releaseLists: true);
            RemovePaths(newPartRect, releaseLists: true);
            UpdateCosts(existingPart, existingPartRect);
            UpdateCosts(newPart, newPartRect);
        }
    }

    /// <summary>
    /// Paths through the burning cell are released, but their emptied lists stay in the map. The
    /// cell's costs are then recomputed with the fire counted in the speed factors.
    /// </summary>
    void OnFireAdded(Fire fire) {
        IntRect cellRect = new(fire.Location, IntVector2.One);
        RemovePaths(cellRect, releaseLists: false);
        UpdateCosts(Ship.Parts[fire.Location, PartRectType.Normal], cellRect);
    }

    /// <summary>
    /// Recomputes the cell without fire and leaves registered paths in place.
    /// </summary>
    void OnFireRemoved(Fire fire) {
        var part = Ship.Parts[fire.Location, PartRectType.Normal];
        if (part != null) {
            IntRect cellRect = new(fire.Location, IntVector2.One);
            UpdateCosts(part, cellRect);
        }
    }

    /// <summary>
    /// Allocates the four grids on first use, or grows them when rect falls outside the bounds,
    /// copying old values at their new offset. Pathfinders are rebuilt in both cases. Example of
    /// first use: a rect with edges 10, 4, 14, 7 becomes bounds 5, -1, 19, 12, a 14 by 13 grid. The
    /// attributes tell the compiler that the grids are non-null afterwards.
    /// </summary>
    [MemberNotNull(nameof(_baseCosts))]
    [MemberNotNull(nameof(_baseCostsWithTraffic))]
    [MemberNotNull(nameof(_trafficCosts))]
    [MemberNotNull(nameof(_traffic))]
    void EnlargeToFit(IntRect rect) {
        if (_pathfinders is null || _baseCosts is null) {
            _bounds = IntRect.FromEdges(rect.Left - EXTEND_EDGE_BY, rect.Top - EXTEND_EDGE_BY, rect.Right + EXTEND_EDGE_BY, rect.Bottom + EXTEND_EDGE_BY);
            _baseCosts = new(4, _bounds.Width, _bounds.Height);
            _baseCostsWithTraffic = new(4, _bounds.Width, _bounds.Height);
            _trafficCosts = new(4, _bounds.Width, _bounds.Height);
            _traffic = new(4, _bounds.Width, _bounds.Height);
            _pathfinders = new ThreadLocal<AStarGridPathfinder>(CreatePathfinder, trackAllValues: true);
        } else if (!_bounds.Contains(rect)) {
            var oldRect = _bounds;
            _bounds = ExtendRect(oldRect, rect);

            // These offsets give the position of the old bounds inside the new ones. Example: if
            // Left moves from 5 to 0, xOffset is 5, so old raw column 0 lands at raw column 5.
            int xOffset = oldRect.X - _bounds.X;
            int yOffset = oldRect.Y - _bounds.Y;

            var newBaseCosts = new Fast3DArray<float>(4, _bounds.Width, _bounds.Height);
            var newBaseCostsWithTraffic = new Fast3DArray<float>(4, _bounds.Width, _bounds.Height);
            var newTrafficCosts = new Fast3DArray<float>(4, _bounds.Width, _bounds.Height);
            var newTraffic = new Fast3DArray<float>(4, _bounds.Width, _bounds.Height);

            for (int y = 0; y < oldRect.Height; y++) {
                int newY = y + yOffset;
                for (int x = 0; x < oldRect.Width; x++) {
                    int newX = x + xOffset;
                    newBaseCosts[0, newX, newY] = _baseCosts[0, x, y];
                    newBaseCosts[1, newX, newY] = _baseCosts[1, x, y];
                    newBaseCosts[2, newX, newY] = _baseCosts[2, x, y];
                    newBaseCosts[3, newX, newY] = _baseCosts[3, x, y];
                    newBaseCostsWithTraffic[0, newX, newY] = _baseCostsWithTraffic[0, x, y];
                    newBaseCostsWithTraffic[1, newX, newY] = _baseCostsWithTraffic[1, x, y];
                    newBaseCostsWithTraffic[2, newX, newY] = _baseCostsWithTraffic[2, x, y];
                    newBaseCostsWithTraffic[3, newX, newY] = _baseCostsWithTraffic[3, x, y];
                    newTrafficCosts[0, newX, newY] = _trafficCosts[0, x, y];
                    newTrafficCosts[1, newX, newY] = _trafficCosts[1, x, y];
                    newTrafficCosts[2, newX, newY] = _trafficCosts[2, x, y];
                    newTrafficCosts[3, newX, newY] = _trafficCosts[3, x, y];
                    newTraffic[0, newX, newY] = _traffic[0, x, y];
                    newTraffic[1, newX, newY] = _traffic[1, x, y];
                    newTraffic[2, newX, newY] = _traffic[2, x, y];
                    newTraffic[3, newX, newY] = _traffic[3, x, y];
                }
            }

            _baseCosts = newBaseCosts;
            _baseCostsWithTraffic = newBaseCostsWithTraffic;
            _trafficCosts = newTrafficCosts;
            _traffic = newTraffic;
            // Existing pathfinders hold the old array and offsets, so all are dropped and each
            // thread builds a new one on its next access.
            _pathfinders.Dispose();
            _pathfinders = new ThreadLocal<AStarGridPathfinder>(CreatePathfinder, trackAllValues: true);
        }
    }

    /// <summary>
    /// Moves only the edges that newRect passes, each to the margin beyond the new edge. Example: a
    /// current Right of 28 and a new Right of 31 give Right 36, and the other edges are kept.
    /// </summary>
    static IntRect ExtendRect(IntRect curRect, IntRect newRect) {
        if (newRect.Left < curRect.Left)     curRect.Left   = newRect.Left   - EXTEND_EDGE_BY;
        if (newRect.Top < curRect.Top)       curRect.Top    = newRect.Top    - EXTEND_EDGE_BY;
        if (newRect.Right > curRect.Right)   curRect.Right  = newRect.Right  + EXTEND_EDGE_BY;
        if (newRect.Bottom > curRect.Bottom) curRect.Bottom = newRect.Bottom + EXTEND_EDGE_BY;
        return curRect;
    }

    /// <summary>
    /// The raw offsets map world cells into the grid. StraightCost equals one step between two
    /// cells at the fastest crew speed factor: a factor of 2 gives 0.5, matching GetTravelCost's
    /// (0.5 + 0.5) / 2 for two such cells. The searches pass a grid to Reset before each run.
    /// </summary>
    AStarGridPathfinder CreatePathfinder() {
        return new AStarGridPathfinder(_baseCosts) {
            XOffset = -_bounds.X,
            YOffset = -_bounds.Y,
            CrossFactor = 0,
            StraightCost = 1 / Ship.Rules.FastestCrewSpeedFactor,
            EnableCaching = false,
        };
    }

    /// <summary>
    /// Grows the grids to cover rect plus a one-cell ring. Then, for each cell in rect, it
    /// recomputes every outgoing edge at traffic 0 and 1 along with its blended cost. A second pass
    /// rewrites the ring cells' edges leading into rect, since those also depend on part. Diagonal
    /// corner cells have no edge into rect and are left as they are.
    /// </summary>
    void UpdateCosts(Part part, IntRect rect) {
        EnlargeToFit(rect.Inflate(1, 1));

        for (int y = rect.Top; y < rect.Bottom; y++) {
            int rawY = y - _bounds.Y;
            for (int x = rect.Left; x < rect.Right; x++) {
                int rawX = x - _bounds.X;

                _baseCosts[(int)TravelDirection.Up, rawX, rawY] = GetTravelCost(part, x, y, TravelDirection.Up, 0);
                _baseCosts[(int)TravelDirection.Left, rawX, rawY] = GetTravelCost(part, x, y, TravelDirection.Left, 0);
                _baseCosts[(int)TravelDirection.Right, rawX, rawY] = GetTravelCost(part, x, y, TravelDirection.Right, 0);
                _baseCosts[(int)TravelDirection.Down, rawX, rawY] = GetTravelCost(part, x, y, TravelDirection.Down, 0);
                
                _baseCostsWithTraffic[(int)TravelDirection.Up, rawX, rawY] = GetTravelCost(part, x, y, TravelDirection.Up, 1);
                _baseCostsWithTraffic[(int)TravelDirection.Left, rawX, rawY] = GetTravelCost(part, x, y, TravelDirection.Left, 1);
                _baseCostsWithTraffic[(int)TravelDirection.Right, rawX, rawY] = GetTravelCost(part, x, y, TravelDirection.Right, 1);
                _baseCostsWithTraffic[(int)TravelDirection.Down, rawX, rawY] = GetTravelCost(part, x, y, TravelDirection.Down, 1);

                UpdateTrafficCost(rawX, rawY, TravelDirection.Up);
                UpdateTrafficCost(rawX, rawY, TravelDirection.Left);
                UpdateTrafficCost(rawX, rawY, TravelDirection.Right);
                UpdateTrafficCost(rawX, rawY, TravelDirection.Down);
            }
        }

        // These are the ring rows directly above and below rect.
        int topY = rect.Top;
        int bottomY = rect.Bottom - 1; // Subtract since it's pointing the last cell in the cost array, not after it
        int topRawY = topY - 1 - _bounds.Y;
        int bottomRawY = bottomY + 1 - _bounds.Y;

        for (int x = rect.Left; x < rect.Right; x++) {
            int rawX = x - _bounds.X;
            // This is the cost for the cell above to step Down into the top row, computed from the
            // top-row cell looking Up.
            _baseCosts[(int)TravelDirection.Down, rawX, topRawY] = GetReverseTravelCost(part, x, topY, TravelDirection.Up, 0);
            _baseCosts[(int)TravelDirection.Up, rawX, bottomRawY] = GetReverseTravelCost(part, x, bottomY, TravelDirection.Down, 0);

            _baseCostsWithTraffic[(int)TravelDirection.Down, rawX, topRawY] = GetReverseTravelCost(part, x, topY, TravelDirection.Up, 1);
            _baseCostsWithTraffic[(int)TravelDirection.Up, rawX, bottomRawY] = GetReverseTravelCost(part, x, bottomY, TravelDirection.Down, 1);

            // Passing Up refreshes the blended Down edge of the cell above, which matches the edge
            // just written.
            UpdateTrafficCost(rawX, topRawY, TravelDirection.Up);
            UpdateTrafficCost(rawX, bottomRawY, TravelDirection.Down);
        }

        // These are the ring columns directly to the left and right of rect.
        int leftX = rect.Left;
        int rightX = rect.Right - 1;
        int leftRawX = leftX - 1 - _bounds.X;
        int rightRawX = rightX + 1 - _bounds.X;
        for (int y = rect.Top; y < rect.Bottom; y++) {
            int rawY = y - _bounds.Y;
            _baseCosts[(int)TravelDirection.Right, leftRawX, rawY] = GetReverseTravelCost(part, leftX, y, TravelDirection.Left, 0);
            _baseCosts[(int)TravelDirection.Left, rightRawX, rawY] = GetReverseTravelCost(part, rightX, y, TravelDirection.Right, 0);

            _baseCostsWithTraffic[(int)TravelDirection.Right, leftRawX, rawY] = GetReverseTravelCost(part, leftX, y, TravelDirection.Left, 1);
            _baseCostsWithTraffic[(int)TravelDirection.Left, rightRawX, rawY] = GetReverseTravelCost(part, rightX, y, TravelDirection.Right, 1);

            UpdateTrafficCost(leftRawX, rawY, TravelDirection.Left);
            UpdateTrafficCost(rightRawX, rawY, TravelDirection.Right);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float GetTravelCost(Part fromPart, int fromX, int fromY, TravelDirection dir, float traffic) {
        return GetTravelCost(fromPart, new IntVector2(fromX, fromY), dir, traffic);
    }

    /// <summary>
    /// Gives the cost of leaving fromCell in dir. It is infinite if fromPart blocks that exit, if
    /// no physical part lies beyond, if the target blocks entry from the opposite side, or if
    /// fromPart is walled against the target. Otherwise it is the mean of the reciprocal speed
    /// factors of both cells, each taking traffic, direction and any fire at that cell. Example:
    /// factors 1 and 0.5 give (1 + 2) / 2 = 1.5.
    /// </summary>
    private float GetTravelCost(Part fromPart, IntVector2 fromCell, TravelDirection dir, float traffic) {
        if (fromPart.IsTravelBlocked(fromCell, dir)) return float.PositiveInfinity;
        var targetCell = fromCell.AtDirection(dir);
        var toPart = Ship.Parts[targetCell, PartRectType.Physical];

        if (toPart != null && !toPart.IsTravelBlocked(targetCell, dir.Opposite()) && !fromPart.IsWalledAgainst(toPart, targetCell)) {
            float fromCrewSpeed = 1 / fromPart.GetCrewSpeedFactor(traffic, dir, Ship.Fires.HasFireAt(fromCell));
            float toCrewSpeed = 1 / toPart.GetCrewSpeedFactor(traffic, dir, Ship.Fires.HasFireAt(targetCell));
            return (fromCrewSpeed + toCrewSpeed) / 2;
        } else {
            return float.PositiveInfinity;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float GetReverseTravelCost(Part toPart, int toX, int toY, TravelDirection oppositeDir, float traffic) {
        return GetReverseTravelCost(toPart, new IntVector2(toX, toY), oppositeDir, traffic);
    }

    /// <summary>
    /// Computes the same edge as GetTravelCost, seen from its destination: the neighbour at
    /// oppositeDir steps in oppositeDir.Opposite() into toCell. The checks and formula mirror
    /// GetTravelCost, except that the wall test is asked of toPart.
    /// </summary>
    private float GetReverseTravelCost(Part toPart, IntVector2 toCell, TravelDirection oppositeDir, float traffic) {
        if (toPart.IsTravelBlocked(toCell, oppositeDir)) return float.PositiveInfinity;
        var fromCell = toCell.AtDirection(oppositeDir);
        var fromPart = Ship.Parts[fromCell, PartRectType.Physical];

        if (fromPart != null && !fromPart.IsTravelBlocked(fromCell, oppositeDir.Opposite()) && !toPart.IsWalledAgainst(fromPart, fromCell)) {
            float fromCrewSpeed = 1 / fromPart.GetCrewSpeedFactor(traffic, oppositeDir.Opposite(), Ship.Fires.HasFireAt(fromCell));
            float toCrewSpeed = 1 / toPart.GetCrewSpeedFactor(traffic, oppositeDir.Opposite(), Ship.Fires.HasFireAt(toCell));
            return (fromCrewSpeed + toCrewSpeed) / 2;
        } else {
            return float.PositiveInfinity;
        }
    }

    /// <summary>
    /// Sets every outgoing edge in rect, and the ring cells' edges into rect, to infinity in all
    /// three cost layers, while _traffic is kept. Both rect and its ring must already lie inside
    /// the bounds.
    /// </summary>
    void RemoveCosts(IntRect rect) {
        for (int y = rect.Top; y < rect.Bottom; y++) {
            int rawY = y - _bounds.Y;
            for (int x = rect.Left; x < rect.Right; x++) {
                int rawX = x - _bounds.X;

                _baseCosts[0, rawX, rawY] = float.PositiveInfinity;
                _baseCosts[1, rawX, rawY] = float.PositiveInfinity;
                _baseCosts[2, rawX, rawY] = float.PositiveInfinity;
                _baseCosts[3, rawX, rawY] = float.PositiveInfinity;

                _baseCostsWithTraffic[0, rawX, rawY] = float.PositiveInfinity;
                _baseCostsWithTraffic[1, rawX, rawY] = float.PositiveInfinity;
                _baseCostsWithTraffic[2, rawX, rawY] = float.PositiveInfinity;
                _baseCostsWithTraffic[3, rawX, rawY] = float.PositiveInfinity;

                _trafficCosts[0, rawX, rawY] = float.PositiveInfinity;
                _trafficCosts[1, rawX, rawY] = float.PositiveInfinity;
                _trafficCosts[2, rawX, rawY] = float.PositiveInfinity;
                _trafficCosts[3, rawX, rawY] = float.PositiveInfinity;
            }
        }

        // Unlike in UpdateCosts, these variables already hold the ring coordinates, one cell
        // outside rect.
        int topY = rect.Top - 1;
        int bottomY = rect.Bottom;
        int topRawY = topY - _bounds.Y;
        int bottomRawY = bottomY - _bounds.Y;

        for (int x = rect.Left; x < rect.Right; x++) {
            int rawX = x - _bounds.X;
            _baseCosts[(int)TravelDirection.Down, rawX, topRawY] = float.PositiveInfinity;
            _baseCosts[(int)TravelDirection.Up, rawX, bottomRawY] = float.PositiveInfinity;

            _baseCostsWithTraffic[(int)TravelDirection.Down, rawX, topRawY] = float.PositiveInfinity;
            _baseCostsWithTraffic[(int)TravelDirection.Up, rawX, bottomRawY] = float.PositiveInfinity;

            _trafficCosts[(int)TravelDirection.Down, rawX, topRawY] = float.PositiveInfinity;
            _trafficCosts[(int)TravelDirection.Up, rawX, bottomRawY] = float.PositiveInfinity;
        }

        int leftX = rect.Left - 1;
        int rightX = rect.Right;
        int leftRawX = leftX - _bounds.X;
        int rightRawX = rightX - _bounds.X;
        for (int y = rect.Top; y < rect.Bottom; y++) {
            int rawY = y - _bounds.Y;
            _baseCosts[(int)TravelDirection.Right, leftRawX, rawY] = float.PositiveInfinity;
            _baseCosts[(int)TravelDirection.Left, rightRawX, rawY] = float.PositiveInfinity;

            _baseCostsWithTraffic[(int)TravelDirection.Right, leftRawX, rawY] = float.PositiveInfinity;
            _baseCostsWithTraffic[(int)TravelDirection.Left, rightRawX, rawY] = float.PositiveInfinity;

            _trafficCosts[(int)TravelDirection.Right, leftRawX, rawY] = float.PositiveInfinity;
            _trafficCosts[(int)TravelDirection.Left, rightRawX, rawY] = float.PositiveInfinity;
        }
    }

    /// <summary>
    /// Each cell's list is copied before releasing, because ReleasePath removes from that list and
    /// may dispose it. A released path leaves every cell's list, so later cells of rect no longer
    /// see it.
    /// </summary>
    void RemovePaths(IntRect rect, bool releaseLists) {
        using var removedPaths = TempList<CrewPath>.Alloc();

        foreach (IntVector2 cell in rect) {
            if (_pathsByCell.TryGetValue(cell, out var pathList)) {
                removedPaths.AddRange(pathList);
                foreach (CrewPath path in removedPaths) {
                    ReleasePath(path, releaseLists);
                }
                removedPaths.Clear();
            }
        }
    }

    /// <summary>
    /// Refreshes the blended cost of the edge opposite dir at a raw cell, weighted by _traffic[dir]
    /// there. Example: dir Up updates the Down edge using the Up traffic. A weight of 0 gives the
    /// base cost and 1 gives the full-traffic cost. A NaN result is stored as infinity, so the edge
    /// reads as blocked.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void UpdateTrafficCost(int rawX, int rawY, TravelDirection dir) {
        int rotatedDir = (int)dir.Opposite();

        // We have to use Lerp instead of just returning the traffic cost if there's no traffic,
        // because the base costs of grid path cells are lowered when there's traffic.
        float newCost = Mathx.Lerp(_baseCosts[rotatedDir, rawX, rawY], _baseCostsWithTraffic[rotatedDir, rawX, rawY], _traffic[(int)dir, rawX, rawY]);
        _trafficCosts[rotatedDir, rawX, rawY] = float.IsNaN(newCost) ? float.PositiveInfinity : newCost;
    }

    /// <summary>
    /// For origin cells with an override, wall rules against the four physical neighbours decide
    /// which neighbours are returned, and the stored costs are ignored. Other cells read the base
    /// grid and yield each direction with a finite cost. Y grows downward here, so Up is Y - 1.
    /// </summary>
    IEnumerable<IntVector2> GetAdjacentPassableCells(IntVector2 cell, PartRules? overrideCellType = null) {
        if (overrideCellType is { }) { // Should only happen for cells of the origin in BreadthFirstPassabilitySearch
            var left  = new IntVector2(cell.X - 1, cell.Y);
            var right = new IntVector2(cell.X + 1, cell.Y);
            var up    = new IntVector2(cell.X    , cell.Y - 1);
            var down  = new IntVector2(cell.X    , cell.Y + 1);

            var leftPart = Ship.Parts[left, PartRectType.Physical];
            var rightPart = Ship.Parts[right, PartRectType.Physical];
            var upPart = Ship.Parts[up, PartRectType.Physical];
            var downPart = Ship.Parts[down, PartRectType.Physical];

            if (leftPart != null && !leftPart.IsWalledAgainst(overrideCellType, cell)) {
                yield return left;
            }
            if (rightPart != null && !rightPart.IsWalledAgainst(overrideCellType, cell)) {
                yield return right;
            }
            if (upPart != null && !upPart.IsWalledAgainst(overrideCellType, cell)) {
                yield return up;
            }
            if (downPart != null && !downPart.IsWalledAgainst(overrideCellType, cell)) {
                yield return down;
            }
        } else {
            int rawX = cell.X - _bounds.X, rawY = cell.Y - _bounds.Y;

            float upCost    = _baseCosts[(int)TravelDirection.Up   , rawX, rawY];
            float leftCost  = _baseCosts[(int)TravelDirection.Left , rawX, rawY];
            float rightCost = _baseCosts[(int)TravelDirection.Right, rawX, rawY];
            float downCost  = _baseCosts[(int)TravelDirection.Down , rawX, rawY];

            if (!float.IsPositiveInfinity(upCost   ))    yield return new IntVector2(cell.X    , cell.Y - 1);
            if (!float.IsPositiveInfinity(leftCost ))    yield return new IntVector2(cell.X - 1, cell.Y);
            if (!float.IsPositiveInfinity(rightCost))    yield return new IntVector2(cell.X + 1, cell.Y);
            if (!float.IsPositiveInfinity(downCost ))    yield return new IntVector2(cell.X    , cell.Y + 1);
        }
    }
}
