/*
 * Buffs the parts whose physical rectangle touches a circle of BuffRadius around the provider's
 * centre or a mapped BuffCenter. GetBuffCircle is the shared source of the circle. The approximate
 * area is the circle's bounding box rounded outward to whole cells, and the exact area, the cell
 * test and the buff test each check the circle against a rectangle. Criteria, when set, further
 * filters receivers, and Falloff scales the value by distance.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Buffs
{
    [SerialDerivedType("CircleBuffProvider")]
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartCircleBuffProviderRules : BasePartBuffProviderRules
    {
        [GenericConstructor]
        public PartCircleBuffProviderRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt) { }

        [Serialize, PortableHash]
        public float BuffRadius;

        [Serialize(Optional = true), PortableHash]
        public Vector2? BuffCenter;

        [Serialize(Optional = true), PortableHash]
        public RelativePartCriteria Criteria;

        [Serialize(Optional = true), PortableHash]
        public bool BuffsSelf;

        [Serialize(Optional = true), PortableHash]
        public float Falloff;

        /// <summary>
        /// Floors the low edges and ceils the high edges so partly covered cells are kept; a circle
        /// at (2.5, 2.5) with radius 1.2 spans 1.3 to 3.7 and gives edges 1 and 4, covering cells 1
        /// to 3 on each axis.
        /// </summary>
        public override IntRect GetApproximateArea(PartInfo provider)
        {
            Rect circleBounds = GetBuffCircle(provider).BoundingRect;

            return IntRect.FromEdges((int)circleBounds.Left.Floor(), (int)circleBounds.Top.Floor(), (int)circleBounds.Right.Ceiling(), (int)circleBounds.Bottom.Ceiling());
        }
        public override void GetExactArea(PartInfo provider, ICollection<IntVector2> cells)
        {
            IntRect approx = GetApproximateArea(provider);
            Circle buffCircle = GetBuffCircle(provider);

            for (int y = approx.Top; y < approx.Bottom; ++y)
            {
                for (int x = approx.Left; x < approx.Right; ++x)
                {
                    Rect cell = new Rect(x, y, 1, 1);
                    if (buffCircle.IntersectsWith(ref cell))
                            cells.Add(new IntVector2(x, y));
                }
            }
        }

        /// <summary>
        /// The integer bounding rectangle rejects far cells before the circle-rectangle
        /// intersection is computed.
        /// </summary>
        public override bool CanBuffCell(PartInfo provider, IntVector2 cell)
        {
            IntRect approxArea = GetApproximateArea(provider);
            if (!approxArea.Contains(ref cell))
                return false;

            Circle buffCircle = GetBuffCircle(provider);
            Rect cellRect = new Rect(cell, Vector2.One);
            return buffCircle.IntersectsWith(ref cellRect);
        }
        /// <summary>
        /// Receivers are tested by their whole physical rectangle, so a part only partly inside the
        /// circle is still buffed; a null Criteria accepts it.
        /// </summary>
        public override bool ShouldBuff(PartInfo provider, PartInfo receiver)
        {
            if (!BuffsSelf && provider == receiver)
                return false;

            if (!((Rect)receiver.PhysicalRect).IntersectsWith(GetBuffCircle(provider)))
                return false;

            return Criteria?.IsMatch(provider, receiver) ?? true;
        }

        /// <summary>
        /// Zero falloff gives a full factor of 1. Otherwise the receiver's distance to the centre
        /// is scaled by the radius: radius 4, distance 2 and falloff 2 give (1 - 0.5)^2 = 0.25.
        /// </summary>
        public override float GetBuffValueFactor(PartInfo provider, PartInfo receiver)
        {
            if (Falloff.Equals(0))
                return 1;

            Circle circle = GetBuffCircle(provider);
            Rect receiverRect = (Rect)receiver.PhysicalRect;
            float distance = receiverRect.DistanceTo(ref circle.Center);
            return (1 - distance / BuffRadius).Pow(Falloff);
        }

        private Circle GetBuffCircle(PartInfo provider)
        {
            // BuffCenter, when set, is in the part's rules space and is mapped to ship space.
            Vector2 center = BuffCenter.HasValue
                ? provider.Rules.GetShipRelativePoint(BuffCenter.Value, provider.Location, provider.Rotation, provider.FlipX)
                : ((Rect)provider.Rect).Center;
            return new Circle(center, BuffRadius);
        }
    }
}
