using System;
using Garvetix.Data;
using Garvetix.Game;

namespace Garvetix.Ships.Parts;

/// <summary>
/// Component rules of a multi-mode toggle that has a mode in a blueprint too, read from the part's
/// UI toggle modes.
/// </summary>
internal interface IBlueprintComponentMode
{
	/// <summary>
	/// The mode for a part of these rules whose toggles are in the modes getToggleMode gives (null
	/// for a toggle left at its default).
	/// </summary>
	int GetBlueprintMode(PartRules partRules, Func<ID<PartToggleGuiRules>, int?> getToggleMode);
}
