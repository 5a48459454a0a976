/*
 * Holds the serialized settings for a Domination PvP match and turns them into a running game. The
 * constructor forwards the shared PvP options to PvpInit, passing the constants 0, false and 0f
 * for three base parameters instead of caller values, and stores the mode-specific values in
 * fields marked for serialization. CreateGame then hands this object to a new
 * DominationGameModeManager through the GameRoot factory.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp.Domination
{
    [SerialDerivedType(TypeName = "Domination")]
    [ReflectiveSerialization(Explicit = true)]
    internal class DominationInit : PvpInit
    {
        /// <summary>
        /// Index into GameApp.Rules.DominationMode.MapStyles, resolved by MapStyle.
        /// </summary>
        [Serialize] public int MapStyleIndex;
        [Serialize] public int MaxFleetValue;
        [Serialize] public int MinShipValue;
        [Serialize] public int TeamFunds;
        [Serialize] public int BasicIncome;
        [Serialize] public int CapturePointIncome;
        [Serialize] public bool ShareTeamFunds;
        [Serialize] public bool AllowChangeShips;
        [Serialize] public bool AllowIllegalShips;

        public DominationInit(List<MPPlayerInit> mpPlayers, ulong randSeed, int teams, float gameSpeed, GameSpeedControl gameSpeedControl, Time timeLimit, float perimeterDistance, bool fogOfWar, bool friendlyFire, bool shipConstruction, bool resourceDrops, int mapStyleIndex, int maxFleetValue, int minShipValue, int teamFunds, int basicIncome, int capturePointIncome, bool shareTeamFunds, bool allowChangeShips, bool allowIllegalShips) : base(mpPlayers, randSeed, teams, gameSpeed, gameSpeedControl, timeLimit, 0, perimeterDistance, false, fogOfWar, 0f, friendlyFire, shipConstruction, resourceDrops)
        {
            MapStyleIndex = mapStyleIndex;
            MaxFleetValue = maxFleetValue;
            MinShipValue = minShipValue;
            TeamFunds = teamFunds;
            BasicIncome = basicIncome;
            CapturePointIncome = capturePointIncome;
            ShareTeamFunds = shareTeamFunds;
            AllowChangeShips = allowChangeShips;
            AllowIllegalShips = allowIllegalShips;
        }

        /// <summary>
        /// Looks up the chosen style in the global rules on each access; MapStyleIndex must lie
        /// within MapStyles or the array index throws.
        /// </summary>
        public DominationMapRules MapStyle => GameApp.Rules.DominationMode.MapStyles[MapStyleIndex];

        public override GameRoot CreateGame(NetManagerFactory netManager) =>
            new GameRoot(g => new DominationGameModeManager(g, this), netManager);
    }
}
