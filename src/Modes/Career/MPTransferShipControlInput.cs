/*
 * A multiplayer input that hands one ship to another human player by rewriting the ship's player
 * indexes on Execute.
 */
using System;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "TransferShipControl")]
	class MPTransferShipControlInput : MPInput
	{
		[Serialize]
		public Ship Ship { get; private set; }
		[Serialize]
		public MessengerID ToPlayerID { get; private set; }

		public MPTransferShipControlInput(Ship ship, MessengerID toPlayerID)
		{
			if (ship is null)
				throw new ArgumentNullException(nameof(ship));

			Ship = ship;
			ToPlayerID = toPlayerID;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Ship is null)
				return;

			// Only the current owner of the ship can give away control.
			if (Ship.Metadata.PlayerIndex != playerIndex)
				return;

			int toPlayerIndex = game.GetHumanPlayerIndex(ToPlayerID, true);
			if (toPlayerIndex == -5)
				return;

			// Both the current and the original index are set to the receiver, so neither field
			// keeps the former owner.
			Ship.Metadata.PlayerIndex = toPlayerIndex;
			Ship.Metadata.OriginalPlayerIndex = toPlayerIndex;
		}
	}
}
