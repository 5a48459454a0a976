/*
 * Multiplayer input that stores a toggle mode for one part's toggle control in ship metadata, then
 * notifies the matching blueprint part so it can react.
 */
using System;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetUIToggleMetadata")]
internal class MPSetUIToggleMetadataInput : MPInput
{
	[Serialize]
	public Ship Ship { get; private set; }

	[Serialize]
	public PartSaveData Part { get; private set; }

	[Serialize]
	public ID<PartToggleGuiRules> ToggleID { get; private set; }

	[Serialize]
	public int Mode { get; private set; }

	public MPSetUIToggleMetadataInput(Ship ship, PartSaveData part, ID<PartToggleGuiRules> toggleID, int mode)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		Ship = ship;
		Part = part;
		ToggleID = toggleID;
		Mode = mode;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		if (Ship == null || (!Ship.Commands.IsCommandableBy(playerIndex) && !force))
		{
			return;
		}
		(PartSaveData, ID<PartToggleGuiRules>) key = (Part, ToggleID);
		// Overwrites any earlier mode for the same part and toggle ID pair.
		Ship.Metadata.PartUIToggleStates[key] = Mode;
		// The state is stored even when no matching normal blueprint part is found; only the
		// notification is skipped.
		BlueprintPart exactPart = Ship.BlueprintParts.GetExactPart(Part, PartRectType.Normal);
		exactPart?.OnPartUIToggleStatesChanged();
	}
}
