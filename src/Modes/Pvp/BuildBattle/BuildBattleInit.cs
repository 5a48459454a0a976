using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp.BuildBattle
{
    /// <summary>
    /// Settings of a build-battle game: the players and how many rounds they play.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "BuildBattle")]
    internal class BuildBattleInit : GameInit
    {
        [Serialize]
        public int Rounds;

        public override bool HasTeams => false;

        /// <summary>
        /// The number of rounds the game lasts.
        /// </summary>
        public int GetMaxRoundsThisGame => Rounds;

        public BuildBattleInit(List<MPPlayerInit> mpPlayers, ulong randSeed, int rounds)
            : base(mpPlayers, randSeed)
        {
            Rounds = rounds;
        }

        public override GameRoot CreateGame(NetManagerFactory netManager) =>
            new GameRoot(g => new BuildBattleGameModeManager(g, this), netManager);
    }
}
