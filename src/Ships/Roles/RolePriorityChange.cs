/*
 * Records one role's priority change under a priority key, as old and new values, and can build
 * the change that undoes it.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
internal record struct RolePriorityChange(int RoleID, PriorityKey PriorityKey, int FromPriority, int ToPriority)
{
	[Serialize]
	public int RoleID = RoleID;
	[Serialize]
	public PriorityKey PriorityKey = PriorityKey;
	[Serialize]
	public int FromPriority = FromPriority;
	[Serialize]
	public int ToPriority = ToPriority;

	public readonly RolePriorityChange Reverse()
	{
		// Copying this keeps RoleID and PriorityKey, and swapping the two priorities undoes the
		// change: 3→5 becomes 5→3.
		var result = this;
		result.FromPriority = ToPriority;
		result.ToPriority = FromPriority;
		return result;
	}
}
