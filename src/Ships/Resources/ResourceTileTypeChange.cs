/*
 * Describes one recorded change to a ship cell's resource type as a from/to pair, serialized field
 * by field. Either side may be null, meaning the cell has no type.
 */
using Garvetix.Data;
using Garvetix.Resources;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.Resources;

[ReflectiveSerialization(Explicit = true)]
record struct ResourceTileTypeChange(
    IntVector2 ShipCell,
    ID<ResourceRules>? FromResourceType,
    ID<ResourceRules>? ToResourceType) {
    [Serialize]
    public IntVector2 ShipCell = ShipCell;
    [Serialize]
    public ID<ResourceRules>? FromResourceType = FromResourceType;
    [Serialize]
    public ID<ResourceRules>? ToResourceType = ToResourceType;

    /// <summary>
    /// Swapping From and To gives the change that undoes this one.
    /// </summary>
    public readonly ResourceTileTypeChange Reverse() =>
        new(ShipCell, ToResourceType, FromResourceType);
}
