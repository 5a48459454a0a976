/*
 * Multiplayer input that sets a ship's name, author and description together. It is applied only
 * when executed, for players who may command the ship or when forced.
 */
using System;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetShipInfo")]
internal class MPSetShipInfoInput : MPInput
{
	[Serialize]
	public Ship Ship { get; private set; }

	[Serialize]
	public string ShipName { get; private set; }

	[Serialize]
	public string Author { get; private set; }

	[Serialize]
	public string Description { get; private set; }

	public MPSetShipInfoInput(Ship ship, string shipName, string author, string description)
	{
		// All four values are required; an empty string passes, but null is rejected here.
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		if (shipName == null)
		{
			throw new ArgumentNullException("shipName");
		}
		if (author == null)
		{
			throw new ArgumentNullException("author");
		}
		if (description == null)
		{
			throw new ArgumentNullException("description");
		}
		Ship = ship;
		ShipName = shipName;
		Author = author;
		Description = description;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		// No existence check is made, only the command check.
		if (Ship != null && (Ship.Commands.IsCommandableBy(playerIndex) || force))
		{
			// Only the name is passed through sanitizing; author and description are stored as
			// received.
			Ship.Metadata.PlainShipName = TextUtils.SanitizeShipName(ShipName);
			Ship.Metadata.Author = Author;
			Ship.Metadata.Description = Description;
		}
	}
}
