/*
 * Sets or clears a crew member's favorite flag. The local path assigns it straight away. Execute
 * first requires the crew's home ship to exist in the sim and be commandable by the sender.
 */
using System;
using Halfling.Network;
using Halfling.Serialization;
using Garvetix.Crew;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCrewFavorite")]
	class MPSetCrewFavoriteInput : MPInput
	{
		[Serialize] public CrewSoul Crew { get; private set; }
		[Serialize] public bool IsFavorite { get; private set; }

		public MPSetCrewFavoriteInput(CrewSoul crew, bool isFavorite)
		{
			if (crew == null)
				throw new ArgumentNullException(nameof(crew));

			Crew = crew;
			IsFavorite = isFavorite;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			Crew.IsFavorite = IsFavorite;
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// A crew with no home ship, or one on a ship the sender cannot command, keeps its old
			// flag.
			if (Crew?.HomeShip == null ||
				!Crew.HomeShip.ExistsInSim(game.Sim) ||
				!Crew.HomeShip.Commands.IsCommandableBy(playerIndex))
				return;

			Crew.IsFavorite = IsFavorite;
		}
	}
}
