/*
 * Records a role's toggle being set, assuming the previous state was the opposite of the new one.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
internal record struct RoleToggleChange(int RoleID, bool ToToggle)
{
	[Serialize]
	public int RoleID = RoleID;
	[Serialize]
	public bool ToToggle = ToToggle;

	public bool FromToggle => !ToToggle;
	public readonly RoleToggleChange Reverse()
	{
		var result = this;
		// Flipping ToToggle also flips the derived FromToggle, so true→false becomes false→true.
		result.ToToggle = !ToToggle;
		return result;
	}
}
