/*
 * Rectangular buff provider: BuffArea is mapped into ship space from the provider's location,
 * rotation and flip. That one rectangle serves as the approximate area, the exact cell list and
 * the cell test. A receiver is buffed when its physical rectangle overlaps the area and it passes
 * the optional Criteria; the provider itself is excluded unless BuffsSelf is set.
 */
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

// ReSharper disable once CheckNamespace
namespace Garvetix.Ships.Parts.Buffs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("AreaBuffProvider")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartAreaBuffProviderRules : BasePartBuffProviderRules
{
    [Serialize, PortableHash] public IntRect BuffArea;
    [Serialize(Optional = true), PortableHash] public RelativePartCriteria? Criteria;
    [Serialize(Optional = true), PortableHash] public bool BuffsSelf;

    [GenericConstructor]
    protected PartAreaBuffProviderRules(GenericSerialReader reader, ProgressTracker? pt) : base(reader, pt)
    {
    }

    public override IntRect GetApproximateArea(PartInfo provider) =>
        provider.Rules.GetShipRelativeRect(BuffArea, provider.Location, provider.Rotation, provider.FlipX);

    public override void GetExactArea(PartInfo provider, ICollection<IntVector2> cells)
    {
        var area = GetApproximateArea(provider);
        // Bounds are half-open, with Top and Left inclusive and Bottom and Right exclusive, so a
        // rectangle with Left 0, Right 2, Top 0 and Bottom 3 adds 6 cells.
        for (var y = area.Top; y < area.Bottom; y++)
        {
            for (var x = area.Left; x < area.Right; x++)
            {
                cells.Add(new IntVector2(x, y));
            }
        }
    }

    public override bool CanBuffCell(PartInfo provider, IntVector2 cell) =>
        GetApproximateArea(provider).Contains(cell);

    public override bool ShouldBuff(PartInfo provider, PartInfo receiver)
    {
        // Self-exclusion is checked before geometry and criteria, so it overrides both.
        if (!BuffsSelf && provider == receiver)
        {
            return false; // no buffing self, even if it explicitly matches the criteria.
        }

        var receiverRect = receiver.PhysicalRect;
        var buffRect = GetApproximateArea(provider);
        if (!receiverRect.IntersectsWith(buffRect))
        {
            return false; // Buff area does not intersect with receiver.
        }

        // Only an explicit false from IsMatch rejects the receiver here.
        return Criteria?.IsMatch(provider, receiver) != false; // No criteria means it always matches.
    }
}
