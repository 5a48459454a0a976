/*
 * Sets up the lobby settings for the Domination PvP mode and turns them into the game's start
 * data. The constructor registers synced controls for map style, fleet value limits, the two
 * income rates and a ship-change toggle, and stores each one's value wrapper. Changing the map
 * style raises the teams-changed event, because the team count is read from the chosen style.
 * Changing either value box raises the ship-value-range event. The query overrides read these
 * wrappers, and CreateMPGameInit packs them with the inherited PvP settings into a DominationInit.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using static Garvetix.Modes.MPModeConfigGui;

namespace Garvetix.Modes.Pvp.Domination
{
    [MPGameModeConfig("Domination", "DominationModeConfig/Name", "DominationModeConfig/Description", LobbyType.PvP, SortOrder = 4)]
    internal class DominationMPModeConfigGui : PvpMPModeConfigGui
    {
        private const Features FEATURES = (Features)0xFFFAFFEBu;

        private readonly Wrapper<int> _mapStyleIndex;
        private readonly Wrapper<int> _maxFleetValue;
        private readonly Wrapper<int> _minShipValue;
        private readonly Wrapper<int> _basicIncome;
        private readonly Wrapper<int> _cpIncome;
        protected readonly Wrapper<bool> _allowChangeShips;

        public override Halfling.Graphics.ISprite Icon => Rules.Icon;
        public override bool AllowAIPlayers => false;
        public DominationModeRules Rules => GameApp.Rules.DominationMode;

        public DominationMPModeConfigGui(MPModeConfigGui.IGameInfo gameInfo)
            : base(gameInfo, "DominationModeConfig", "Domination", FEATURES)
        {
            // The options are the indices 0 to MapStyles.Length-1, with 0 as the default. Each
            // index is shown through that style's name and description keys, so the list follows
            // Rules.MapStyles directly.
            _mapStyleIndex = CreateSyncedDropList(Strings.KeyString("DominationModeConfig/MapStyle"), Strings.KeyString("DominationModeConfig/MapStyleTip"),
                Enumerable.Range(0, Rules.MapStyles.Length).ToList(), 0, i => Rules.MapStyles[i].NameKey, "MapStyleIndex", (sender, e) => InvokeTeamsChanged(),
                i => Rules.MapStyles[i].DescriptionKey,
                150, true);
            // The maximum fleet value is the upper bound returned by GetShipValueRange, and the
            // minimum ship value is the lower bound. Changing either box fires
            // InvokeShipValueRangeChanged so that listeners can check ships against the new range.
            _maxFleetValue = CreateSyncedNumberBox(Strings.KeyString("DominationModeConfig/MaxFleetValue"), Strings.KeyString("DominationModeConfig/MaxFleetValueTip"), 1, int.MaxValue, 500000, "MaxFleetValue", (sender, e) => InvokeShipValueRangeChanged(), 350, true, false, value => value.ToXmlCostString());
            _minShipValue = CreateSyncedNumberBox(Strings.KeyString("DominationModeConfig/MinShipValue"), Strings.KeyString("DominationModeConfig/MinShipValueTip"), 0, int.MaxValue, 0, "MinShipValue", (sender, e) => InvokeShipValueRangeChanged(), 351, true, false, value => value.ToXmlCostString());
            _cpIncome = CreateSyncedNumberBox(Strings.KeyString("DominationModeConfig/CapturePointIncome"), Strings.KeyString("DominationModeConfig/CapturePointIncomeTip"), 1, int.MaxValue, 10000, "CapturePointIncome", null, 425, true, false, value => value.ToXmlCostString());
            _basicIncome = CreateSyncedNumberBox(Strings.KeyString("DominationModeConfig/BasicIncome"), Strings.KeyString("DominationModeConfig/BasicIncomeTip"), 1, int.MaxValue, 10000, "BasicIncome", null, 450, true, false, value => value.ToXmlCostString());
            _allowChangeShips = CreateSyncedToggleButton(Strings.KeyString("DominationModeConfig/AllowChangeShips"), Strings.KeyString("DominationModeConfig/AllowChangeShipsTip"), true, "AllowChangeShips", null, 850);
        }

        /// <summary>
        /// The team count comes from the selected map style. It therefore changes whenever the drop
        /// list changes, which is why that control raises teams-changed.
        /// </summary>
        public override int GetTeamCount() => Rules.MapStyles[_mapStyleIndex.Value].Teams;
        public override int GetMaxShipsForPlayer(IPlayerInfo player) => 5;
        /// <summary>
        /// Every ship slot of every player gets the same range, from the minimum ship value up to
        /// the maximum fleet value.
        /// </summary>
        public override Range<int> GetShipValueRange(IPlayerInfo player, int shipIndex) => new Range<int>(_minShipValue.Value, _maxFleetValue.Value);
        
        /// <summary>
        /// Reports funds as int.MaxValue. The starting funds the player actually sees come from
        /// GetPlayerRemainingFundsText below.
        /// </summary>
        public override int GetPlayerRemainingFunds(IPlayerInfo player) => int.MaxValue;

        /// <summary>
        /// Shows the starting funds. When team funds are not shared, the funds are split evenly
        /// across the player's team with integer division: 30000 funds on a three-player team shows
        /// 10000.
        /// </summary>
        public override string GetPlayerRemainingFundsText(IPlayerInfo player, out ITextProvider tooltip)
        {
            tooltip = Strings.KeyString("DominationModeConfig/StartingFundsTip");
            int startingFunds = _funds.Value;
            if (!_shareTeamFunds.Value)
            {
                int teammates = _gameInfo.Players.Count(p => p.Team == player.Team);
                // A player who is not yet in the game's player list still counts toward the split.
                // For example, two listed teammates plus this player divide the funds by 3.
                if (!_gameInfo.Players.Contains(player))
                    teammates++;
                startingFunds /= teammates;
            }
            return Strings.FormatText("DominationModeConfig/StartingFundsFmt", startingFunds);
        }
        /// <summary>
        /// The constructor arguments are positional and must stay in the order DominationInit
        /// expects. The team count is taken from the map style, but it is passed as 0 when
        /// ShowTeams finds no team with two or more players.
        /// </summary>
        public override GameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
        {
            int teams = GetTeamCount();
            if (!ShowTeams(players, teams))
                teams = 0;

            return new DominationInit(
                players, randSeed, teams, _gameSpeed.Value.Speed, _gameSpeedControl.Value, (Halfling.Timing.Time)_timeLimit.Value.Seconds,
                Rules.PerimeterDistance, _fogOfWar.Value, _friendlyFire.Value, _shipConstruction.Value,
                _resourceDrops.Value, _mapStyleIndex.Value,
                _maxFleetValue.Value, _minShipValue.Value,
                _funds.Value, _basicIncome.Value, _cpIncome.Value,
                _shareTeamFunds.Value,
                _allowChangeShips.Value,
                _allowIllegalShips.Value);
        }
        /// <summary>
        /// Returns true as soon as any team index from 0 to teams-1 has more than one player. With
        /// teams = 2 and one player on each team, it returns false, and CreateMPGameInit then
        /// passes 0 teams.
        /// </summary>
        private static bool ShowTeams(List<MPPlayerInit> players, int teams)
        {
            for (int i = 0; i < teams; ++i)
                if (players.Count(p => p.Team == i) > 1)
                    return true;
            return false;
        }
        protected override PvpModeRules GetPvpModeRules() => Rules;
    }
}
