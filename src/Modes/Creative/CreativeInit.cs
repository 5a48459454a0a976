/*
 * Carries the creative setup chosen before a game starts (players, seed, map size index and
 * generation flags) and turns it into a running game. CreateGame passes this same instance to the
 * CreativeGameModeManager, so the mode manager can read both settings.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Modes.Creative;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Creative")]
class CreativeInit : GameInit
{
	[Serialize]
	public int MapSizeIndex;

	[Serialize]
	public SimGenerationFlags SimGenFlags;

	public override bool HasTeams => true;

	public CreativeInit(List<MPPlayerInit> mpPlayers, int mapSizeIndex, SimGenerationFlags simGenFlags, ulong randSeed)
		: base(mpPlayers, randSeed)
	{
		MapSizeIndex = mapSizeIndex;
		SimGenFlags = simGenFlags;
	}

	public override GameRoot CreateGame(NetManagerFactory netManager)
	{
		return new GameRoot(new GameModeFactory((g_) => new CreativeGameModeManager(g_, this)), netManager);
	}
}
