/*
 * Buffs parts within GridDistance cells of the provider, measured between physical rectangles by a
 * gap count that is Chebyshev when AllowDiagonals is set and Manhattan otherwise. Both GetDistance
 * overloads feed the area, cell and buff tests. The approximate area is the provider rectangle
 * inflated by GridDistance, which the exact area then filters cell by cell. Criteria, when set,
 * limits receivers further.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Buffs
{
    [SerialDerivedType("GridBuffProvider")]
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartGridBuffProviderRules : BasePartBuffProviderRules
    {
        [GenericConstructor]
        protected PartGridBuffProviderRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt) { }

        [Serialize, PortableHash]
        public int GridDistance;

        [Serialize(Optional = true), PortableHash]
        public bool AllowDiagonals;

        [Serialize(Optional = true), PortableHash]
        public RelativePartCriteria Criteria;

        [Serialize(Optional = true), PortableHash]
        public bool BuffsSelf;

        [Serialize(Optional = true), PortableHash]
        public float Falloff;

        public override IntRect GetApproximateArea(PartInfo provider)
        {
            return provider.PhysicalRect.Inflate(GridDistance);
        }
        public override void GetExactArea(PartInfo provider, ICollection<IntVector2> cells)
        {
            IntRect approxArea = GetApproximateArea(provider);

            for (int y = approxArea.Top; y < approxArea.Bottom; y++)
            {
                for (int x = approxArea.Left; x < approxArea.Right; x++)
                {
                    IntRect pos = new IntRect(x, y, 1, 1);
                    if (GetDistance(provider, pos) <= GridDistance)
                        cells.Add(new IntVector2(x, y));
                }
            }
        }

        public override bool CanBuffCell(PartInfo provider, IntVector2 cell)
        {
            IntRect pos = new IntRect(cell, IntVector2.One);
            return GetDistance(provider, pos) <= GridDistance;
        }
        public override bool ShouldBuff(PartInfo provider, PartInfo receiver)
        {
            // Self-exclusion is checked first, then the cheap distance test, and Criteria only
            // last; a null Criteria accepts every receiver in range.
            if (!BuffsSelf && provider == receiver)
                return false;

            if (GetDistance(provider, receiver) > GridDistance)
                return false;

            return Criteria?.IsMatch(provider, receiver) ?? true;
        }

        /// <summary>
        /// Subtracting 1 gives adjacent receivers the full factor: GridDistance 3, distance 2 and
        /// falloff 1 give 1 - 1/3, about 0.67.
        /// </summary>
        public override float GetBuffValueFactor(PartInfo provider, PartInfo receiver)
        {
            if (Falloff.Equals(0))
                return 1;

            float distance = GetDistance(provider, receiver);
            return (1 - (distance - 1) / GridDistance).Pow(Falloff);
        }

        private int GetDistance(PartInfo provider, PartInfo receiver)
        {
            IntRect receiverPos = receiver.PhysicalRect;
            return GetDistance(provider, receiverPos);
        }
        /// <summary>
        /// Per axis, overlapping rectangles give 0 and a gap gives the gap plus one, so a cell
        /// touching the provider is at distance 1. With a provider spanning x 0 to 1, a cell at x 3
        /// gives 3 - 2 + 1 = 2. A diagonal neighbour gives 1 with AllowDiagonals and 2 without.
        /// </summary>
        private int GetDistance(PartInfo provider, IntRect receivingRect)
        {
            IntRect providerPos = provider.PhysicalRect;
            int xDist = (providerPos.Left >= receivingRect.Right)
                            ? providerPos.Left - receivingRect.Right + 1
                            : (receivingRect.Left >= providerPos.Right)
                            ? receivingRect.Left - providerPos.Right + 1
                            : 0;
            int yDist = (providerPos.Top >= receivingRect.Bottom)
                            ? providerPos.Top - receivingRect.Bottom + 1
                            : (receivingRect.Top >= providerPos.Bottom)
                            ? receivingRect.Top - providerPos.Bottom + 1
                            : 0;
            return AllowDiagonals
                ? Mathx.Max(xDist, yDist)
                : xDist + yDist;
        }
    }
}
