/*
 * Sends a list of ships and one flag through the input queue; on each peer Execute sets
 * SelfInvulnerable on each listed ship still in that peer's simulation.
 */
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Makes the listed ships invulnerable, or vulnerable again. Ships that left the simulation
/// meanwhile are skipped.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetInvulnerable")]
class MPSetInvulnerableInput : MPInput
{
	public override bool IsEmpty => Ships.Count == 0;

	[Serialize(ReadContentOnly = true)]
	public List<Ship> Ships { get; } = new List<Ship>();

	[Serialize]
	public bool Invulnerable { get; private set; }

	public MPSetInvulnerableInput(IEnumerable<Ship> ships, bool invulnerable)
	{
		Ships.AddRange(ships);
		Invulnerable = invulnerable;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		foreach (var ship in Ships)
		{
			// A null entry, or a ship no longer in game.Sim, is skipped, so a ship destroyed
			// between sending and running changes nothing.
			if (ship == null || !ship.ExistsInSim(game.Sim))
				continue;
			ship.SelfInvulnerable = Invulnerable;
		}
	}
}
