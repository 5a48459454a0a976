/*
 * Sends the friendly fire flag through the input queue; on each peer Execute stores it on the
 * creative game mode manager.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Turns creative mode's friendly fire on or off for everyone (CreativeSimModeManager.CanDamage).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetFriendlyFire")]
class MPSetFriendlyFireInput : MPInput
{
	[Serialize]
	public bool FriendlyFire { get; private set; }

	public MPSetFriendlyFireInput(bool friendlyFire)
	{
		FriendlyFire = friendlyFire;
	}

	/// <summary>
	/// The cast needs game.Mode to be a CreativeGameModeManager, or it throws.
	/// </summary>
	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		((CreativeGameModeManager)game.Mode).FriendlyFire = FriendlyFire;
	}
}
