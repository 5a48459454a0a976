/*
 * A serializable record pairing a source part with the part it targets.
 */
using Garvetix.Ships.Parts;
using Halfling.Serialization;
namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
internal record struct SourceTargetChange(PartInfo SourcePart, PartInfo TargetPart)
{
	[Serialize] public PartInfo SourcePart = SourcePart;
	[Serialize] public PartInfo TargetPart = TargetPart;
}
