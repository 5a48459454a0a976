using Garvetix.Ships.Parts;
using Halfling.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Garvetix.Ships.Crew.Pathing;

/// <summary>
/// A collection of adjacent <see cref="Part"/>s that crew can walk between.
/// A single collection of adjacent parts can form multiple sets and spans.
/// The collection is divided into multiple sets because some parts are immovable
/// (such as when an immovable part completely separates a moveable one).
/// </summary>
internal class ContiguousPathSet : IEnumerable<(Part, IntRect)>, PathContiguityManager.IContiguousPathSetMembers
{
    #region Properties
    public int Count { get { return _subParts.Count; } }

    public IReadOnlyList<ContiguousPathSet> AdjacentSets { get { return _adjacent; } }
    public int ContiguityNumber { get; private set; }
    public IntRect Bounds { get; private set; }
    public IReadOnlyList<ShipCrew> CrewPresent { get { return _crewPresent; } }
    #endregion
    #region Private Fields
    private readonly List<(Part, IntRect)> _subParts = new List<(Part, IntRect)>();
    private readonly List<ContiguousPathSet> _adjacent = new List<ContiguousPathSet>();

    private readonly List<ShipCrew> _crewPresent = new List<ShipCrew>();
    #endregion
    #region Constructors
    public ContiguousPathSet(int contiguityNum, Part firstPart, IntRect firstPartSubRect)
    {
        ContiguityNumber = contiguityNum;
        Bounds = firstPartSubRect;

        ((PathContiguityManager.IContiguousPathSetMembers)this).AddSubPart(firstPart, firstPartSubRect);
    }
    #endregion

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
    public IEnumerator<(Part, IntRect)> GetEnumerator()
    {
        return _subParts.GetEnumerator();
    }

    void PathContiguityManager.IContiguousPathSetMembers.AddSubPart(Part part, IntRect subRect)
    {
        if (part == null)
            throw new ArgumentNullException("part");

        _subParts.Add((part, subRect));

        var ourBounds = _subParts.Count == 1 ? subRect : Bounds;
        // Bounds starts as the first sub-rect, so growing it here only widens the union; no
        // sub-rect can lie outside it.
        Bounds = IntRect.BoundRects(ref ourBounds, ref subRect);

        // Add any crew present in the part to us
        if (part.CrewPresent != null)
        {
            for (int i = 0; i < part.CrewPresent.Count; ++i)
            {
                var crew = part.CrewPresent[i];
                var crewCell = crew.CurrentCell;
                // Only crew whose cell falls inside this sub-rect count, since a part can be split
                // across several sets.
                if (subRect.Contains(ref crewCell))
                    _crewPresent.Add(crew);
            }
        }

        // Listen for crew entering this part
        part.CrewEntered += OnCrewEntered;
        // Each added sub-part subscribes once, so a part added twice would fire these handlers
        // twice and could list the same crew twice.
        part.CrewLeft += OnCrewLeft;
    }
    void PathContiguityManager.IContiguousPathSetMembers.ClearSubParts()
    {
        // Stop listening for crew and remove any present crew
        foreach (var (part, _) in this)
        {
            // Unsubscribing must come before clearing the list, because the loop walks the
            // sub-parts being removed.
            part.CrewEntered -= OnCrewEntered;
            part.CrewLeft -= OnCrewLeft;
        }
        // The crew list is rebuilt only by later AddSubPart calls; until then CrewPresent is
        // empty.
        _crewPresent.Clear();

        _subParts.Clear();
    }

    bool PathContiguityManager.IContiguousPathSetMembers.AddAdjacentSet(ContiguousPathSet set)
    {
        if (set == null)
            throw new ArgumentNullException("set");

        // Duplicates are refused so the adjacency list stays a set; the return value tells the
        // caller whether anything changed.
        if (!_adjacent.Contains(set))
        {
            _adjacent.Add(set);
            return true;
        }
        return false;
    }
    void PathContiguityManager.IContiguousPathSetMembers.RemoveAdjacentSet(ContiguousPathSet set)
    {
        if (set == null)
            throw new ArgumentNullException("set");

        _adjacent.Remove(set);
    }
    void PathContiguityManager.IContiguousPathSetMembers.SetContiguityNumber(int num)
    {
        ContiguityNumber = num;
    }

    /// <summary>
    /// Every set sharing the part gets this event, so each checks that the crew's cell lies in its
    /// own span of the part.
    /// </summary>
    private void OnCrewEntered(ShipCrew c)
    {
        // Is this crew in this span? if so add it to our span.
        var spans = c.CurrentPart.ContiguousPathSets;
        for (int i = 0; i < spans.Count; ++i)
        {
            var (pathSet, bounds) = spans[i];
            if (pathSet == this)
            {
                var cell = c.CurrentCell; // this creates a copy, not a reference...
                if (bounds.Contains(ref cell))
                {
                    _crewPresent.Add(c);
                    // Return after the first match so a crew is added at most once per entry
                    // event.
                    return;
                }
            }
        }
    }
    private void OnCrewLeft(ShipCrew c)
    {
        // Remove is a no-op for crew that were never added because they stood in another set's
        // span.
        _crewPresent.Remove(c);
    }
}
