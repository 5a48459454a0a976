using System;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation.Doodads;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Gives a point of interest a name of its own; an empty name goes back to the rules' name.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetPOICustomName")]
class MPSetPOICustomNameInput : MPInput
{
	[Serialize]
	public Doodad POI { get; private set; }

	[Serialize]
	public string Name { get; private set; }

	public MPSetPOICustomNameInput(POIDoodad poi, string name)
	{
		POI = poi ?? throw new ArgumentNullException(nameof(poi));
		Name = name ?? "";
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		if (POI is POIDoodad poi && poi.Root == game.Sim)
			poi.CustomName = Name.Length == 0 ? null : Name;
	}
}
