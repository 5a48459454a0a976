using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garvetix.Modes
{
    /// <summary>
    /// Starts a session from a saved game (or a recording) instead of a new one. The save's bytes
    /// travel with the init to every peer; the game is read from them with its saved mode, and the
    /// players of this init replace the saved player list (GameModeManager's reading constructor
    /// takes it from the DataStack).
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "LoadGame")]
    class LoadGameInit : GameInit
    {
        /// <summary>
        /// The whole saved game file, header included, as GameRoot.Load reads it from a stream.
        /// </summary>
        [Serialize]
        public byte[] GameData;

        /// <summary>
        /// A loaded game keeps the teams its players had: it has teams once two players (observers
        /// aside) share one.
        /// </summary>
        public override bool HasTeams =>
            MPPlayers != null && MPPlayers.Where(p => !p.IsObserver).GroupBy(p => p.Team).Any(g => g.Count() > 1);

        public LoadGameInit(List<MPPlayerInit>? mpPlayers, byte[] gameData)
            : base(mpPlayers, 0)
        {
            GameData = gameData;
        }

        public override GameRoot CreateGame(NetManagerFactory netManager)
        {
            using (DataStack.PushStackFrame<GameInit>(this))
            using (var stream = new MemoryStream(GameData, false))
            {
                return GameRoot.Load(stream, netManager);
            }
        }
    }
}
