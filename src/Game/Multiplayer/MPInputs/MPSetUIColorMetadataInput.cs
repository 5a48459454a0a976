/*
 * Multiplayer input that records a colour for one part's colour control in ship metadata. The
 * value is keyed by the part and the colour control ID, and each new value overwrites the earlier
 * one for that pair.
 */
using System;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Halfling.Graphics;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetUIColorMetadata")]
internal class MPSetUIColorMetadataInput : MPInput
{
	[Serialize]
	public Ship Ship { get; private set; }

	[Serialize]
	public PartSaveData Part { get; private set; }

	[Serialize]
	public ID<PartColorGuiRules> ColorID { get; private set; }

	[Serialize]
	public Color Color { get; private set; }

	public MPSetUIColorMetadataInput(Ship ship, PartSaveData part, ID<PartColorGuiRules> colorID, Color color)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		Ship = ship;
		// Part is not checked for null, so a null part becomes part of the key as is.
		Part = part;
		ColorID = colorID;
		Color = color;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		// Only command rights or force are checked; the ship's presence in the simulation is not.
		if (Ship != null && (Ship.Commands.IsCommandableBy(playerIndex) || force))
		{
			(PartSaveData, ID<PartColorGuiRules>) key = (Part, ColorID);
			Ship.Metadata.PartUIColorValues[key] = Color;
		}
	}
}
