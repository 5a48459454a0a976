/*
 * Builds the match setup controls that are specific to point matches: a number box for the goal
 * score and a toggle for allowing ship changes. Both are created through the base class's
 * synced-control helpers. The bounds and default of the number box come from the rules that the
 * subclass returns.
 */
using Garvetix.Localization;
using Garvetix.Game;
using Halfling;
using static Garvetix.Modes.MPModeConfigGui;

namespace Garvetix.Modes.Pvp.Pointmatch
{
    abstract class PointmatchMPModeConfigGui : PvpMPModeConfigGui
    {
        protected readonly Wrapper<int> _goalPoints;
        protected readonly Wrapper<bool> _allowChangeShips;

        protected abstract PointmatchModeRules GetPointmatchModeRules();

        /// <summary>
        /// This property calls the abstract method each time it is read, including during this
        /// constructor. That happens before a derived constructor body runs, so an override must
        /// not depend on fields that such a constructor sets.
        /// </summary>
        public PointmatchModeRules Rules => GetPointmatchModeRules();

        protected PointmatchMPModeConfigGui(IGameInfo gameInfo, string keyStringGroup, string rulesetGroup, Features features)
            : base(gameInfo, keyStringGroup, rulesetGroup, features)
        {
            _goalPoints = CreateSyncedNumberBox(
                Strings.KeyString(keyStringGroup + "/GoalPoints"),
                Strings.KeyString(keyStringGroup + "/GoalPointsTip"),
                Rules.MinGoalPoints,
                Rules.MaxGoalPoints,
                Rules.DefaultGoalPoints,
                "GoalPoints",
                null,
                800,
                true,
                false,
                null,
                null,
                null,
                true);

            _allowChangeShips = CreateSyncedToggleButton(
                Strings.KeyString(keyStringGroup + "/AllowChangeShips"),
                Strings.KeyString(keyStringGroup + "/AllowChangeShipsTip"),
                true,
                "AllowChangeShips",
                null,
                850,
                true,
                false,
                null,
                null,
                null,
                true);
        }

        /// <summary>
        /// Sealed, so the PvP base always receives the same point-match rules that this class uses.
        /// </summary>
        protected sealed override PvpModeRules GetPvpModeRules()
        {
            return GetPointmatchModeRules();
        }
    }
}
