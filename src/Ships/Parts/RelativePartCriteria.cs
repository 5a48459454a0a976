/*
 * Defines a filter that decides whether a checked part stands in a required relation to a source
 * part. The constructor reads four include and exclude lists of part IDs and categories, accepting
 * a plural list key, a singular key, or both. IsMatch applies every criterion that is set and
 * returns false at the first one that fails; any criterion left null is treated as satisfied.
 * Position checks use the checked part's rectangle expressed relative to the source part's
 * location, rotation and flip.
 */
using System.Collections.Generic;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class RelativePartCriteria
{
    /// <summary>
    /// When non-null, the checked part's rules ID must equal one of these entries; null means no ID
    /// restriction.
    /// </summary>
    [PortableHash]
    public readonly List<Data.ID<PartRules>> IDs;
    [PortableHash]
    public readonly List<Data.ID<PartCategory>> Categories;
    [PortableHash]
    public readonly List<Data.ID<PartRules>> ExcludeIDs;
    [PortableHash]
    public readonly List<Data.ID<PartCategory>> ExcludeCategories;
    /// <summary>
    /// Required rotation of checkPart relative to sourcePart, compared against the wrapped rotation
    /// difference computed in IsMatch.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public int? Rot;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool? FlipX;
    /// <summary>
    /// Inclusive bounds for the left edge of checkPart's source-relative rectangle; Right, Top and
    /// Bottom work the same way for their edges.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public Range<int>? Left;
    [Serialize(Optional = true)]
    [PortableHash]
    public Range<int>? Right;
    [Serialize(Optional = true)]
    [PortableHash]
    public Range<int>? Top;
    [Serialize(Optional = true)]
    [PortableHash]
    public Range<int>? Bottom;

    [GenericConstructor]
    public RelativePartCriteria(GenericSerialReader reader)
    {
        // ReflectiveRead fills the attributed optional fields; the lists are filled by hand below
        // so that both plural and singular keys are accepted.
        reader.ReflectiveRead(this);
        if (reader.HasValueAt("IDs"))
            IDs = reader.ReadFromPath<List<Data.ID<PartRules>>>("IDs");
        // A singular key appends one entry after the list key, so IDs: [A, B] plus ID: C gives [A,
        // B, C]; ??= creates the list when only the singular key is present.
        if (reader.HasValueAt("ID"))
        {
            IDs ??= new List<Data.ID<PartRules>>();
            IDs.Add(reader.ReadFromPath<Data.ID<PartRules>>("ID"));
        }

        if (reader.HasValueAt("Categories"))
            Categories = reader.ReadFromPath<List<Data.ID<PartCategory>>>("Categories");
        if (reader.HasValueAt("Category"))
        {
            Categories ??= new List<Data.ID<PartCategory>>();
            Categories.Add(reader.ReadFromPath<Data.ID<PartCategory>>("Category"));
        }

        if (reader.HasValueAt("ExcludeIDs"))
            ExcludeIDs = reader.ReadFromPath<List<Data.ID<PartRules>>>("ExcludeIDs");
        if (reader.HasValueAt("ExcludeID"))
        {
            ExcludeIDs ??= new List<Data.ID<PartRules>>();
            ExcludeIDs.Add(reader.ReadFromPath<Data.ID<PartRules>>("ExcludeID"));
        }

        if (reader.HasValueAt("ExcludeCategories"))
            ExcludeCategories = reader.ReadFromPath<List<Data.ID<PartCategory>>>("ExcludeCategories");
        if (reader.HasValueAt("ExcludeCategory"))
        {
            ExcludeCategories ??= new List<Data.ID<PartCategory>>();
            ExcludeCategories.Add(reader.ReadFromPath<Data.ID<PartCategory>>("ExcludeCategory"));
        }
    }

    public bool IsMatch(PartInfo sourcePart, PartInfo checkPart)
    {
        // Include filters pass if any entry matches; exclude filters fail if any entry matches.
        if (IDs is not null && !IDs.AnyF(id => checkPart.Rules.ID == id))
            return false;
        if (ExcludeIDs is not null && ExcludeIDs.AnyF(id => checkPart.Rules.ID == id))
            return false;
        if (Categories is not null && !Categories.AnyF(category => checkPart.Rules.TypeCategories.Contains(category)))
            return false;
        if (ExcludeCategories is not null && ExcludeCategories.AnyF(category => checkPart.Rules.TypeCategories.Contains(category)))
            return false;
        if (Rot is {} rot)
        {
            // The rotation difference is wrapped into the range 0 to 3 before it is compared with
            // Rot.
            var checkPartRotRel = Mathx.Wrap(checkPart.Rotation - sourcePart.Rotation, 0, 3);
            if (checkPartRotRel != rot)
                return false;
        }
        if (FlipX is {} flipX)
        {
            // A Rot-style relative test: true requires the two parts to have different flips, and
            // false requires the same flip.
            var checkPartFlipRel = (checkPart.FlipX != sourcePart.FlipX);
            if (checkPartFlipRel != flipX)
                return false;
        }

        // Computed only after the identity, rotation and flip checks pass, so the edge ranges
        // below are measured in the source part's frame.
        var relativeRect = sourcePart.Rules.GetRulesRelativeRect(checkPart.Rect, sourcePart.Location, sourcePart.Rotation, sourcePart.FlipX);
        if (Left is {} left)
        {
            // Both bounds are inclusive, so a Left range of 1..2 accepts edge values 1 and 2 and
            // rejects 0 and 3.
            if (relativeRect.Left < left.Min || relativeRect.Left > left.Max)
                return false;
        }
        if (Right is {} right)
        {
            if (relativeRect.Right < right.Min || relativeRect.Right > right.Max)
                return false;
        }
        if (Top is {} top)
        {
            if (relativeRect.Top < top.Min || relativeRect.Top > top.Max)
                return false;
        }
        if (Bottom is {} bottom)
        {
            if (relativeRect.Bottom < bottom.Min || relativeRect.Bottom > bottom.Max)
                return false;
        }
        
        return true;
    }
}
