/*
 * Multiplayer input that sets colours on part UI colour controls, one pair per entry. Execute
 * checks and applies each entry independently, in list order, so a later entry for the same
 * control wins.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Parts.UI;
using Halfling.Collections;
using Halfling.Graphics;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetUIColors")]
internal class MPSetUIColorsInput : MPInput
{
	[Serialize(ReadContentOnly = true)]
	public List<(PartUIColor, Color)> ColorValues { get; } = new List<(PartUIColor, Color)>();

	[Serialize(Optional = true)]
	public bool IsBuildMode { get; set; }

	/// <summary>
	/// Empty when no colour pairs are held, whichever constructor was used.
	/// </summary>
	public override bool IsEmpty => ColorValues.Count == 0;

	public MPSetUIColorsInput()
	{
	}

	public MPSetUIColorsInput(PartUIColor uiColor, Color color)
	{
		if (uiColor == null)
		{
			throw new ArgumentNullException("uiColor");
		}
		ColorValues.Add((uiColor, color));
	}

	public MPSetUIColorsInput(IDictionary<PartUIColor, Color> colorValues)
	{
		if (colorValues == null)
		{
			throw new ArgumentNullException("colorValues");
		}
		// One pair is added per dictionary entry, so this path never repeats a control.
		foreach (KeyValuePair<PartUIColor, Color> colorValue in colorValues)
		{
			ColorValues.Add((colorValue.Key, colorValue.Value));
		}
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		foreach (var (partUIColor, color) in ColorValues)
		{
			// Null controls are skipped even when forced. Otherwise force skips every check;
			// without it the ship must exist in the simulation and the control must be operational
			// with its part not destroyed. Command rights are needed only when the control's rules
			// require them.
			if (partUIColor == null || (!force && ((partUIColor.Ship == null || !partUIColor.IsOperational || !partUIColor.Ship.ExistsInSim(game.Sim)) || partUIColor.Part.IsDestroyed || (partUIColor.Rules.RequiresCommand && !partUIColor.Ship.Commands.CanExecuteCommandsFrom(playerIndex)))))
			{
				continue;
			}
			partUIColor.Color = color;
		}
	}
}
