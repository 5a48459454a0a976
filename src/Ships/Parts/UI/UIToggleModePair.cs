using Garvetix.Data;
using Garvetix.Game;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.UI;

/// <summary>
/// Represents a value of a boolean or integer toggle-button
/// by specifying what toggle is meant and what mode it must be in.
/// </summary>
[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
record struct UIToggleModePair(ID<PartToggleGuiRules> ToggleID, int Mode)
{
	/// <summary>
	/// Mode is an int, so one pair can name a boolean toggle or a multi-mode toggle.
	/// </summary>
	[Serialize, PortableHash]
	public ID<PartToggleGuiRules> ToggleID = ToggleID;

	/// <summary>
	/// Mode is hashed, so pairs naming the same toggle in different modes hash apart.
	/// </summary>
	[Serialize, PortableHash]
	public int Mode = Mode;
}
