using Garvetix.Data;
using Garvetix.Localization;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Game.Gui.Build;

/// <summary>
/// A group of the build palette. Parts, doors and techs name the groups they are listed under by
/// ID; the groups are shown in the order of BuildGuiRules.EditorGroups.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class EditorGroupRules
{
	[Serialize]
	public ID<EditorGroupRules> ID;

	[Serialize]
	public KeyString NameKey;

	[Serialize(Optional = true)]
	public KeyString TipKey;

	[Serialize]
	public ISprite Icon;
}
