/*
 * A multiplayer input that moves money between players. The sender is the player who issued the
 * input, passed to Execute as playerID, and only the receiver is stored in the input.
 */
using System;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "TransferMoney")]
	class MPTransferMoneyInput : MPInput
	{
		[Serialize]
		public int Amount { get; private set; }
		[Serialize]
		public MessengerID ToPlayerID { get; private set; }

		public MPTransferMoneyInput(int amount, MessengerID toPlayerID)
		{
			if (amount <= 0)
				throw new ArgumentOutOfRangeException(nameof(amount));

			Amount = amount;
			ToPlayerID = toPlayerID;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Amount <= 0)
				return;

			PlayerState fromPlayerState = game.GetPlayerState(playerID, true);
			PlayerState toPlayerState = game.GetPlayerState(ToPlayerID, true);

			// A transfer larger than the sender's money is dropped whole; with 100 held, 150 is
			// ignored, while 100 goes through and leaves the sender at 0.
			if (Amount > fromPlayerState.Money)
				return;

			fromPlayerState.AddMoney(-Amount);
			toPlayerState.AddMoney(Amount);
		}
	}
}
