/*
 * A serializable record pairing a supplier part with a target part, each stored as PartInfo.
 */
using Garvetix.Ships.Parts;
using Halfling.Serialization;

namespace Garvetix.Ships.Resources;

[ReflectiveSerialization(Explicit = true)]
internal record struct SupplierTargetChange(
	PartInfo SupplierPart,
	PartInfo TargetPart
) {
	[Serialize]
	public PartInfo SupplierPart = SupplierPart;

	[Serialize]
	public PartInfo TargetPart = TargetPart;
}
