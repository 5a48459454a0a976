/*
 * Buffs only the provider part itself: its area is its own physical rectangle, listed cell by cell
 * in the exact area, and ShouldBuff accepts a receiver only when it is the provider.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Buffs
{
    [SerialDerivedType("SelfBuffProvider")]
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartSelfBuffProviderRules : BasePartBuffProviderRules
    {
        [GenericConstructor]
        protected PartSelfBuffProviderRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt) { }

        public override IntRect GetApproximateArea(PartInfo provider)
        {
            return provider.PhysicalRect;
        }
        /// <summary>
        /// Adds every cell of the rectangle, so a 2 by 3 part yields six cells and an empty
        /// rectangle adds none.
        /// </summary>
        public override void GetExactArea(PartInfo provider, ICollection<IntVector2> cells)
        {
            IntRect area = provider.PhysicalRect;

            for (int y = area.Top; y < area.Bottom; y++)
            {
                for (int x = area.Left; x < area.Right; x++)
                {
                    cells.Add(new IntVector2(x, y));
                }
            }
        }

        public override bool CanBuffCell(PartInfo provider, IntVector2 cell)
        {
            return provider.PhysicalRect.Contains(ref cell);
        }
        public override bool ShouldBuff(PartInfo provider, PartInfo receiver)
        {
            return provider == receiver;
        }
    }
}
