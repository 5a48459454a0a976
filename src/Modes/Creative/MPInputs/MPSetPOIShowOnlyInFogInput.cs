using System;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation.Doodads;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Sets whether a point of interest shows only under the fog of war (creative POI settings window).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetPOIShowOnlyInFog")]
class MPSetPOIShowOnlyInFogInput : MPInput
{
	[Serialize]
	public Doodad POI { get; private set; }

	[Serialize]
	public bool ShowOnlyInFog { get; private set; }

	public MPSetPOIShowOnlyInFogInput(POIDoodad poi, bool showOnlyInFog)
	{
		POI = poi ?? throw new ArgumentNullException(nameof(poi));
		ShowOnlyInFog = showOnlyInFog;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		if (POI is POIDoodad poi && poi.Root == game.Sim)
			poi.ShowOnlyInFog = ShowOnlyInFog;
	}
}
