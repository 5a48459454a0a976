/*
 * Sets a crew member's appearance seed. The local path assigns it directly with no checks. Execute
 * assigns it only when the crew has a home ship that is in the sim and commandable by the sender.
 */
using System;
using Halfling.Network;
using Halfling.Serialization;
using Garvetix.Crew;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCrewAppearanceSeed")]
	class MPSetCrewAppearanceSeedInput : MPInput
	{
		[Serialize] public CrewSoul Crew { get; private set; }
		[Serialize] public uint AppearanceSeed { get; private set; }

		public MPSetCrewAppearanceSeedInput(CrewSoul crew, uint appearanceSeed)
		{
			if (crew == null)
				throw new ArgumentNullException(nameof(crew));

			Crew = crew;
			AppearanceSeed = appearanceSeed;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			Crew.AppearanceSeed = AppearanceSeed;
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// Crew without a home ship are ignored, since the permission check needs one.
			if (Crew?.HomeShip == null ||
				!Crew.HomeShip.ExistsInSim(game.Sim) ||
				!Crew.HomeShip.Commands.IsCommandableBy(playerIndex))
				return;

			Crew.AppearanceSeed = AppearanceSeed;
		}
	}
}
