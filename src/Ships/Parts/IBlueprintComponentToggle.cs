using System;
using Garvetix.Data;
using Garvetix.Game;

namespace Garvetix.Ships.Parts;

/// <summary>
/// Component rules of a toggle that has a state in a blueprint too, read from the part's UI toggle
/// modes, so a design's toggled components (their costs, their blueprint drawing) follow it.
/// </summary>
internal interface IBlueprintComponentToggle
{
	/// <summary>
	/// Whether the toggle is on for a part of these rules whose toggles are in the modes
	/// getToggleMode gives (null for a toggle left at its default).
	/// </summary>
	bool IsBlueprintToggleOn(PartRules partRules, Func<ID<PartToggleGuiRules>, int?> getToggleMode);
}
