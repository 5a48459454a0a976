/*
 * Abstract serializable base for starting a game: it carries the optional multiplayer player list
 * and a random seed, and each subclass reports whether the game has teams and builds the GameRoot
 * from a network manager factory.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;

namespace Garvetix.Modes
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialBaseType(Explicit = true)]
    abstract class GameInit
    {
        [Serialize(Optional = true, OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
        public List<MPPlayerInit>? MPPlayers;

        [Serialize]
        public ulong RandSeed;

        public abstract bool HasTeams { get; }

        public abstract GameRoot CreateGame(NetManagerFactory netManager);

        protected GameInit(List<MPPlayerInit>? mpPlayers, ulong randSeed)
        {
            this.MPPlayers = mpPlayers;
            this.RandSeed = randSeed;
        }
    }
}
