/*
 * A multiplayer input that opens a call from one ship to another and pairs with the close-comms
 * input: Execute records the caller under the callee in OpenComms.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "OpenComms")]
	class MPOpenCommsInput : MPInput
	{
		[Serialize]
		public Ship Caller { get; private set; }
		[Serialize]
		public Ship Callee { get; private set; }

		public MPOpenCommsInput(Ship caller, Ship callee)
		{
			if (caller is null)
				throw new System.ArgumentNullException(nameof(caller));
			if (callee is null)
				throw new System.ArgumentNullException(nameof(callee));

			Caller = caller;
			Callee = callee;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Caller is null || Callee is null)
				return;

			var mode = (CareerSimModeManager)game.Sim.Mode;
			// The call is recorded only if the callee still exists in the simulation, the caller
			// may call it and the callee will answer; otherwise nothing changes.
			if (Callee.ExistsInSim(game.Sim, true) && mode.CanShipCallShip(Caller, Callee) && mode.WillShipAnswerCall(Caller, Callee))
			{
				// The callee's collection is created when its first caller arrives.
				if (!mode.OpenComms.TryGetValue(Callee, out var openCommTo))
					mode.OpenComms.Add(Callee, openCommTo = new());
				openCommTo.Add(Caller);
			}
		}
	}
}
