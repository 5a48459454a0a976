/*
 * Multiplayer input that stores the given ship as the sending player's cull lock, keyed by player
 * ID, replacing any earlier entry without a permission or existence check.
 */
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetCullLock")]
internal class MPSetCullLockInput : MPInput
{
	[Serialize]
	public Ship Ship { get; private set; }

	public MPSetCullLockInput(Ship ship)
	{
		Ship = ship;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		game.Sim.Mode.CullLocks[playerID] = Ship;
	}
}
