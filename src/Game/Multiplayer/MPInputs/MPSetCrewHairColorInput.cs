/*
 * Sets a crew member's hair colour index. ExecuteLocalImmediate assigns it unchecked. Execute
 * assigns it only when the crew's home ship is in the sim and commandable by the sender.
 */
using System;
using Halfling.Network;
using Halfling.Serialization;
using Garvetix.Crew;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCrewHairColor")]
	class MPSetCrewHairColorInput : MPInput
	{
		[Serialize] public CrewSoul Crew { get; private set; }
		[Serialize] public uint HairColorIndex { get; private set; }

		public MPSetCrewHairColorInput(CrewSoul crew, uint hairColorIndex)
		{
			if (crew == null)
				throw new ArgumentNullException(nameof(crew));

			Crew = crew;
			HairColorIndex = hairColorIndex;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			Crew.HairColorIndex = HairColorIndex;
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// No home ship means no permission check is possible, so the input is dropped. The
			// index is not range-checked here.
			if (Crew?.HomeShip == null ||
				!Crew.HomeShip.ExistsInSim(game.Sim) ||
				!Crew.HomeShip.Commands.IsCommandableBy(playerIndex))
				return;

			Crew.HairColorIndex = HairColorIndex;
		}
	}
}
