/*
 * Carries one flag from a player through the multiplayer input queue; Execute writes it into the
 * creative game mode manager, so every peer that runs the input ends with the same setting.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Sets whether destroyed parts drop resources at the full chance (CreativeSimModeManager.GetNuggetDropChance).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetDestructionDropsResources")]
class MPSetDestructionDropsResourcesInput : MPInput
{
	[Serialize]
	public bool DestructionDropsResources { get; private set; }

	public MPSetDestructionDropsResourcesInput(bool destructionDropsResources)
	{
		DestructionDropsResources = destructionDropsResources;
	}

	/// <summary>
	/// The cast needs game.Mode to be a CreativeGameModeManager, or it throws InvalidCastException.
	/// </summary>
	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		((CreativeGameModeManager)game.Mode).DestructionDropsResources = DestructionDropsResources;
	}
}
