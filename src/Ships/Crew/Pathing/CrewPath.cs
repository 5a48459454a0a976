using Halfling.Geometry;
using Halfling.Pooling;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Garvetix.Ships.Crew.Pathing;

/// <summary>
/// Represents a path that crew walk along (animating the crew along the path).
/// One class represents both the grid path and metric path.
/// </summary>
internal class CrewPath : PathManager.ICrewPathMembers, IEnumerator<Vector2>
{
    // Will be null unless a final point is provided
    Vector2? _finalPoint;
    private int _nextIndex;

    #region Properties
    // The crew that is walking this path
    public ShipCrew? Crew { get; set; }

    object IEnumerator.Current { get { return Current; } }

    /// <summary>
    /// Gets the current position along the path that this <see cref="CrewPath"/> is at.
    /// </summary>
    public Vector2 Current { get; private set; }

    /// <summary>
    /// Gets the length of the full path represented by this <see cref="CrewPath"/>. 
    /// </summary>
    public float TotalLength { get; private set; }

    /// <summary>
    /// Gets the remaining length along this path for this <see cref="CrewPath"/> to reach its end.
    /// </summary>
    public float RemainingLength { get; private set; }
    #endregion

    // The part of the path the crew intends to walk
    private readonly List<IntVector2> _gridPath = new List<IntVector2>();

    #region Constructors
    /// <summary>
    /// The pool needs a factory because the constructor is private; callers go through Alloc.
    /// </summary>
    static CrewPath()
    {
        // Pool the metric path objects in this class
        ObjectPool<CrewPath>.Allocator = new Allocator<CrewPath>(() => new CrewPath());
    }
    private CrewPath()
    {
    }
    public static CrewPath Alloc()
    {
        return ObjectPool<CrewPath>.Alloc();
    }
    #endregion

    void IDisposable.Dispose()
    {
    }

    /// <summary>
    /// Steps to the next point: the centre of each cell of the grid path in turn, then the final
    /// point, if any. RemainingLength drops by the distance stepped.
    /// </summary>
    public bool MoveNext()
    {
        Vector2 next;
        if (_nextIndex < _gridPath.Count)
        {
            var cell = _gridPath[_nextIndex];
            next = new Vector2(cell.X + 0.5f, cell.Y + 0.5f);
        }
        else if (_nextIndex == _gridPath.Count && _finalPoint is { } finalPoint)
        {
            next = finalPoint;
        }
        else
        {
            return false;
        }
        if (_nextIndex > 0)
        {
            RemainingLength = Math.Max(RemainingLength - Current.DistanceTo(next), 0f);
        }
        _nextIndex++;
        Current = next;
        return true;
    }

    /// <summary>
    /// Reset keeps the path and its length so the same route can be walked again from the start.
    /// </summary>
    public void Reset()
    {
        Current = new Vector2();
        RemainingLength = TotalLength;
        _nextIndex = 0;
    }

    List<IntVector2> PathManager.ICrewPathMembers.GetGridPathList()
    {
        return _gridPath;
    }
    void PathManager.ICrewPathMembers.SetLength(float length)
    {
        this.TotalLength = length;
        this.RemainingLength = length;
    }
    /// <summary>
    /// Call only after the grid path is filled and SetLength has run, since this adds onto
    /// TotalLength and reads the last grid point.
    /// </summary>
    void PathManager.ICrewPathMembers.SetFinalPoint(Vector2? finalPoint)
    {
        this._finalPoint = finalPoint;

        if (finalPoint.HasValue)
        {
            var fp = finalPoint.GetValueOrDefault();
            // Include the distance between the last point in the grid path and the final point.
            var lastPathPoint = _gridPath[_gridPath.Count - 1];
            // For example, a last grid point at (3,4) and final point at (3,6) add 2 to the
            // length.
            this.TotalLength += fp.DistanceTo(lastPathPoint);

            // We didn't walk any of it yet
            this.RemainingLength = this.TotalLength;
        }
    }

    /// <summary>
    /// Everything is cleared before Recycle so a reused path carries over no crew, points or length
    /// from its last use.
    /// </summary>
    void PathManager.ICrewPathMembers.OnReleased()
    {
        _gridPath.Clear();
        _finalPoint = null;

        _nextIndex = 0;
        Crew = null;
        TotalLength = 0;

        ObjectPool<CrewPath>.Recycle(this);
    }
}
