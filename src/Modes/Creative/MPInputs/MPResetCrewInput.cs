using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Restaffs the listed ships: every empty crew slot gets a new crew member at a random part, so a
/// ship that lost crew in battle is fully crewed again. Ships that left the simulation are skipped.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ResetCrew")]
class MPResetCrewInput : MPInput
{
	public override bool IsEmpty => Ships.Count == 0;

	[Serialize(ReadContentOnly = true)]
	public List<Ship> Ships { get; } = new List<Ship>();

	public MPResetCrewInput(IEnumerable<Ship> ships)
	{
		Ships.AddRange(ships);
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		foreach (var ship in Ships)
		{
			if (ship == null || !ship.ExistsInSim(game.Sim))
				continue;
			int missing = ship.Crew.RemainingCrewCapacity;
			if (missing > 0)
				ship.Crew.CreateCrewsAtRandomParts(missing);
		}
	}
}
