/*
 * Groups parts under one contiguity number and keeps running totals as parts are added: a bounding
 * rectangle, the highest origin priority and the summed area, plus the set of neighbouring sets.
 * All changes go through the explicitly implemented
 * CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers members, so only code holding that
 * interface can mutate a set. Contiguity has three states, with null meaning unknown.
 * SetIsContiguous calls the OnContiguousChanged hook only when the stored value changes.
 * ResetIsContiguousToUnknown clears the value without calling the hook.
 */
using Halfling;
using Halfling.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.Parts
{
    internal class ContiguousPartsSet<TPart> : IEnumerable<TPart>, CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers
        where TPart : CommonBasePart
    {
        private readonly List<TPart> _parts = new List<TPart>();
        private readonly HashSet<ContiguousPartsSet<TPart>> _adjacent = new HashSet<ContiguousPartsSet<TPart>>();
        /// <summary>
        /// Null means unknown. It is set only by SetIsContiguous and cleared by
        /// ResetIsContiguousToUnknown.
        /// </summary>
        private bool? _isContiguous;

        public int Count { get { return _parts.Count; } }
        /// <summary>
        /// This is an iterator over the live HashSet, so callers cannot cast it back and edit it.
        /// Adding or removing adjacent sets while it is being enumerated makes the HashSet
        /// enumerator throw.
        /// </summary>
        public IEnumerable<ContiguousPartsSet<TPart>> AdjacentSets { get { foreach (var set in _adjacent) yield return set; } }
        public int ContiguityNumber { get; private set; }
        public bool? IsContiguous { get { return _isContiguous; } }
        /// <summary>
        /// Running maximum of each added part's rule priority, starting from 0. ClearParts resets
        /// it to 0.
        /// </summary>
        public int ContiguityOriginPriority { get; private set; }
        /// <summary>
        /// Sum of PhysicalSize.X * PhysicalSize.Y over the added parts. For example, a 2x3 part and
        /// a 1x1 part give 7.
        /// </summary>
        public int TotalArea { get; private set; }
        public IntRect Bounds { get; private set; }

        public ContiguousPartsSet(int contiguityNum, TPart firstPart)
        {
            ContiguityNumber = contiguityNum;
            // Bounds is seeded from the first part before AddPart runs, so it never holds an
            // empty default.
            Bounds = firstPart.PhysicalRect;
            ((CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers)this).AddPart(firstPart);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        public IEnumerator<TPart> GetEnumerator()
        {
            return _parts.GetEnumerator();
        }

        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.AddPart(TPart part)
        {
            if (part == null) throw new ArgumentNullException(nameof(part));
            _parts.Add(part);
            // When the list holds exactly one part (the first part, or the first after
            // ClearParts), the old rectangle is replaced instead of grown. Otherwise both
            // rectangles are passed to BoundRects.
            Bounds = _parts.Count == 1 ? part.PhysicalRect : IntRect.BoundRects(Bounds, part.PhysicalRect);
            ContiguityOriginPriority = Mathx.Max(ContiguityOriginPriority, part.Rules.ContiguityOriginPriority);
            var size = part.PhysicalSize;
            TotalArea += size.X * size.Y;
        }
        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.ClearParts()
        {
            // Bounds is left unchanged here, so after a clear it still covers the parts that were
            // removed until the next part is added.
            _parts.Clear();
            ContiguityOriginPriority = 0;
            TotalArea = 0;
        }
        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.AddAdjacentSet(ContiguousPartsSet<TPart> set)
        {
            if (set == null) throw new ArgumentNullException(nameof(set));
            _adjacent.Add(set);
        }
        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.RemoveAdjacentSet(ContiguousPartsSet<TPart> set)
        {
            if (set == null) throw new ArgumentNullException(nameof(set));
            _adjacent.Remove(set);
        }
        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.SetContiguityNumber(int num)
        {
            ContiguityNumber = num;
        }
        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.SetIsContiguous(bool contiguous, CommonBasePartsManager<TPart> partsManager)
        {
            // This compares bool with bool?, so the first call after an unknown (null) state
            // always counts as a change and calls the hook.
            if (contiguous != _isContiguous)
            {
                _isContiguous = contiguous;
                OnContiguousChanged(partsManager);
            }
        }
        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.ResetIsContiguousToUnknown()
        {
            // No hook runs here. Because null differs from both true and false, the next
            // SetIsContiguous call will call OnContiguousChanged whichever value it passes.
            _isContiguous = null;
        }

        /// <summary>
        /// Subclass hook. It receives the partsManager given to SetIsContiguous and runs after
        /// _isContiguous already holds the new value.
        /// </summary>
        protected virtual void OnContiguousChanged(CommonBasePartsManager<TPart> partsManager) { }
    }
}
