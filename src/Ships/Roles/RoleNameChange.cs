using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
internal record struct RoleNameChange(int RoleID, string FromName, string ToName)
{
	[Serialize]
	public int RoleID = RoleID;
	[Serialize]
	public string FromName = FromName;
	[Serialize]
	public string ToName = ToName;

	/// <summary>
	/// Swaps From and To, keeping RoleID, so applying the result undoes this rename.
	/// </summary>
	public readonly RoleNameChange Reverse()
	{
		var result = this;
		result.FromName = ToName;
		result.ToName = FromName;
		return result;
	}
}
