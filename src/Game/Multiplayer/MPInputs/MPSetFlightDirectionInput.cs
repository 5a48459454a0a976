/*
 * Multiplayer input that sets a ship's flight direction. ExecuteLocalImmediate changes only the
 * displayed part of the ship's value so the sender sees the choice at once, while Execute replaces
 * the whole value.
 */
using System;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetFlightDirection")]
internal class MPSetFlightDirectionInput : MPInput
{
	[Serialize]
	public Ship Ship { get; private set; }

	[Serialize]
	public ShipFlightDirection FlightDirection { get; private set; }

	public MPSetFlightDirectionInput(Ship ship, ShipFlightDirection flightDirection)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		Ship = ship;
		FlightDirection = flightDirection;
	}

	public override void ExecuteLocalImmediate(GameRoot game)
	{
		if (Ship.ExistsInSim(game.Sim))
		{
			// The value is read, its Displayed part changed, then assigned back so the metadata
			// setter receives the edit.
			MPValue<ShipFlightDirection> flightDirection = Ship.Metadata.FlightDirection;
			flightDirection.Displayed = FlightDirection;
			Ship.Metadata.FlightDirection = flightDirection;
		}
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		// Force bypasses both the command and the existence check, but a null ship still does
		// nothing.
		if (Ship != null && ((Ship.Commands.IsCommandableBy(playerIndex) && Ship.ExistsInSim(game.Sim)) || force))
		{
			Ship.Metadata.FlightDirection = new MPValue<ShipFlightDirection>(FlightDirection);
		}
	}
}
