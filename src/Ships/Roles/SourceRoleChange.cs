/*
 * A serializable record of a source part's role switching between two role IDs; Reverse swaps them
 * to describe the opposite change.
 */
using Garvetix.Ships.Parts;
using Halfling.Serialization;
namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
internal record struct SourceRoleChange(PartInfo SourcePart, int FromRoleID, int ToRoleID)
{
	[Serialize] public PartInfo SourcePart = SourcePart;
	[Serialize] public int FromRoleID = FromRoleID;
	[Serialize] public int ToRoleID = ToRoleID;

	public readonly SourceRoleChange Reverse() => new(this.SourcePart, this.ToRoleID, this.FromRoleID);
}
