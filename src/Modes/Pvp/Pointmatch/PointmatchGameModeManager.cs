using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Pvp.Pointmatch
{
    /// <summary>
    /// Game side of the point-scoring modes: shows the local team's score under the time remaining
    /// and adds the points to the scoreboard. Scores, respawns and the end of the battle are kept
    /// by the sim-side manager.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    abstract class PointmatchGameModeManager : PvpGameModeManager
    {
        ScoreLabel? _scoreLabel;

        protected abstract PointmatchModeRules GetPointmatchModeRules();

        public new PointmatchModeRules Rules => GetPointmatchModeRules();

        public new PointmatchSimModeManager SimMode => (PointmatchSimModeManager)Sim.Mode;

        public new PointmatchInit Init => (PointmatchInit)base.Init;

        protected PointmatchGameModeManager(GameRoot game, PointmatchInit init)
            : base(game, init)
        {
        }

        [GenericConstructor]
        protected PointmatchGameModeManager(GenericSerialReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// Turns the score label's counting on or off; while off it keeps showing the last value,
        /// so an animation can run before the new total appears.
        /// </summary>
        public void EnableScoreLabelUpdating(bool enable)
        {
            if (_scoreLabel != null)
                _scoreLabel.UpdatingEnabled = enable;
        }

        protected override void CreateModeSpecificGui()
        {
            base.CreateModeSpecificGui();

            _scoreLabel = new ScoreLabel(this)
            {
                Size = new Vector2(120, 36),
                TextRenderer = { FontSize = 24 },
                ToolTips = { TextProvider = Strings.KeyString(GetKeyStringGroup() + "/TeamScoreTip") },
            };

            // The score sits beside the time remaining when the mode shows it.
            if (_timeBox != null)
            {
                _timeBox.AddChild(_scoreLabel);
            }
            else
            {
                _scoreLabel.AnchorRect = AnchorPresets.TopCenter;
                _scoreLabel.Y = 10;
                Game.Gui.RootWidget.AddChild(_scoreLabel);
                Game.Gui.IndicatorBlockers.Add(_scoreLabel);
            }
        }

        protected override void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
        {
            base.GetScoreboardColumns(columns);

            columns.Add(new Scoreboard.ColumnInfo(
                Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/Points"),
                playerID => SimMode.GetPlayerScore(GetPlayerIndex(playerID)),
                team => SimMode.GetTeamScore(team)));
        }

        protected sealed override PvpModeRules GetPvpModeRules()
        {
            return GetPointmatchModeRules();
        }
    }
}
