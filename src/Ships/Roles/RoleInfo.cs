using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Roles;

/// <summary>
/// A role and the index it is added at or removed from, as recorded in a RoleUpdateInfo.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal record struct RoleInfo(Role Role, int Index)
{
	[Serialize]
	public Role Role = Role;
	[Serialize]
	public int Index = Index;

	/// <summary>
	/// Roles compare by RoleEquals, so a batch read back from the network matches the local copy it
	/// was recorded from.
	/// </summary>
	public readonly bool Equals(RoleInfo other)
	{
		return Index == other.Index && (Role?.RoleEquals(other.Role) ?? other.Role is null);
	}

	public readonly override int GetHashCode() => HashCode.Combine(Role?.ID, Index);
}
