using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Sets how construction is paid for in the creative game (free build is InstantCredits). Which
/// modes a player may choose is decided by CreativeGameModeManager.AllowMPInput.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetConstructionMode")]
class MPSetConstructionModeInput : MPInput
{
	[Serialize]
	public ConstructionMode ConstructionMode { get; private set; }

	public MPSetConstructionModeInput(ConstructionMode constructionMode)
	{
		ConstructionMode = constructionMode;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		((CreativeGameModeManager)game.Mode).ConstructionMode = ConstructionMode;
	}
}
