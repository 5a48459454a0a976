/*
 * Multiplayer input that sets modes on part UI toggles. Execute works in two passes over a pooled
 * temporary list: first every entry is checked, then every accepted entry is applied and its
 * blueprint part notified. Because of this, each check sees the state from before this input, not
 * the result of earlier entries.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Parts.UI;
using Halfling.Collections;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetUIToggles")]
internal class MPSetUITogglesInput : MPInput
{
	[Serialize(ReadContentOnly = true)]
	public List<(PartUIToggle, int)> ToggleValues { get; } = new List<(PartUIToggle, int)>();

	/// <summary>
	/// Lets build-mode toggles pass without command rights when their rules allow it and
	/// construction on the ship is legal.
	/// </summary>
	[Serialize(Optional = true)]
	public bool IsBuildMode { get; set; }

	public override bool IsEmpty => ToggleValues.Count == 0;

	public MPSetUITogglesInput()
	{
	}

	public MPSetUITogglesInput(PartUIToggle toggle, int value)
	{
		if (toggle == null)
		{
			throw new ArgumentNullException("toggle");
		}
		ToggleValues.Add((toggle, value));
	}

	public MPSetUITogglesInput(IDictionary<PartUIToggle, int> toggleValues)
	{
		if (toggleValues == null)
		{
			throw new ArgumentNullException("toggleValues");
		}
		foreach (KeyValuePair<PartUIToggle, int> toggleValue in toggleValues)
		{
			ToggleValues.Add((toggleValue.Key, toggleValue.Value));
		}
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		using TempList<(PartUIToggle, int)> tempList = TempList<(PartUIToggle, int)>.Alloc();
		foreach (var (toggle, value) in ToggleValues)
		{
			// Null toggles are dropped even when forced.
			if (toggle == null)
			{
				continue;
			}
			// Unless forced, the toggle's ship must exist, the toggle must be operational, its
			// part not destroyed, and the chosen value not locked by the game mode. Then either
			// the build-mode path applies (flag set, rule allows it, construction legal) or
			// command rights are checked, but only if the rules require them.
			if (force || (toggle.Ship != null && toggle.IsOperational && toggle.Ship.ExistsInSim(game.Sim) && !toggle.Part.IsDestroyed && (!game.Mode.IsToggleChoiceLocked(toggle.Part.Rules, toggle.Rules.ToggleID, value, toggle.Ship)) && ((IsBuildMode && toggle.Rules.AlwaysAllowInBuildMode && toggle.Ship.IsConstructionLegal) || (!toggle.Rules.RequiresCommand || toggle.Ship.Commands.CanExecuteCommandsFrom(playerIndex)))))
			{
				tempList.Add((toggle, value));
			}
		}
		// Entries are applied in list order, so a toggle listed twice ends with its last accepted
		// value.
		foreach (var (acceptedToggle, mode) in tempList)
		{
			acceptedToggle.Mode = mode;
			acceptedToggle.Part.MatchingBlueprintPart?.OnPartUIToggleStatesChanged();
		}
	}
}
