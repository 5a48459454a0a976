/*
 * Groups the walkable areas of a ship's parts into contiguous path sets, links neighbouring sets,
 * and gives every connected group of sets a shared contiguity number. Part additions, part
 * removals and door changes queue sub-part rectangles in _subPartsNeedingSets and switch fixed
 * updating on. The next FixedUpdate calls UpdateContiguity, which first places the queued
 * sub-parts into sets, then floods through AdjacentSets to renumber the groups, and then switches
 * updating off again. The Search methods walk AdjacentSets breadth-first and report each set's hop
 * count from the origin as its iteration.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Ships.Crew.Pathing
{
    /// <summary>
    /// Subscribes to the ship's part and door events and registers itself with the ship's
    /// components, so its set data follows every layout change.
    /// </summary>
    internal class PathContiguityManager : PermanentShipComponent,
                                           IEnumerable<ContiguousPathSet>
    {
        #region Constants

        /// <summary>
        /// Size cap, in cells, for set bounds. Neighbouring sets merge only while their combined
        /// bounds fit within 10 by 10. A sub-part that would push a set already 10 wide or high
        /// past its bounds on that axis is not added to that set.
        /// </summary>
        public const int IDEAL_SET_WIDTH_HEIGHT = 10;

        #endregion

        #region Properties

        public int SetCount => _contiguitySets.Count;

        #endregion

        #region Fields

        /// <summary>
        /// A HashSet, so a sub-part queued by several events in one tick is processed once. It is
        /// cleared at the end of ProcessPartsNeedingSets.
        /// </summary>
        private readonly HashSet<(Part part, IntRect subPart)> _subPartsNeedingSets = new();
        private readonly HashSet<ContiguousPathSet> _contiguitySets = new();
        /// <summary>
        /// Starts at int.MinValue and is incremented once per connected group in UpdateContiguity.
        /// New sets are created with the current value and receive a fresh number in the next
        /// flood.
        /// </summary>
        private int _contiguityNum = int.MinValue;

        #endregion


        public PathContiguityManager(Ship ship)
            : base(ship)
        {
            // Running in the bucket before crew pathfinding means queued changes are resolved
            // before pathfinding runs in the same tick.
            FixedUpdateBucket = (int)ShipUpdateBucket.BeforeCrewPathfinding;
            // Updating starts off because nothing is queued yet. The event handlers switch it on
            // when work appears.
            FixedUpdatingEnabled = false;
            ship.Parts.PartAdded += OnPartAdded;
            ship.Parts.PartRemoving += OnPartRemoving;
            ship.Doors.DoorAdded += OnDoorModified;
            ship.Doors.DoorRemoved += OnDoorModified;
            ship.Components.Add(this);
        }


        #region Public methods

        /// <summary>
        /// Does nothing unless an event has flagged work. Otherwise every set starts as unfound;
        /// each outer pass takes an arbitrary unfound set, takes a new number and floods through
        /// adjacency. Sets with equal numbers are therefore connected. Example: with A linked to B
        /// and C alone, A and B get n+1 and C gets n+2, or the reverse, depending on hash order.
        /// </summary>
        public void UpdateContiguity()
        {
            if (!FixedUpdatingEnabled)
            {
                return;
            }
            ProcessPartsNeedingSets();
            using (var unfoundSets = TempHashSet<ContiguousPathSet>.Alloc())
            using (var setQueue = TempQueue<ContiguousPathSet>.Alloc())
            {
                foreach (var set in _contiguitySets)
                {
                    unfoundSets.Add(set);
                }
                while (unfoundSets.Count > 0)
                {
                    _contiguityNum++;
                    setQueue.Enqueue(unfoundSets.First());
                    while (setQueue.Count > 0)
                    {
                        var set = setQueue.Dequeue();
                        // A set already stamped in this round is skipped. This ends cycles and
                        // filters the duplicate enqueues that arise when several sets share a
                        // neighbour.
                        if (set.ContiguityNumber != _contiguityNum)
                        {
                            unfoundSets.Remove(set);
                            ((IContiguousPathSetMembers)set).SetContiguityNumber(_contiguityNum);
                            foreach (var adjSet in set.AdjacentSets)
                            {
                                setQueue.Enqueue(adjSet);
                            }
                        }
                    }
                }
                // Updating stays off until the next part or door event queues work.
                FixedUpdatingEnabled = false;
            }
        }


        /// <summary>
        /// Enumerates the live set collection, so adding or removing sets during enumeration makes
        /// the HashSet enumerator throw.
        /// </summary>
        public IEnumerator<ContiguousPathSet> GetEnumerator()
        {
            return _contiguitySets.GetEnumerator();
        }


        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        #endregion

        #region Search methods

        /// <summary>
        /// Uses a 1 by 1 rect at the cell as the filter, so only the part's sub-parts covering that
        /// cell start the search. Returns empty when no part is at the cell.
        /// </summary>
        public IEnumerable<(ShipCrew crewer, int iteration)> SearchCrewFrom(IntVector2 searchOrigin)
        {
            var origPart = Ship.Parts[searchOrigin, PartRectType.Normal];
            return origPart != null
                       ? SearchCrewFrom(origPart, new IntRect(ref searchOrigin, ref IntVector2.One))
                       : Enumerable.Empty<(ShipCrew crewer, int iteration)>();
        }


        /// <summary>
        /// A part whose crew speed factor is zero never gets sets, so it yields an empty result
        /// here.
        /// </summary>
        public IEnumerable<(ShipCrew crewer, int iteration)> SearchCrewFrom(Part searchOrigin,
                                                                            IntRect? fromRect = null)
        {
            if (searchOrigin == null) throw new ArgumentNullException(nameof(searchOrigin));
            return searchOrigin.ContiguousPathSets?.Count > 0
                       ? SearchCrewFrom(searchOrigin.ContiguousPathSets, fromRect)
                       : Enumerable.Empty<(ShipCrew crewer, int iteration)>();
        }


        /// <summary>
        /// Yields every crew member in every reachable set, tagged with that set's hop distance.
        /// Crew in the origin set come with iteration 0.
        /// </summary>
        public IEnumerable<(ShipCrew crewer, int iteration)> SearchCrewFrom(ContiguousPathSet searchOrigin)
        {
            foreach (var (set, iters) in SearchSetsFrom(searchOrigin))
            {
                for (var j = 0; j < set.CrewPresent.Count; j++)
                {
                    yield return (set.CrewPresent[j], iters);
                }
            }
        }


        /// <summary>
        /// Same as above, but starting from several sub-part origins, optionally filtered by
        /// fromRect.
        /// </summary>
        public IEnumerable<(ShipCrew crewer, int iteration)> SearchCrewFrom(
            IReadOnlyList<(ContiguousPathSet set, IntRect subPart)> searchOrigins,
            IntRect? fromRect = null)
        {
            foreach (var (set, iters) in SearchSetsFrom(searchOrigins, fromRect))
            {
                for (var j = 0; j < set.CrewPresent.Count; j++)
                {
                    yield return (set.CrewPresent[j], iters);
                }
            }
        }


        /// <summary>
        /// Part-yielding counterpart of the cell-based crew search.
        /// </summary>
        public IEnumerable<(Part part, int iteration)> SearchPartsFrom(IntVector2 searchOrigin)
        {
            var origPart = Ship.Parts[searchOrigin, PartRectType.Normal];
            return origPart != null
                       ? SearchPartsFrom(origPart, new IntRect(ref searchOrigin, ref IntVector2.One))
                       : Enumerable.Empty<(Part part, int iteration)>();
        }


        /// <summary>
        /// Returns empty for a part without sets; a null part throws immediately.
        /// </summary>
        public IEnumerable<(Part part, int iteration)> SearchPartsFrom(Part searchOrigin, IntRect? fromRect = null)
        {
            if (searchOrigin == null) throw new ArgumentNullException(nameof(searchOrigin));
            return searchOrigin.ContiguousPathSets?.Count > 0
                       ? SearchPartsFrom(searchOrigin.ContiguousPathSets, fromRect)
                       : Enumerable.Empty<(Part part, int iteration)>();
        }


        /// <summary>
        /// A part is yielded once for each of its sub-rects in a set, so a part with several cells
        /// in one set repeats.
        /// </summary>
        public IEnumerable<(Part part, int iteration)> SearchPartsFrom(ContiguousPathSet searchOrigin)
        {
            foreach (var (set, iters) in SearchSetsFrom(searchOrigin))
            {
                foreach (var (part, _) in set)
                {
                    yield return (part, iters);
                }
            }
        }


        /// <summary>
        /// List-origin form; a part also repeats across different sets it spans, with each set's
        /// distance.
        /// </summary>
        public IEnumerable<(Part part, int iteration)> SearchPartsFrom(
            IReadOnlyList<(ContiguousPathSet set, IntRect subPart)> searchOrigins,
            IntRect? fromRect = null)
        {
            foreach (var (set, iters) in SearchSetsFrom(searchOrigins, fromRect))
            {
                foreach (var (part, _) in set)
                {
                    yield return (part, iters);
                }
            }
        }


        /// <summary>
        /// Unlike the Part overload, this starts from only the first set whose sub-part contains
        /// the cell, even if the part belongs to other sets.
        /// </summary>
        public IEnumerable<(ContiguousPathSet set, int iteration)> SearchSetsFrom(IntVector2 searchOrigin)
        {
            var origPart = Ship.Parts[searchOrigin, PartRectType.Normal];
            if (origPart?.ContiguousPathSets != null)
            {
                for (var i = 0; i < origPart.ContiguousPathSets.Count; i++)
                {
                    var (set, subPart) = origPart.ContiguousPathSets[i];
                    if (subPart.Contains(searchOrigin))
                    {
                        return SearchSetsFrom(set);
                    }
                }
            }
            return Enumerable.Empty<(ContiguousPathSet set, int iteration)>();
        }


        public IEnumerable<(ContiguousPathSet set, int iteration)> SearchSetsFrom(
            Part searchOrigin,
            IntRect? fromRect = null)
        {
            if (searchOrigin == null) throw new ArgumentNullException(nameof(searchOrigin));
            return searchOrigin.ContiguousPathSets?.Count > 0
                       ? SearchSetsFrom(searchOrigin.ContiguousPathSets, fromRect)
                       : Enumerable.Empty<(ContiguousPathSet set, int iteration)>();
        }


        /// <summary>
        /// Wraps the set in a pooled one-item list with a default rect and no filter, so the origin
        /// is never skipped. The list is disposed when enumeration finishes or the enumerator is
        /// disposed.
        /// </summary>
        public IEnumerable<(ContiguousPathSet set, int iteration)> SearchSetsFrom(ContiguousPathSet searchOrigin)
        {
            if (searchOrigin == null) throw new ArgumentNullException(nameof(searchOrigin));
            using var searchOrigins = TempList<(ContiguousPathSet set, IntRect subPart)>.Alloc();
            searchOrigins.Add((searchOrigin, default));
            foreach (var result in SearchSetsFrom(searchOrigins))
            {
                yield return result;
            }
        }


        /// <summary>
        /// Being an iterator, the argument checks throw on the first MoveNext, not at the call.
        /// Breadth-first order gives each set exactly once with its minimum hop count. Example: A
        /// is the origin, A is adjacent to B, and B is adjacent to C, which yields (A,0), (B,1),
        /// (C,2).
        /// </summary>
        public IEnumerable<(ContiguousPathSet set, int iteration)> SearchSetsFrom(
            IReadOnlyList<(ContiguousPathSet set, IntRect subPart)> searchOrigins,
            IntRect? fromRect = null)
        {
            if (searchOrigins == null) throw new ArgumentNullException(nameof(searchOrigins));
            if (searchOrigins.Count == 0)
            {
                throw new ArgumentException("Must specify at least one search origin.", nameof(searchOrigins));
            }

            using var visitedSets = TempHashSet<ContiguousPathSet>.Alloc();
            using var setQueue = TempQueue<(ContiguousPathSet set, int iteration)>.Alloc();
            for (var i = 0; i < searchOrigins.Count; i++)
            {
                var (set, subPart) = searchOrigins[i];
                // With a null fromRect, the comparison is null == false, which is false, so every
                // origin is kept. If every origin misses the rect, nothing is yielded.
                if (fromRect?.IntersectsWith(subPart) == false)
                {
                    continue;
                }
                // Several sub-parts can share one set; the set is queued once at distance 0.
                if (!visitedSets.Contains(set))
                {
                    visitedSets.Add(set);
                    setQueue.Enqueue((set, 0));
                }
            }
            while (setQueue.Count > 0)
            {
                var (set, iters) = setQueue.Dequeue();
                // Each set is yielded before its neighbours are expanded, so a caller that stops
                // early skips the remaining work.
                yield return (set, iters);
                for (var i = 0; i < set.AdjacentSets.Count; i++)
                {
                    var adjSet = set.AdjacentSets[i];
                    if (!visitedSets.Contains(adjSet))
                    {
                        visitedSets.Add(adjSet);
                        setQueue.Enqueue((adjSet, iters + 1));
                    }
                }
            }
        }

        #endregion


        #region Get sub parts

        /// <summary>
        /// Only parts with a nonzero crew speed factor are walkable and get queued. The sets
        /// themselves are built later, in ProcessPartsNeedingSets.
        /// </summary>
        private void OnPartAdded(Part part)
        {
            if (part.Rules.CrewSpeedFactor.IsNonZero)
            {
                using (var subParts = TempList<IntRect>.Alloc())
                {
                    GetSubParts(part, subParts);
                    for (var i = 0; i < subParts.Count; i++)
                    {
                        _subPartsNeedingSets.Add((part, subParts[i]));
                    }
                    FixedUpdatingEnabled = true;
                }
            }
        }


        /// <summary>
        /// Dissolves every set touching the part. The other parts' sub-rects are re-queued, the
        /// set's links are dropped from its neighbours and the set is discarded, so the area is
        /// rebuilt without this part. The sets are copied first because RemoveContiguousPathSet
        /// changes part.ContiguousPathSets.
        /// </summary>
        private void OnPartRemoving(Part part)
        {
            if (part.ContiguousPathSets?.Count > 0)
            {
                using (var oldSets = TempList<ContiguousPathSet>.Alloc())
                {
                    foreach (var (set, _) in part.ContiguousPathSets)
                    {
                        oldSets.Add(set);
                    }
                    foreach (var set in oldSets)
                    {
                        foreach (var (subPart, subRect) in set)
                        {
                            ((IPartMembers)subPart).RemoveContiguousPathSet(set, subRect);
                            if (subPart != part)
                            {
                                // The removed part itself is not re-queued, so it leaves no sets
                                // behind.
                                _subPartsNeedingSets.Add((subPart, subRect));
                            }
                        }
                        foreach (var adjSet in set.AdjacentSets)
                        {
                            ((IContiguousPathSetMembers)adjSet).RemoveAdjacentSet(set);
                        }
                        _contiguitySets.Remove(set);
                        ((IContiguousPathSetMembers)set).ClearSubParts();
                    }
                    FixedUpdatingEnabled = true;
                }
            }

            // Also drops any queued but unprocessed sub-parts of this part. A part added and
            // removed within one tick therefore never gets a set.
            using (var subParts = TempList<IntRect>.Alloc())
            {
                GetSubParts(part, subParts);
                for (var i = 0; i < subParts.Count; i++)
                {
                    _subPartsNeedingSets.Remove((part, subParts[i]));
                }
            }
        }


        /// <summary>
        /// A part with non-contiguous pathing gives one 1 by 1 rect per unblocked cell. Example: a
        /// 3 by 2 part with one blocked cell gives five rects. Other parts give their whole
        /// physical rect. Right and Bottom are exclusive bounds.
        /// </summary>
        private static void GetSubParts(Part part, List<IntRect> subParts)
        {
            if (part.Rules.HasNonContiguousPathing)
            {
                var physRect = part.PhysicalRect;
                for (var y = physRect.Top; y < physRect.Bottom; y++)
                {
                    for (var x = physRect.Left; x < physRect.Right; x++)
                    {
                        var cell = new IntVector2(x, y);
                        if (!part.IsTravelBlocked(cell, TravelDirection.None))
                        {
                            subParts.Add(new IntRect(ref cell, ref IntVector2.One));
                        }
                    }
                }
            }
            else
            {
                subParts.Add(part.PhysicalRect);
            }
        }


        /// <summary>
        /// A door changes travel between its two cells, so both parts are rebuilt. Both removals
        /// run before both additions: if one part covers both cells, an addition followed by the
        /// second removal would drop the entries the addition had just queued.
        /// </summary>
        private void OnDoorModified(Door door)
        {
            var door1 = Ship.Parts[door.Location.Cell, PartRectType.Normal];
            var door2 = Ship.Parts[door.Location.OppositeCell, PartRectType.Normal];
            if (door1 != null)
            {
                OnPartRemoving(door1);
            }
            if (door2 != null)
            {
                OnPartRemoving(door2);
            }
            if (door1 != null)
            {
                OnPartAdded(door1);
            }
            if (door2 != null)
            {
                OnPartAdded(door2);
            }
        }


        /// <summary>
        /// Only reached while updating is enabled, which the event handlers switch on.
        /// </summary>
        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            UpdateContiguity();
        }

        #endregion


        #region Sub part sets

        /// <summary>
        /// For each queued sub-part, finds the neighbouring sets it can reach and joins the
        /// smallest one that the size cap allows, or starts a new set. Its other neighbours are
        /// then merged into it or linked to it.
        /// </summary>
        private void ProcessPartsNeedingSets()
        {
            if (_subPartsNeedingSets.Count == 0)
            {
                return;
            }

            foreach (var set in _subPartsNeedingSets)
            {
                var (part, subPart) = set;

                // A neighbour counts only if it already has sets, has no wall between it and this
                // part, and is not travel-blocked in the direction computed for this side.
                Part? _GetAdjacentPart(IntVector2 adjCell)
                {
                    var adjPart = Ship.Parts[adjCell, PartRectType.Normal];
                    return adjPart?.ContiguousPathSets != null
                                && !part.IsWalledAgainst(adjPart, adjCell, true)
                                && !adjPart.IsTravelBlocked(adjCell, _GetTravelDirection())
                               ? adjPart
                               : null;
                    // Maps the side of the sub-part that adjCell lies on to a direction. Anything
                    // not left, right or above is treated as below, which holds because only side
                    // cells are passed in.
                    TravelDirection _GetTravelDirection()
                    {
                        if (adjCell.X < subPart.Left) return TravelDirection.Right;
                        if (adjCell.X >= subPart.Right) return TravelDirection.Left;
                        if (adjCell.Y < subPart.Top) return TravelDirection.Down;
                        return TravelDirection.Up;
                    }
                }

                using var adjSets = TempHashSet<ContiguousPathSet>.Alloc();
                // A part can hold several 1 by 1 sets, so only the sets whose rect contains the
                // touching cell are collected.
                foreach (var adjCell in subPart.GetAdjacentCells(AdjacencyFlags.Sides))
                {
                    var adjPart = _GetAdjacentPart(adjCell);
                    if (adjPart?.ContiguousPathSets != null)
                    {
                        foreach (var (adjSet, adjRect) in adjPart.ContiguousPathSets)
                        {
                            if (adjRect.Contains(adjCell))
                            {
                                adjSets.Add(adjSet);
                            }
                        }
                    }
                }

                ContiguousPathSet? foundSet = null;
                foreach (var adjSet in adjSets)
                {
                    var w = adjSet.Bounds.Width;
                    var h = adjSet.Bounds.Height;
                    // Skips a set already at the cap on an axis when the sub-part extends past its
                    // bounds on that axis. Example: bounds with Right 10 and a width of 10, and a
                    // sub-part with Right 11; since 11 > 10, the set is skipped.
                    if (w >= IDEAL_SET_WIDTH_HEIGHT && subPart.Left < adjSet.Bounds.Left
                        ||
                        h >= IDEAL_SET_WIDTH_HEIGHT && subPart.Top < adjSet.Bounds.Top
                        ||
                        w >= IDEAL_SET_WIDTH_HEIGHT && subPart.Right > adjSet.Bounds.Right
                        ||
                        h >= IDEAL_SET_WIDTH_HEIGHT && subPart.Bottom > adjSet.Bounds.Bottom)
                    {
                        continue;
                    }
                    // Among the allowed sets, prefers the one with the fewest members, which
                    // spreads growth across sets.
                    if (foundSet == null || foundSet.Count > adjSet.Count)
                    {
                        foundSet = adjSet;
                    }
                }

                // A new set gets the current number; the flood in UpdateContiguity renumbers it.
                if (foundSet == null)
                {
                    foundSet = new ContiguousPathSet(_contiguityNum, part, subPart);
                    _contiguitySets.Add(foundSet);
                    ((IPartMembers)part).AddContiguousPathSet(foundSet, subPart);
                }
                else
                {
                    ((IContiguousPathSetMembers)foundSet).AddSubPart(part, subPart);
                    // Avoids recording the same set and rect pair on the part twice.
                    if (part.ContiguousPathSets?.Contains((foundSet, subPart)) != true)
                    {
                        ((IPartMembers)part).AddContiguousPathSet(foundSet, subPart);
                    }
                }

                // Remaining neighbours merge when the combined bounds fit the cap, for example 4
                // by 3 plus 3 by 3 within 10 by 10; otherwise they are linked both ways.
                adjSets.Remove(foundSet);
                while (adjSets.Count > 0)
                {
                    var adjSet = adjSets.GetAnyItem();
                    adjSets.Remove(adjSet);
                    var totalSize = IntRect.BoundRects(foundSet.Bounds, adjSet.Bounds);
                    if (totalSize.Width <= IDEAL_SET_WIDTH_HEIGHT && totalSize.Height <= IDEAL_SET_WIDTH_HEIGHT)
                    {
                        // CombineSets may add the absorbed set's neighbours to adjSets, so this
                        // loop also merges or links them.
                        CombineSets(foundSet, adjSet, adjSets);
                    }
                    else
                    {
                        ((IContiguousPathSetMembers)adjSet).AddAdjacentSet(foundSet);
                        ((IContiguousPathSetMembers)foundSet).AddAdjacentSet(adjSet);
                    }
                }
            }
            // Every queued sub-part now has a set.
            _subPartsNeedingSets.Clear();
        }


        /// <summary>
        /// Moves all of set2's sub-parts into set1 and updates the parts' records. Each of set2's
        /// neighbours is re-pointed to set1 and then set2 is dropped. Neighbours newly linked to
        /// set1 go into newAdjacentSets so the caller can test them for merging.
        /// </summary>
        private void CombineSets(ContiguousPathSet set1, ContiguousPathSet set2, HashSet<ContiguousPathSet> newAdjacentSets)
        {
            foreach (var (part, subRect) in set2)
            {
                ((IContiguousPathSetMembers)set1).AddSubPart(part, subRect);
                ((IPartMembers)part).RemoveContiguousPathSet(set2, subRect);
                ((IPartMembers)part).AddContiguousPathSet(set1, subRect);
            }
            ((IContiguousPathSetMembers)set2).ClearSubParts();
            foreach (var set in set2.AdjacentSets)
            {
                // set1 itself only loses its link to set2, which keeps it from linking to itself.
                if (set != set1)
                {
                    if (((IContiguousPathSetMembers)set1).AddAdjacentSet(set))
                    {
                        newAdjacentSets.Add(set);
                    }
                    ((IContiguousPathSetMembers)set).AddAdjacentSet(set1);
                }
                ((IContiguousPathSetMembers)set).RemoveAdjacentSet(set2);
            }
            // set2 is now empty and unlinked, so removing it leaves no set referring to it.
            _contiguitySets.Remove(set2);
        }

        #endregion


        #region Internal definitions

        /// <summary>
        /// Mutators the manager reaches by casting ContiguousPathSet instances to this interface.
        /// </summary>
        public interface IContiguousPathSetMembers
        {
            void AddSubPart(Part part, IntRect subRect);
            void ClearSubParts();
            /// <summary>
            /// A true result is treated in CombineSets as a link that did not exist before.
            /// </summary>
            bool AddAdjacentSet(ContiguousPathSet set);
            void RemoveAdjacentSet(ContiguousPathSet set);
            void SetContiguityNumber(int num);
        }


        /// <summary>
        /// Mutators the manager reaches by casting Part instances, keeping each part's list of set
        /// and rect pairs in step with the sets.
        /// </summary>
        public interface IPartMembers
        {
            void AddContiguousPathSet(ContiguousPathSet set, IntRect subPart);
            void RemoveContiguousPathSet(ContiguousPathSet set, IntRect subPart);
        }

        #endregion
    }
}
