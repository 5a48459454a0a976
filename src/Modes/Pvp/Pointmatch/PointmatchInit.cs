/*
 * Holds the settings of a point-scoring PvP match, shared by every peer: the base PvP settings
 * plus team funds, limits on ships, flags for changing ships and illegal ships, and the goal
 * score. Serialization is explicit, so only the fields marked Serialize are written. Subclasses
 * call the protected constructor, which passes the shared PvP arguments to PvpInit and stores the
 * rest in these fields.
 */
using Halfling.Serialization;
using Garvetix.Game.Multiplayer;
using Halfling.Timing;
using System.Collections.Generic;

namespace Garvetix.Modes.Pvp.Pointmatch
{
    [ReflectiveSerialization(Explicit = true)]
    abstract class PointmatchInit : PvpInit
    {
        [Serialize]
        public int TeamFunds;

        [Serialize]
        public bool ShareTeamFunds;

        /// <summary>
        /// When false, every player respawns automatically. When true, only AI players respawn
        /// automatically by default, and human players must turn auto-respawn on themselves.
        /// </summary>
        [Serialize]
        public bool AllowChangeShips;

        [Serialize]
        public int MaxShipsPerPlayer;

        [Serialize]
        public int MaxShipValue;

        [Serialize]
        public bool AllowIllegalShips;

        /// <summary>
        /// The sim manager treats zero or less as having no goal, so the match then ends only when
        /// time runs out or one team remains.
        /// </summary>
        [Serialize]
        public int GoalPoints;

        protected PointmatchInit(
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
            bool resourceDrops,
            int teamFunds,
            bool shareTeamFunds,
            bool allowChangeShips,
            int maxShipsPerPlayer,
            int maxShipValue,
            bool allowIllegalShips,
            int goalPoints)
            : base(
                  mpPlayers, 
                  randSeed, 
                  teams, 
                  gameSpeed, 
                  gameSpeedControl,
                  timeLimit, 
                  asteroidDensityIndex, 
                  perimeterDistance, 
                  shrinkingPerimeter, 
                  fogOfWar, 
                  fleetDistance, 
                  friendlyFire, 
                  shipConstruction,
                  resourceDrops)
        {
            TeamFunds = teamFunds;
            ShareTeamFunds = shareTeamFunds;
            AllowChangeShips = allowChangeShips;
            MaxShipsPerPlayer = maxShipsPerPlayer;
            MaxShipValue = maxShipValue;
            AllowIllegalShips = allowIllegalShips;
            GoalPoints = goalPoints;
        }
    }
}
