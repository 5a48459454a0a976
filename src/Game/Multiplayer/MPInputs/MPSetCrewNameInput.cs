/*
 * Sets a crew member's name, cut to at most 30 characters. The local path applies it unchecked.
 * Execute requires the crew's home ship to be in the sim and commandable by the sender.
 */
using System;
using Halfling.Network;
using Halfling.Serialization;
using Garvetix.Crew;
using static Halfling.Mathx;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCrewName")]
	class MPSetCrewNameInput : MPInput
	{
		[Serialize] public CrewSoul Crew { get; private set; }
		[Serialize] public string Name { get; private set; }

		public MPSetCrewNameInput(CrewSoul crew, string name)
		{
			if (crew == null)
				throw new ArgumentNullException(nameof(crew));

			Crew = crew;
			Name = name;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			// Min keeps Substring in range: a 45-character name keeps its first 30, and a
			// 12-character name stays whole.
			Crew.Name = Name.Substring(0, Min(Name.Length, 30));
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// Crew with no home ship, or on a ship the sender cannot command, keep their old name.
			if (Crew?.HomeShip == null ||
				!Crew.HomeShip.ExistsInSim(game.Sim) ||
				!Crew.HomeShip.Commands.IsCommandableBy(playerIndex))
				return;

			Crew.Name = Name.Substring(0, Min(Name.Length, 30));
		}
	}
}
