using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
internal record struct RoleMove(int RoleID, int FromIndex, int ToIndex)
{
	[Serialize]
	public int RoleID = RoleID;
	[Serialize]
	public int FromIndex = FromIndex;
	[Serialize]
	public int ToIndex = ToIndex;

	/// <summary>
	/// Moves the role back from ToIndex to FromIndex; reversing twice restores the move.
	/// </summary>
	public readonly RoleMove Reverse()
	{
		var result = this;
		result.FromIndex = ToIndex;
		result.ToIndex = FromIndex;
		return result;
	}
}
