#nullable enable
using Halfling.Geometry;

namespace Garvetix.Ships.Crew.Pathing;

partial class PathManager {
    /// <summary>
    /// The shortest path from any cell of start to the nearest reachable cell of end, through the
    /// cell centres; null when end cannot be reached or no part has made the pathfinders yet. With
    /// useTraffic, cells that other crew are walking cost more.
    /// </summary>
    public CrewPath? FindPath(IntRect start, IntRect end, bool useTraffic) {
        if (_pathfinders == null) return null;
        var pathFinder = _pathfinders.Value;
        pathFinder.Reset(useTraffic ? _trafficCosts : _baseCosts);

        var path = CrewPath.Alloc();
        var gridPath = ((ICrewPathMembers)path).GetGridPathList();
        if (float.IsPositiveInfinity(pathFinder.FindShortestPath(start, end, gridPath))) {
            ((ICrewPathMembers)path).OnReleased();
            return null;
        }

        // The length is walked distance, not travel cost: crew speed factors and traffic only
        // choose the route.
        float length = 0;
        for (int i = 1; i < gridPath.Count; ++i) {
            length += gridPath[i - 1].DistanceTo(gridPath[i]);
        }
        ((ICrewPathMembers)path).SetLength(length);
        return path;
    }

    /// <summary>
    /// Spreads the amount over the steps of the path: each step adds its share to the traffic of
    /// the cell it enters, in the direction it enters by, which makes walking against it cost more.
    /// A negative amount takes back what an earlier call added.
    /// </summary>
    void AddPathTraffic(CrewPath path, float amount) {
        var gridPath = ((ICrewPathMembers)path).GetGridPathList();
        if (gridPath.Count < 2) return;
        float perStep = amount / (gridPath.Count - 1);

        for (int i = 1, count = gridPath.Count; i < count; ++i) {
            IntVector2 from = gridPath[i - 1], to = gridPath[i];
            var dir = to.Y < from.Y ? TravelDirection.Up
                : to.X < from.X ? TravelDirection.Left
                : to.X > from.X ? TravelDirection.Right
                : TravelDirection.Down;
            int rawX = to.X - _bounds.X, rawY = to.Y - _bounds.Y;
            _traffic[(int)dir, rawX, rawY] += perStep;
            UpdateTrafficCost(rawX, rawY, dir);
        }
    }
}
