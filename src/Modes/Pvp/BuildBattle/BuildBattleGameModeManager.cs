using Garvetix.Game;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp.BuildBattle
{
    /// <summary>
    /// Game mode of a build battle: the game runs in rounds of the rules' round duration, counted
    /// on the simulation's logical clock so every peer changes round on the same tick.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "BuildBattle")]
    internal class BuildBattleGameModeManager : GameModeManager
    {
        public BuildBattleModeRules Rules => GameApp.Rules.BuildBattleMode;

        public new BuildBattleInit Init => (BuildBattleInit)base.Init;

        /// <summary>
        /// Zero-based number of the round being played.
        /// </summary>
        [Serialize]
        public int CurrentRoundNumber { get; private set; }

        public override bool AllowSaveGame => false;
        public override bool AllowNewGame => false;
        public override bool AllowLoadGame => false;

        public BuildBattleGameModeManager(GameRoot game, BuildBattleInit init)
            : base(game, init)
        {
        }

        [GenericConstructor]
        protected BuildBattleGameModeManager(GenericSerialReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// Moves to the next round once the current one's time is up; the last round lasts until
        /// the game ends.
        /// </summary>
        public override void OnInputTick(Time dt)
        {
            base.OnInputTick(dt);

            if (CurrentRoundNumber < Init.GetMaxRoundsThisGame - 1 &&
                Sim.LogicalTime >= Rules.RoundDuration * (CurrentRoundNumber + 1))
            {
                CurrentRoundNumber++;
            }
        }
    }
}
