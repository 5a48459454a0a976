using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;

namespace Garvetix.Modes.Career
{
	/// <summary>
	/// Settings that start a new career: map size, difficulties, the disabled features, and the
	/// starter ship's name and design, which travel with the init so every peer builds the same
	/// ship. Difficulty indexes below zero take the rules' middle choice.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Career")]
	class CareerInit : GameInit
	{
		[Serialize] public int MapSizeIndex;
		[Serialize] public int CombatDifficultyIndex;
		[Serialize] public int EconDifficultyIndex;
		[Serialize] public int CrewScarcityIndex;
		[Serialize] public bool DisableCrewConstruction;
		[Serialize] public bool DisableExploration;
		[Serialize] public bool DisableSalvaging;
		[Serialize] public string StarterShipName;
		[Serialize] public byte[] StarterShipData;

		public override bool HasTeams => false;

		public CareerInit(List<MPPlayerInit> mpPlayers, int mapSizeIndex, int combatDifficultyIndex, int econDifficultyIndex,
			int crewScarcityIndex, bool disableCrewConstruction, bool disableExploration, bool disableSalvaging,
			ulong randSeed, (string name, byte[] data) starterShip)
			: base(mpPlayers, randSeed)
		{
			MapSizeIndex = mapSizeIndex;
			CombatDifficultyIndex = combatDifficultyIndex;
			EconDifficultyIndex = econDifficultyIndex;
			CrewScarcityIndex = crewScarcityIndex;
			DisableCrewConstruction = disableCrewConstruction;
			DisableExploration = disableExploration;
			DisableSalvaging = disableSalvaging;
			StarterShipName = starterShip.name;
			StarterShipData = starterShip.data;
		}

		public override GameRoot CreateGame(NetManagerFactory netManager)
		{
			return new GameRoot(g => new CareerGameModeManager(g, this), netManager);
		}
	}
}
