using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
internal record struct RoleAssignmentPriorityChange(int RoleID, int FromPriority, int ToPriority)
{
	[Serialize]
	public int RoleID = RoleID;
	[Serialize]
	public int FromPriority = FromPriority;
	[Serialize]
	public int ToPriority = ToPriority;

	/// <summary>
	/// Swaps From and To, keeping RoleID, so applying the result undoes this change.
	/// </summary>
	public readonly RoleAssignmentPriorityChange Reverse()
	{
		var result = this;
		result.FromPriority = ToPriority;
		result.ToPriority = FromPriority;
		return result;
	}
}
