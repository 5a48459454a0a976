/*
 * A multiplayer input that ends one ship's call to another: Execute removes the caller from the
 * callee's entry in the career mode's OpenComms table and drops the entry once no callers remain,
 * so the table keeps no empty entries.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CloseComms")]
	class MPCloseCommsInput : MPInput
	{
		[Serialize]
		public Ship Caller { get; private set; }
		[Serialize]
		public Ship Callee { get; private set; }

		public MPCloseCommsInput(Ship caller, Ship callee)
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
			// If either ship is null, the input has no effect.
			if (Caller is null || Callee is null)
				return;

			var mode = (CareerSimModeManager)game.Sim.Mode;
			if (mode.OpenComms.TryGetValue(Callee, out var openCommTo))
			{
				openCommTo.Remove(Caller);
				if (openCommTo.Count == 0)
					mode.OpenComms.Remove(Callee);
			}
		}
	}
}
