using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Turns creative mode's fog of war on or off for everyone (CreativeSimModeManager reads it to
/// decide whether teams see everything).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetFogOfWar")]
class MPSetFogOfWarInput : MPInput
{
	[Serialize]
	public bool FogOfWar { get; private set; }

	public MPSetFogOfWarInput(bool fogOfWar)
	{
		FogOfWar = fogOfWar;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		((CreativeGameModeManager)game.Mode).FogOfWar = FogOfWar;
	}
}
