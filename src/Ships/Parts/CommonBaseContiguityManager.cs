#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;

#endregion

namespace Garvetix.Ships.Parts;

/// <summary>
///     Tracks how parts are connected to one another.
/// </summary>
internal abstract class CommonBaseContiguityManager<TPart> : PermanentShipComponent, IEnumerable<ContiguousPartsSet<TPart>>
    where TPart : CommonBasePart
{
    /// <summary>
    ///     Width and Height for the maximum smallest bounds of a contiguous parts set.
    ///     This will basically prevent any set from forming that is too wide or too tall.
    /// </summary>
    private const int IDEAL_SET_WIDTH = 10,
        IDEAL_SET_HEIGHT = 10;

    private readonly List<TPart> _partsNeedingSets = new List<TPart>();
    private readonly List<ContiguousPartsSet<TPart>> _contiguitySets = new List<ContiguousPartsSet<TPart>>();
    private readonly Dictionary<TPart, ContiguousPartsSet<TPart>> _setsByPart =
        new Dictionary<TPart, ContiguousPartsSet<TPart>>();

    private readonly CommonBasePartsManager<TPart> _partsManager;

    private Dictionary<IntVector2, TPart> _simulatedAddedParts;
    private HashSet<TPart> _simulatedRemovedParts;

    /// <summary>
    ///     Whether or not anything happened that might affect the current value of <see cref="IsContiguous" /> since the
    ///     last time it was updated via <see cref="UpdateContiguity" />.
    /// </summary>
    private bool _checkContiguity;

    /// <summary>
    /// The number of contiguous parts sets currently being managed.
    /// </summary>
    public int SetCount => _contiguitySets.Count;

    /// <summary>
    ///     Parts that are not contiguous with the origin.
    /// </summary>
    public IEnumerable<TPart> DiscontiguousParts
    {
        get {
            return _contiguitySets
                 .Where(s => s.ContiguityNumber != OriginContiguityNumber)
                 .SelectMany(s => s);
        }
    }

    public bool IsContiguous { get; private set; } = true;
    public int OriginContiguityNumber { get; private set; }

    protected CommonBaseContiguityManager(Ship ship, CommonBasePartsManager<TPart> partsManager) : base(ship)
    {
        if (partsManager == null)
            throw new ArgumentNullException(nameof(partsManager));

        _partsManager = partsManager;
        // Real part changes flow through the same handlers that the simulation methods call.
        _partsManager.PartAdded += OnPartAdded;
        _partsManager.PartRemoving += OnPartRemoving;
    }

    /// <summary>
    ///     Gets the set of parts that <paramref name="part" /> is in.
    /// </summary>
    public ContiguousPartsSet<TPart> GetSet(TPart part)
    {
        if (part == null)
            throw new ArgumentNullException(nameof(part));

        _setsByPart.TryGetValue(part, out var set);
        return set;
    }

    /// <summary>
    ///     Enumerate every <see cref="ContiguousPartsSet{TPart}" /> that is currently being managed.
    /// </summary>
    public IEnumerable<ContiguousPartsSet<TPart>> GetAllSets()
    {
        foreach (var set in _contiguitySets)
            yield return set;
    }

    /// <summary>
    ///     Returns <c>true</c> if <paramref name="part" /> is contiguous with the origin point.
    /// </summary>
    public bool IsPartContiguous(TPart part)
    {
        // A part without a set, such as one still waiting for an update, is treated as contiguous.
        if (!_setsByPart.TryGetValue(part, out var set))
            return true;

        // An unknown state (null) is also treated as contiguous.
        return set.IsContiguous ?? true;
    }

    /// <summary>
    ///     Updates the contiguity information for all <see cref="ContiguousPartsSet{TPart}" />s associated with this
    ///     manager.
    /// </summary>
    public void UpdateContiguity()
    {
        // Does nothing unless a part change or a simulation has flagged the state as stale since
        // the last run.
        if (!_checkContiguity)
            return;

        _checkContiguity = false;
        // Pending parts must receive sets before the flood so that every part is counted.
        ProcessPartsNeedingSets();
        IsContiguous = true;

        using var setsLeft = TempQueue<ContiguousPartsSet<TPart>>.Alloc();
        using var nextSets = TempQueue<ContiguousPartsSet<TPart>>.Alloc();
        using var seenSets = TempHashSet<ContiguousPartsSet<TPart>>.Alloc();
        foreach (var set in _contiguitySets)
            setsLeft.Enqueue(set);

        int nextContiguityNum = 0;
        // Breadth-first flood over set adjacency that gives every connected group of sets its own
        // contiguity number, counting up from 0 in the order of the first unseen set in the list.
        // Any group after the first means the ship is split.
        while (setsLeft.Count > 0) {
            var set = setsLeft.Dequeue();
            // Sets already numbered by an earlier flood are skipped. If the queue runs dry, every
            // set has been numbered.
            while (set != null && seenSets.Contains(set))
                set = setsLeft.Count > 0 ? setsLeft.Dequeue() : null;

            if (set == null)
                break;

            nextSets.Enqueue(set);
            if (nextContiguityNum > 0)
                IsContiguous = false;

            while (nextSets.Count > 0) {
                var nextSet = nextSets.Dequeue();
                // A set can be queued more than once before it is visited, so numbering happens
                // only on its first dequeue.
                if (seenSets.Add(nextSet)) {
                    ((IContiguousPartsSetMembers)nextSet).SetContiguityNumber(nextContiguityNum);
                    foreach (var adjacentSet in nextSet.AdjacentSets) {
                        if (seenSets.Contains(adjacentSet)) continue;
                        nextSets.Enqueue(adjacentSet);
                    }
                }
            }

            nextContiguityNum = nextContiguityNum + 1;
        }

        // With a single group, every set carries number 0, so that group is the origin without
        // scoring.
        if (IsContiguous) {
            OriginContiguityNumber = 0;
        }
        else {
            using var amountOfParts = TempDictionary<int, (int amt, int maxPriority)>.Alloc();
            int totalMaxPriority = 0;
            foreach (var set in _contiguitySets) {
                amountOfParts.TryGetValue(set.ContiguityNumber, out var pair);
                pair.amt += set.TotalArea;
                pair.maxPriority = Mathx.Max(pair.maxPriority, set.ContiguityOriginPriority);
                totalMaxPriority = Mathx.Max(totalMaxPriority, set.ContiguityOriginPriority);
                amountOfParts[set.ContiguityNumber] = pair;
            }
                
            int contiguityNumWithMostParts = -1;
            // Starts at int.MinValue so that the first group that passes the priority filter is
            // always taken, even with zero area.
            int maxPartCount = int.MinValue;
            foreach (var (contiguityNum, (partCount, maxPriority)) in amountOfParts) {
                if (maxPriority < totalMaxPriority)
                    continue;
                // Only groups that hold a set with the highest origin priority anywhere on the
                // ship can win. Among those, the group with the largest total area wins, and a tie
                // goes to the lower contiguity number. For example, groups 0 and 1 with areas 12
                // and 30 at equal top priority give origin number 1.
                if (partCount > maxPartCount || (partCount == maxPartCount && contiguityNum < contiguityNumWithMostParts)) {
                    contiguityNumWithMostParts = contiguityNum;
                    maxPartCount = partCount;
                }
            }
            OriginContiguityNumber = contiguityNumWithMostParts;
        }

        // Runs after the origin number is settled so that every set's flag agrees with the final
        // origin.
        for (int i = 0; i < _contiguitySets.Count; i++) {
            var set = _contiguitySets[i];
            ((IContiguousPartsSetMembers)set).SetIsContiguous(set.ContiguityNumber == OriginContiguityNumber, _partsManager);
        }
    }

    public IEnumerator<ContiguousPartsSet<TPart>> GetEnumerator()
    {
        return _contiguitySets.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    ///     Enumerate all of the parts contiguous with the part at <paramref name="searchOrigin" />.
    ///     If there is no part at <paramref name="searchOrigin" /> then the returned enumerator will return
    ///     no values.
    /// </summary>
    /// <param name="searchOrigin">
    ///     The point to search from. Must be contained by the physical rectangle of a part.
    /// </param>
    /// <param name="maxSearchIterations">At maximum this many adjacent sets will be searched.</param>
    /// <returns>An iterator over parts contiguous with <paramref name="searchOrigin" />.</returns>
    public IEnumerable<TPart> SearchPartsFrom(IntVector2 searchOrigin, int maxSearchIterations = int.MaxValue)
    {
        var part = _partsManager[searchOrigin, PartRectType.Physical];
        if (part == null)
            return Enumerable.Empty<TPart>();
        return SearchPartsFrom(part, maxSearchIterations);
    }

    /// <summary>
    ///     Enumerate all of the parts contiguous with <paramref name="searchOrigin" />.
    ///     If <paramref name="searchOrigin" /> is not in any set then the returned enumerator will return
    ///     no values.
    /// </summary>
    /// <param name="searchOrigin">The part to search from. Must not be null.</param>
    /// <param name="maxSearchIterations">At maximum this many adjacent sets will be searched.</param>
    /// <returns>An iterator over parts contiguous with <paramref name="searchOrigin" />.</returns>
    public IEnumerable<TPart> SearchPartsFrom(TPart searchOrigin, int maxSearchIterations = int.MaxValue)
    {
        if (searchOrigin == null)
            throw new ArgumentNullException(nameof(searchOrigin));
        if (!_setsByPart.TryGetValue(searchOrigin, out var set))
            return Enumerable.Empty<TPart>();
        return SearchPartsFrom(set, maxSearchIterations);
    }

    /// <summary>
    ///     Enumerate all of the parts contiguous with <paramref name="searchOrigin" />.
    /// </summary>
    /// <param name="searchOrigin">
    ///     The parts set to start searching from. Must not be part of a different ship as
    ///     <see cref="Ship" />.
    /// </param>
    /// <param name="maxSearchIterations">At maximum this many adjacent sets will be searched.</param>
    /// <returns>An iterator over parts contiguous with <paramref name="searchOrigin" />.</returns>
    public IEnumerable<TPart> SearchPartsFrom(ContiguousPartsSet<TPart> searchOrigin,
        int maxSearchIterations = int.MaxValue)
    {
        foreach (var set in SearchSetsFrom(searchOrigin, maxSearchIterations))
        {
            foreach (var part in set)
                yield return part;
        }
    }

    /// <summary>
    ///     Enumerate all of the sets of parts contiguous with the part at <paramref name="searchOrigin" />.
    ///     If there is no part at <paramref name="searchOrigin" /> then the returned enumerator will return
    ///     no values.
    /// </summary>
    /// <param name="searchOrigin">
    ///     The point to search from. Must be contained by the physical rectangle of a part.
    /// </param>
    /// <param name="maxSearchIterations">At maximum this many adjacent sets will be searched.</param>
    /// <returns>An iterator over the sets of parts contiguous with <paramref name="searchOrigin" />.</returns>
    public IEnumerable<ContiguousPartsSet<TPart>> SearchSetsFrom(IntVector2 searchOrigin,
        int maxSearchIterations = int.MaxValue)
    {
        var part = _partsManager[searchOrigin, PartRectType.Physical];
        if (part == null)
            return Enumerable.Empty<ContiguousPartsSet<TPart>>();
        return SearchSetsFrom(part, maxSearchIterations);
    }

    /// <summary>
    ///     Enumerate all of the sets of parts contiguous with <paramref name="searchOrigin" />.
    ///     If <paramref name="searchOrigin" /> is not in any set then the returned enumerator will return
    ///     no values.
    /// </summary>
    /// <param name="searchOrigin">The part to search from. Must not be null.</param>
    /// <param name="maxSearchIterations">At maximum this many adjacent sets will be searched.</param>
    /// <returns>An iterator over the sets of parts contiguous with <paramref name="searchOrigin" />.</returns>
    public IEnumerable<ContiguousPartsSet<TPart>> SearchSetsFrom(TPart searchOrigin,
        int maxSearchIterations = int.MaxValue)
    {
        if (searchOrigin == null)
            throw new ArgumentNullException(nameof(searchOrigin));
        if (!_setsByPart.TryGetValue(searchOrigin, out var set))
            return Enumerable.Empty<ContiguousPartsSet<TPart>>();
        return SearchSetsFrom(set, maxSearchIterations);
    }

    /// <summary>
    ///     Enumerate all of the sets of parts contiguous with <paramref name="searchOrigin" />,
    ///     starting with <paramref name="searchOrigin" /> itself.
    /// </summary>
    /// <param name="searchOrigin">The parts set to start searching from. Must not be null.</param>
    /// <param name="maxSearchIterations">At maximum this many adjacent sets will be searched.</param>
    /// <returns>An iterator over the sets of parts contiguous with <paramref name="searchOrigin" />.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="searchOrigin" /> is null.</exception>
    public IEnumerable<ContiguousPartsSet<TPart>> SearchSetsFrom(ContiguousPartsSet<TPart> searchOrigin,
        int maxSearchIterations = int.MaxValue)
    {
        if (searchOrigin == null)
            throw new ArgumentNullException(nameof(searchOrigin));

        // Sets are marked seen when they are queued, so each set is yielded at most once.
        var tempSetsHash = new HashSet<ContiguousPartsSet<TPart>>();
        tempSetsHash.Add(searchOrigin);
        var tempSetsQueue = new Queue<ContiguousPartsSet<TPart>>();
        tempSetsQueue.Enqueue(searchOrigin);
        // The limit counts sets that are yielded, not parts. A limit of 0 yields nothing.
        while (tempSetsQueue.Count > 0 && maxSearchIterations > 0)
        {
            var set = tempSetsQueue.Dequeue();
            yield return set;
            foreach (var adjSet in set.AdjacentSets)
            {
                if (!tempSetsHash.Contains(adjSet))
                {
                    tempSetsHash.Add(adjSet);
                    tempSetsQueue.Enqueue(adjSet);
                }
            }

            maxSearchIterations--;
        }
    }

    /// <summary>
    ///     Pretends that <paramref name="part" /> has been added to the ship.
    ///     Must eventually be balanced with a call to <see cref="UndoSimulateAddPart" />.
    /// </summary>
    /// <param name="part">The part to simulate adding.</param>
    public void SimulateAddPart(TPart part)
    {
        if (part == null)
            throw new ArgumentNullException(nameof(part));

        // Cells of simulated parts are looked up here when neighbours are gathered, so a simulated
        // part can join sets even though the parts manager does not hold it. Adding two simulated
        // parts that share a cell throws, because Dictionary.Add rejects duplicate keys.
        if (_simulatedAddedParts == null)
            _simulatedAddedParts = new Dictionary<IntVector2, TPart>();

        var physicalRect = part.PhysicalRect;
        for (int top = physicalRect.Top; top < physicalRect.Bottom; top++)
        for (int left = physicalRect.Left; left < physicalRect.Right; left++)
            _simulatedAddedParts.Add(new IntVector2(left, top), part);
        OnPartAdded(part);
    }

    /// <summary>
    ///     Removes the effect of a call to <see cref="SimulateAddPart" />.
    /// </summary>
    /// <param name="part">The same part instance given to <see cref="SimulateAddPart" />.</param>
    public void UndoSimulateAddPart(TPart part)
    {
        if (part == null)
            throw new ArgumentNullException(nameof(part));

        var physicalRect = part.PhysicalRect;
        for (int top = physicalRect.Top; top < physicalRect.Bottom; top++)
        {
            for (int left = physicalRect.Left; left < physicalRect.Right; left++)
            {
                var intVector2 = new IntVector2(left, top);
                _simulatedAddedParts.Remove(intVector2);
            }
        }

        OnPartRemoving(part);
    }

    /// <summary>
    ///     Pretends that <paramref name="part" /> has been removed from the ship.
    ///     Must eventually be balanced with a call to <see cref="UndoSimulateRemovePart" />.
    /// </summary>
    /// <param name="part">The part to simulate removing.</param>
    public void SimulateRemovePart(TPart part)
    {
        if (part == null)
            throw new ArgumentNullException(nameof(part));

        if (_simulatedRemovedParts == null)
            _simulatedRemovedParts = new HashSet<TPart>();

        // Parts in this set are ignored as neighbours while sets are rebuilt, even though the
        // parts manager still returns them.
        _simulatedRemovedParts.Add(part);
        OnPartRemoving(part);
    }

    /// <summary>
    ///     Removes the effect of a call to <see cref="SimulateRemovePart" />.
    /// </summary>
    /// <param name="part">The same part instance given to <see cref="SimulateRemovePart" />.</param>
    public void UndoSimulateRemovePart(TPart part)
    {
        if (part == null)
            throw new ArgumentNullException(nameof(part));

        _simulatedRemovedParts.Remove(part);
        OnPartAdded(part);
    }

    /// <summary>
    ///     Returns whether or not everything would still be contiguous if <paramref name="part" /> was removed from the ship.
    /// </summary>
    /// <param name="part">The part to test.</param>
    /// <returns>
    ///     <c>true</c> if the ship would still be contiguous without <paramref name="part" />; otherwise <c>false</c>.
    /// </returns>
    public bool WillRemainContiguousIfRemoved(TPart part)
    {
        if (part == null)
            throw new ArgumentNullException(nameof(part));
        // The local check can only confirm that the ship stays contiguous. When it fails, the full
        // answer comes from simulating the removal and running a complete update.
        if (SetPartsCanBeRemoved(part))
            return true;
        // These steps must stay in this order and always be undone, because the simulation changes
        // the real sets. The undo leaves _checkContiguity set, so the next update recomputes the
        // real state.
        SimulateRemovePart(part);
        UpdateContiguity();
        bool result = IsContiguous;
        UndoSimulateRemovePart(part);
        return result;
    }

    protected virtual void OnPartAdded(TPart part)
    {
        _partsNeedingSets.Add(part);

        _checkContiguity = true;
    }

    protected virtual void OnPartRemoving(TPart part)
    {
        // Removing one part breaks up its whole set. The other members go back into the pending
        // list to be regrouped on the next update, because the set may no longer be connected
        // without this part.
        if (_setsByPart.TryGetValue(part, out var set))
        {
            foreach (var p in set)
            {
                _setsByPart.Remove(p);
                if (p != part)
                    _partsNeedingSets.Add(p);
            }

            // Unlink the dropped set from its neighbours before discarding it so that no stale
            // adjacency stays behind.
            foreach (var adjacent in set.AdjacentSets)
                ((IContiguousPartsSetMembers)adjacent).RemoveAdjacentSet(set);
            _contiguitySets.Remove(set);
            ((IContiguousPartsSetMembers)set).ClearParts();
        }
        else
        {
            // The part was added but never given a set, so only its pending entry needs to go.
            _partsNeedingSets.Remove(part);
        }

        _checkContiguity = true;
    }

    /// <summary>
    /// Forces the contiguous state and cancels any pending check. Sets and their flags are left
    /// untouched.
    /// </summary>
    protected void MarkAsContiguous()
    {
        IsContiguous = true;
        _checkContiguity = false;
    }

    private void ProcessPartsNeedingSets()
    {
        foreach (var part in _partsNeedingSets)
        {
            using var targetSets = TempHashSet<ContiguousPartsSet<TPart>>.Alloc();
            var allowedAdjacency = part.Rules.AllowedContiguity.RotateFlip(part.Rotation, part.FlipX);
            foreach (var (adjPos, adjacencyFlag) in part.GetAdjacentCellsWithAdjacency(PartRectType.Physical, allowedAdjacency))
            {
                var adjacentPart = _partsManager[adjPos, PartRectType.Physical];
                // Make sure this adjacent part is not 'virtually' removed.
                if (adjacentPart != null && _simulatedRemovedParts != null && _simulatedRemovedParts.Contains(adjacentPart))
                    adjacentPart = null;
                // Use the adjacent part if it exists, or else a part that is virtually added there.
                if (adjacentPart != null || (_simulatedAddedParts != null && _simulatedAddedParts.TryGetValue(adjPos, out adjacentPart)))
                {
                    // Rotating by two quarter turns (rotation + 2, wrapped to 0..3) gives the
                    // neighbour's allowed sides as seen from the opposite direction, so the
                    // bitwise AND below is non-zero only when both facing sides allow a
                    // connection.
                    var adjPartAdjacency = adjacentPart.Rules.AllowedContiguity.RotateFlip(Mathx.Wrap(adjacentPart.Rotation + 2, 4), adjacentPart.FlipX);
                    // See if these two parts can be contiguous first by just checking the adjacency flags.
                    if ((adjacencyFlag & adjPartAdjacency) != 0 && _setsByPart.TryGetValue(adjacentPart, out var adjacentSet))
                    {
                        targetSets.Add(adjacentSet);
                    }
                }
            }

            ContiguousPartsSet<TPart> bestSetToJoin = null;
            foreach (var set in targetSets)
            {
                var rect = part.PhysicalRect;

                // A set already at the ideal width (or height, below) cannot grow, so a part that
                // would stick out past its bounds on that axis starts or joins another set
                // instead. Sets that are still smaller may grow past the limit.
                if (set.Bounds.Width >= IDEAL_SET_WIDTH && (rect.Left < set.Bounds.Left || rect.Right > set.Bounds.Right))
                    continue;

                if (set.Bounds.Height >= IDEAL_SET_HEIGHT && (rect.Top < set.Bounds.Top || rect.Bottom > set.Bounds.Bottom))
                    continue;

                // Among eligible sets, the one with the fewest parts is picked so that sets stay
                // balanced in size.
                if (bestSetToJoin == null || set.Count < bestSetToJoin.Count)
                    bestSetToJoin = set;
            }

            if (bestSetToJoin == null)
            {
                // The contiguity number is a placeholder. UpdateContiguity renumbers every set
                // before it is read.
                bestSetToJoin = CreateSet(0 /* will get set later */, part);

                _contiguitySets.Add(bestSetToJoin);
            }
            else
            {
                ((IContiguousPartsSetMembers)bestSetToJoin).AddPart(part);
            }

            // Registered before the merge loop so that CombineSets, which rewrites entries for the
            // absorbed set's parts only, leaves this part mapped to the surviving set.
            _setsByPart.Add(part, bestSetToJoin);

            foreach (var otherSet in targetSets)
            {
                if (otherSet == bestSetToJoin)
                    continue;

                // Touching sets are merged only if the combined bounds still fit within 10 by 10.
                // Otherwise they stay separate and are linked as adjacent in both directions, so
                // that floods can cross between them.
                var combinedRect = IntRect.BoundRects(bestSetToJoin.Bounds, otherSet.Bounds);
                if (combinedRect.Width <= IDEAL_SET_WIDTH && combinedRect.Height <= IDEAL_SET_HEIGHT)
                {
                    CombineSets(bestSetToJoin, otherSet);
                }
                else
                {
                    ((IContiguousPartsSetMembers)otherSet).AddAdjacentSet(bestSetToJoin);
                    ((IContiguousPartsSetMembers)bestSetToJoin).AddAdjacentSet(otherSet);
                }
            }
        }

        // Cleared only after the loop because the list is being enumerated above.
        _partsNeedingSets.Clear();
    }

    private void CombineSets(ContiguousPartsSet<TPart> set1, ContiguousPartsSet<TPart> set2)
    {
        foreach (var part in set2)
        {
            ((IContiguousPartsSetMembers)set1).AddPart(part);
            _setsByPart[part] = set1;
        }

        ((IContiguousPartsSetMembers)set2).ClearParts();

        // The absorbed set's neighbours are moved over to the surviving set in both directions
        // before the absorbed set is dropped from the list.
        foreach (var adjSet in set2.AdjacentSets)
        {
            ((IContiguousPartsSetMembers)set1).AddAdjacentSet(adjSet);
            ((IContiguousPartsSetMembers)adjSet).AddAdjacentSet(set1);
            ((IContiguousPartsSetMembers)adjSet).RemoveAdjacentSet(set2);
        }

        _contiguitySets.Remove(set2);

        // The set we added into might no longer be contiguous, so reset it.
        ((IContiguousPartsSetMembers)set1).ResetIsContiguousToUnknown();
    }

    /// <summary>
    ///     Creates a new <see cref="ContiguousPartsSet{TPart}" /> that contains <paramref name="firstPart" />.
    /// </summary>
    /// <param name="contiguityNum">
    ///     The new set's <see cref="ContiguousPartsSet{TPart}.ContiguityNumber" />.
    /// </param>
    /// <param name="firstPart">
    ///     The new set will automatically include this part.
    /// </param>
    protected virtual ContiguousPartsSet<TPart> CreateSet(int contiguityNum, TPart firstPart)
    {
        return new(contiguityNum, firstPart);
    }

    /// <summary>
    /// Checks if the parts around the given part stay connected to one another without it,
    /// searching only close to the part.
    /// </summary>
    /// <param name="part">The part to check.</param>
    /// <returns>If the part can be removed without splitting its neighbours apart.</returns>
    private bool SetPartsCanBeRemoved(TPart part)
    {
        var partRect = part.PhysicalRect;
        // Any parts touching the ring one cell around the part count as its neighbours. The search
        // may move only one further cell out, so a path that loops around farther away is not
        // found and the result is false.
        var wantedRect = partRect.Inflate(1); // Within the bounds of this rect is enough similar parts for our purposes.
        var partSearchRect = partRect.Inflate(2); // Previous rect but expanded 1 more.

        // The queue takes parts closest to the neighbour ring first, so nearby paths are tried
        // first.
        using var toCheck = TempMinQueue<Part>.Alloc(Comparer<Part>.Create((p1, p2) =>
        {
            int dist1 = p1.PhysicalRect.ManhattanDistanceTo(wantedRect);
            int dist2 = p2.PhysicalRect.ManhattanDistanceTo(wantedRect);
            return dist1.CompareTo(dist2);
        }));
        using var needToCheck = TempHashSet<Part>.Alloc();
        using var alreadyChecked = TempHashSet<Part>.Alloc();
        foreach (var pos in wantedRect)
        {
            if (partRect.Contains(pos)) continue;
            Part japart = Ship.Parts[pos, PartRectType.Physical];
            if (japart == null) continue;

            // The first neighbour found seeds the search. Every other neighbour goes into the set
            // of parts the search must reach.
            if (alreadyChecked.Count == 0)
            {
                alreadyChecked.Add(japart);
                toCheck.Enqueue(japart);
            }
            else
            {
                if (!alreadyChecked.Contains(japart))
                {
                    needToCheck.Add(japart);
                }
            }
        }

        // Zero or one neighbour cannot be split apart by the removal.
        if (needToCheck.Count == 0)
            return true;

        while (toCheck.Count > 0)
        {
            var nextPart = toCheck.Dequeue();
            var adjCellsWithAdjacency = nextPart.PhysicalRect.GetAdjacentCellsWithAdjacency(nextPart.Rules.AllowedContiguity.RotateFlip(nextPart.Rotation, nextPart.FlipX));
            foreach (var (adjPos, adjCellType) in adjCellsWithAdjacency)
            {
                // Cells of the part being tested count as already gone, and cells outside the
                // search ring are never entered.
                if (partRect.Contains(adjPos) || !partSearchRect.Contains(adjPos)) continue;
                var adjPart = Ship.Parts[adjPos, PartRectType.Physical];
                if (adjPart == null) continue;

                var partInvAdj = adjPart.Rules.AllowedContiguity.RotateFlip(Mathx.Wrap(adjPart.Rotation + 2, 4), adjPart.FlipX);
                if ((adjCellType & partInvAdj) == 0) continue;
                if (alreadyChecked.Add(adjPart))
                {
                    // Success as soon as the last wanted neighbour is reached. Otherwise the part
                    // is searched onward.
                    if (needToCheck.Remove(adjPart) && needToCheck.Count == 0)
                    {
                        // All found, return true.
                        return true;
                    }
                    else
                    {
                        toCheck.Enqueue(adjPart);
                    }
                }
            }
        }

        // A couple stayed unconnected. Not 'good enough'.
        return false;
    }

    #region Nested Types

    public interface IContiguousPartsSetMembers
    {
        void AddPart(TPart part);

        void ClearParts();

        void AddAdjacentSet(ContiguousPartsSet<TPart> set);

        void RemoveAdjacentSet(ContiguousPartsSet<TPart> set);

        void SetContiguityNumber(int num);

        void SetIsContiguous(bool contiguous, CommonBasePartsManager<TPart> partsManager);

        void ResetIsContiguousToUnknown();
    }

    #endregion
}
