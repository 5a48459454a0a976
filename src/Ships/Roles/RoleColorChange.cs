using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
internal record struct RoleColorChange(int RoleID, Color FromColor, Color ToColor)
{
	[Serialize]
	public int RoleID = RoleID;
	[Serialize]
	public Color FromColor = FromColor;
	[Serialize]
	public Color ToColor = ToColor;

	/// <summary>
	/// Swaps From and To, keeping RoleID, so applying the result undoes this recolour.
	/// </summary>
	public readonly RoleColorChange Reverse()
	{
		var result = this;
		result.FromColor = ToColor;
		result.ToColor = FromColor;
		return result;
	}
}
