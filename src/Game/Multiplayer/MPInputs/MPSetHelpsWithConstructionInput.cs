/*
 * Multiplayer input that sets whether a ship helps with construction. The sender sees the new flag
 * at once through the displayed part of the value, and Execute later replaces the whole value.
 */
using System;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetHelpsWithConstruction")]
internal class MPSetHelpsWithConstructionInput : MPInput
{
	[Serialize]
	public Ship Ship { get; private set; }

	[Serialize]
	public bool HelpsWithConstruction { get; private set; }

	public MPSetHelpsWithConstructionInput(Ship ship, bool helpsWithConstruction)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		Ship = ship;
		HelpsWithConstruction = helpsWithConstruction;
	}

	public override void ExecuteLocalImmediate(GameRoot game)
	{
		if (Ship.ExistsInSim(game.Sim))
		{
			// Read, change Displayed, then write back so the setter receives the edited value
			// while the confirmed part is kept.
			MPValue<bool> helpsWithConstruction = Ship.Metadata.HelpsWithConstruction;
			helpsWithConstruction.Displayed = HelpsWithConstruction;
			Ship.Metadata.HelpsWithConstruction = helpsWithConstruction;
		}
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		// Unlike flight direction, this requires crew-command rights rather than general command
		// rights; force skips both that and the existence check.
		if (Ship != null && ((Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex) && Ship.ExistsInSim(game.Sim)) || force))
		{
			Ship.Metadata.HelpsWithConstruction = new MPValue<bool>(HelpsWithConstruction);
		}
	}
}
