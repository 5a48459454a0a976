/*
 * Holds the serialized and portably hashed color settings for roles: a default color, a color for
 * new roles, and float ranges named S and V.
 */
using Halfling;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class RoleRules
{
	[Serialize]
	public Color DefaultRoleColor;
	[Serialize]
	public Color NewRoleColor;
	[Serialize]
	public Range<float> RoleColorSRange;
	[Serialize]
	public Range<float> RoleColorVRange;
}
