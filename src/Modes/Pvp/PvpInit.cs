using Garvetix.Game.Multiplayer;
using Halfling.Serialization;
using Halfling.Timing;
using System.Collections.Generic;

namespace Garvetix.Modes.Pvp
{
    /// <summary>
    /// Match settings shared by every PvP mode, chosen in the lobby and sent with the init to every
    /// peer; only the fields marked Serialize travel.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    abstract class PvpInit : GameInit
    {
        /// <summary>
        /// Zero or less means free-for-all: each player is a team of their own.
        /// </summary>
        [Serialize]
        public int Teams;

        [Serialize]
        public float GameSpeed;

        [Serialize]
        public GameSpeedControl GameSpeedControl;

        /// <summary>
        /// Zero or less turns the time limit off.
        /// </summary>
        [Serialize]
        public Time TimeLimit;

        [Serialize]
        public int AsteroidDensityIndex;

        /// <summary>
        /// Distance beyond the farthest starting object at which the perimeter lies; zero or less
        /// means no perimeter.
        /// </summary>
        [Serialize]
        public float PerimeterDistance;

        [Serialize]
        public bool ShrinkingPerimeter;

        [Serialize]
        public bool FogOfWar;

        [Serialize]
        public float FleetDistance;

        [Serialize]
        public bool FriendlyFire;

        [Serialize]
        public bool ShipConstruction;

        [Serialize]
        public bool ResourceDrops;

        public override bool HasTeams => Teams > 0;

        /// <summary>
        /// The logical time at which the battle's time limit runs out; the battle starts at logical
        /// time zero.
        /// </summary>
        public Time TotalTime => TimeLimit;

        protected PvpInit(
            List<MPPlayerInit> mpPlayers,
            ulong randSeed,
            int teams,
            float gameSpeed,
            GameSpeedControl gameSpeedControl,
            Time timeLimit,
            int asteroidDensityIndex,
            float perimeterDistance,
            bool shrinkingPerimeter,
            bool fogOfWar,
            float fleetDistance,
            bool friendlyFire,
            bool shipConstruction,
            bool resourceDrops)
            : base(mpPlayers, randSeed)
        {
            Teams = teams;
            GameSpeed = gameSpeed;
            GameSpeedControl = gameSpeedControl;
            TimeLimit = timeLimit;
            AsteroidDensityIndex = asteroidDensityIndex;
            PerimeterDistance = perimeterDistance;
            ShrinkingPerimeter = shrinkingPerimeter;
            FogOfWar = fogOfWar;
            FleetDistance = fleetDistance;
            FriendlyFire = friendlyFire;
            ShipConstruction = shipConstruction;
            ResourceDrops = resourceDrops;
        }
    }
}
