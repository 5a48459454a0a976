using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using static Garvetix.Modes.MPModeConfigGui;

namespace Garvetix.Modes.Pvp
{
    /// <summary>
    /// Lobby options shared by the PvP modes. Each option named in the features passed by the
    /// mode gets a synced widget; the options a mode leaves out are set by the mode itself.
    /// Fleets are bought from team funds, shared by the team or split evenly among its players.
    /// </summary>
    abstract class PvpMPModeConfigGui : MPModeConfigGui
    {
        const int OBSERVER_TEAM = -5;

        protected readonly Wrapper<PvpModeRules.TeamsOption> _teams;
        protected readonly Wrapper<GameSpeed> _gameSpeed;
        protected readonly Wrapper<GameSpeedControl> _gameSpeedControl;
        protected readonly Wrapper<PvpModeRules.TimeLimitOption> _timeLimit;
        protected readonly Wrapper<PvpModeRules.AsteroidDensityRules> _asteroidDensity;
        protected readonly Wrapper<PvpModeRules.PerimeterDistanceOption> _perimeterDistance;
        protected readonly Wrapper<bool> _shrinkingPerimeter;
        protected readonly Wrapper<PvpModeRules.FleetDistanceOption> _fleetDistance;
        protected readonly Wrapper<bool> _fogOfWar;
        protected readonly Wrapper<bool> _friendlyFire;
        protected readonly Wrapper<bool> _shipConstruction;
        protected readonly Wrapper<bool> _resourceDrops;
        protected readonly Wrapper<int> _funds;
        protected readonly Wrapper<bool> _shareTeamFunds;
        protected readonly Wrapper<int> _maxShips;
        protected readonly Wrapper<int> _maxShipValue;
        protected readonly Wrapper<bool> _allowIllegalShips;

        /// <summary>
        /// The group of Settings.CustomRulesets that holds the player's saved rulesets for this
        /// mode; its first ruleset supplies the starting values of options without a remembered
        /// preference.
        /// </summary>
        readonly string _rulesetGroup;

        /// <summary>
        /// The host's saved rulesets of this mode, one item each in the order saved: picking one sets
        /// the options to it, and the first that the options match shows as picked.
        /// </summary>
        readonly DropList<ListItem>? _rulesets;

        protected abstract PvpModeRules GetPvpModeRules();

        public override int MaxPlayers => GetPvpModeRules().MaxPlayers;
        public override bool AllowAIPlayers => true;

        /// <summary>
        /// Called from the constructor, so GetPvpModeRules must work before a subclass's own
        /// constructor body has run.
        /// </summary>
        protected PvpMPModeConfigGui(IGameInfo gameInfo, string keyStringGroup, string rulesetGroup, Features features)
            : base(gameInfo)
        {
            _rulesetGroup = rulesetGroup ?? throw new ArgumentNullException(nameof(rulesetGroup));
            PvpModeRules rules = GetPvpModeRules();

            ITextProvider Name(string option) => Strings.KeyString(keyStringGroup + "/" + option);
            ITextProvider Tip(string option) => Strings.KeyString(keyStringGroup + "/" + option + "Tip");

            if ((features & Features.Teams) != 0)
                _teams = CreateSyncedDropList(Name("Teams"), Tip("Teams"), rules.TeamOptions, rules.TeamOptions.First(o => o.IsDefault),
                    o => o.NameKey, "Teams", (s, e) => InvokeTeamsChanged(), null, 100, true, true);

            if ((features & Features.GameSpeed) != 0)
            {
                GameSpeed[] speeds = GameApp.Rules.Simulation.GameSpeeds;
                _gameSpeed = CreateSyncedDropList(Name("GameSpeed"), Tip("GameSpeed"), speeds, speeds.First(s => s.Speed == 1f),
                    s => s.NameKey, "GameSpeed", null, null, 200, true);
            }

            if ((features & Features.GameSpeedControl) != 0)
                _gameSpeedControl = CreateSyncedDropList(Name("GameSpeedControl"), Tip("GameSpeedControl"),
                    (GameSpeedControl[])Enum.GetValues(typeof(GameSpeedControl)), GameSpeedControl.HostOnly,
                    c => Strings.KeyString(keyStringGroup + "/GameSpeedControls/" + c), "GameSpeedControl", null, null, 210);

            if ((features & Features.TimeLimit) != 0)
                _timeLimit = CreateSyncedDropList(Name("TimeLimit"), Tip("TimeLimit"), rules.TimeLimits, rules.TimeLimits.First(o => o.IsDefault),
                    o => o.NameKey, "TimeLimit", null, null, 300, true, true);

            if ((features & Features.AsteroidDensity) != 0)
                _asteroidDensity = CreateSyncedDropList(Name("AsteroidDensity"), Tip("AsteroidDensity"), rules.AsteroidDensities, rules.AsteroidDensities.First(o => o.IsDefault),
                    o => o.NameKey, "AsteroidDensity", null, null, 400, true);

            if ((features & Features.Perimeter) != 0)
            {
                _perimeterDistance = CreateSyncedDropList(Name("PerimeterDistance"), Tip("PerimeterDistance"), rules.PerimeterDistances, rules.PerimeterDistances.First(o => o.IsDefault),
                    o => o.NameKey, "PerimeterDistance", null, null, 410, true);
                // Shrinking only means something while there is a perimeter.
                _shrinkingPerimeter = CreateSyncedToggleButton(Name("ShrinkingPerimeter"), Tip("ShrinkingPerimeter"), false, "ShrinkingPerimeter", null, 420, true,
                    false, null, () => _perimeterDistance.Value.Radius > 0);
            }

            if ((features & Features.FleetDistance) != 0)
                _fleetDistance = CreateSyncedDropList(Name("FleetDistance"), Tip("FleetDistance"), rules.FleetDistances, rules.FleetDistances.First(o => o.IsDefault),
                    o => o.NameKey, "FleetDistance", null, null, 430, true);

            if ((features & Features.FogOfWar) != 0)
                _fogOfWar = CreateSyncedToggleButton(Name("FogOfWar"), Tip("FogOfWar"), true, "FogOfWar", null, 500, true);

            if ((features & Features.FriendlyFire) != 0)
                _friendlyFire = CreateSyncedToggleButton(Name("FriendlyFire"), Tip("FriendlyFire"), false, "FriendlyFire", null, 510, true);

            if ((features & Features.ShipConstruction) != 0)
                _shipConstruction = CreateSyncedToggleButton(Name("ShipConstruction"), Tip("ShipConstruction"), false, "ShipConstruction", null, 520, true);

            if ((features & Features.ResourceDrops) != 0)
                _resourceDrops = CreateSyncedToggleButton(Name("ResourceDrops"), Tip("ResourceDrops"), true, "ResourceDrops", null, 530, true);

            if ((features & Features.Funds) != 0)
                _funds = CreateSyncedNumberBox(Name("TeamFunds"), Tip("TeamFunds"), 0, int.MaxValue, rules.DefaultTeamFunds, "TeamFunds",
                    (s, e) => InvokePlayerFundsChanged(), 600, true, true, value => value.ToXmlCostString());

            if ((features & Features.ShareTeamFunds) != 0)
                _shareTeamFunds = CreateSyncedToggleButton(Name("ShareTeamFunds"), Tip("ShareTeamFunds"), true, "ShareTeamFunds",
                    (s, e) => InvokePlayerFundsChanged(), 610, true);

            _maxShips = CreateSyncedNumberBox(Name("MaxShipsPerPlayer"), Tip("MaxShipsPerPlayer"), 1, 5, rules.DefaultMaxShipsPerPlayer, "MaxShipsPerPlayer",
                (s, e) => InvokeMaxShipsChanged(), 700, true, true);

            // The per-ship cap only matters while a player may field more than one ship.
            _maxShipValue = CreateSyncedNumberBox(Name("MaxShipValue"), Tip("MaxShipValue"), 1, int.MaxValue, rules.DefaultMaxShipValue, "MaxShipValue",
                (s, e) => InvokeShipValueRangeChanged(), 710, true, false, value => value.ToXmlCostString(), () => _maxShips.Value > 1);

            if ((features & Features.AllowIllegalShips) != 0)
                _allowIllegalShips = CreateSyncedToggleButton(Name("AllowIllegalShips"), Tip("AllowIllegalShips"), false, "AllowIllegalShips",
                    (s, e) => InvokeShipLegalityChanged(), 720, true);

            if (gameInfo.IsHost)
            {
                var box = new SimpleBox { Height = 32, NineSlice = { Flags = NineSliceFlags.None } };
                AddInSortedOrder(this, box, 0);
                box.AddChild(new Label { TextProvider = Strings.KeyString("GameSetupScreen/Ruleset"), PercentileRect = new Rect(0, 0, 50, 100) });
                _rulesets = new DropList<ListItem> { PercentileRect = new Rect(50, 0, 30, 100), TextProvider = Strings.KeyString("GameSetupScreen/NoRuleset") };
                box.AddChild(_rulesets);
                var saveBtn = new Button { PercentileRect = new Rect(80, 0, 20, 100), TextProvider = Strings.KeyString("GameSetupScreen/SaveRuleset"),
                    ToolTips = { TextProvider = Strings.KeyString("GameSetupScreen/SaveRulesetTip") } };
                saveBtn.Clicked += OnSaveRulesetClicked;
                box.AddChild(saveBtn);
                if (Settings.CustomRulesets.TryGetValue(_rulesetGroup, out var rulesets))
                    rulesets.ForEach(AddRulesetItem);
                OnRulesetOptionChanged();
            }
        }

        void AddRulesetItem(CustomRuleset ruleset)
        {
            var item = new ListItem { Text = ruleset.Name };
            item.Clicked += delegate { SetToRuleset(ruleset); };
            _rulesets!.AddChild(item);
        }

        /// <summary>
        /// Keeps the options under a name, as the last of this mode's saved rulesets.
        /// </summary>
        async void OnSaveRulesetClicked(object? sender, EventArgs e)
        {
            var dlg = new TwoButtonTextEntryDialog(Strings.GetText("GameSetupScreen/SaveRulesetMsg"), "");
            dlg.TextEditField.MaxTextLength = 30;
            await App.Director.PushState(dlg);
            if (dlg.Response == TwoButtonTextEntryDialog.DialogResponse.Yes)
            {
                var ruleset = new CustomRuleset(dlg.Text);
                SaveToRuleset(ruleset);
                if (!Settings.CustomRulesets.TryGetValue(_rulesetGroup, out var rulesets))
                    Settings.CustomRulesets[_rulesetGroup] = rulesets = new List<CustomRuleset>();
                rulesets.Add(ruleset);
                GameApp.Instance.SaveSettings();
                AddRulesetItem(ruleset);
                OnRulesetOptionChanged();
            }
        }

        protected override void OnRulesetOptionChanged()
        {
            if (_rulesets == null || !Settings.CustomRulesets.TryGetValue(_rulesetGroup, out var rulesets))
                return;
            int index = rulesets.FindIndex(MatchesRuleset);
            _rulesets.SelectedWidget = index >= 0 ? _rulesets.ListBox.Children[index] : null;
            if (index < 0)
                _rulesets.TextProvider = Strings.KeyString("GameSetupScreen/NoRuleset");
        }

        /// <summary>
        /// The number of teams players are split into; zero is a free-for-all, in which every
        /// player plays on team 0 in the lobby.
        /// </summary>
        public virtual int GetTeamCount() => _teams.Value.TeamCount;

        /// <summary>
        /// New players join the team with the fewest players, the lowest such team on a tie.
        /// </summary>
        public override int GetNewPlayerTeam()
        {
            int teamCount = Math.Max(GetTeamCount(), 1);
            int bestTeam = 0;
            int bestCount = int.MaxValue;
            for (int team = 0; team < teamCount; team++)
            {
                int count = _gameInfo.Players.Count(p => p.Team == team);
                if (count < bestCount)
                {
                    bestTeam = team;
                    bestCount = count;
                }
            }

            return bestTeam;
        }

        public override int GetMaxShipsForPlayer(IPlayerInfo player) => _maxShips.Value;

        public override bool CanAssignPlayerShips(IPlayerInfo player) => player.Team != OBSERVER_TEAM;

        /// <summary>
        /// Players pick their own ships, and the host also picks those of the AI players.
        /// </summary>
        public override bool CanPlayerAssignShips(IPlayerInfo fromPlayer, IPlayerInfo forPlayer)
            => fromPlayer == forPlayer || (fromPlayer.IsHostPlayer && forPlayer.IsAIPlayer);

        /// <summary>
        /// Fleets stay hidden from other teams until the battle; teammates see each other's.
        /// </summary>
        public override bool CanSeePlayerShips(IPlayerInfo player)
        {
            // A client that has just joined is not among the players until the host's state comes.
            var localPlayer = _gameInfo.LocalPlayer;
            if (localPlayer == null)
                return false;
            return player == localPlayer
                || (GetTeamCount() > 0 && player.Team == localPlayer.Team)
                || (player.IsAIPlayer && localPlayer.IsHostPlayer);
        }

        /// <summary>
        /// With shared funds the whole team spends from one pool; otherwise each player gets an
        /// equal share of the team funds. In a free-for-all every player has the whole amount.
        /// </summary>
        public override int GetPlayerRemainingFunds(IPlayerInfo player)
        {
            if (GetTeamCount() <= 0)
                return _funds.Value - player.TotalShipValue;

            var teammates = _gameInfo.Players.Where(p => p.Team == player.Team).ToList();
            if (!teammates.Contains(player))
                teammates.Add(player);

            if (_shareTeamFunds.Value)
                return _funds.Value - teammates.Sum(p => p.TotalShipValue);

            return _funds.Value / teammates.Count - player.TotalShipValue;
        }

        public override Range<int> GetShipValueRange(IPlayerInfo player, int shipIndex)
            => new Range<int>(0, _maxShips.Value > 1 ? _maxShipValue.Value : int.MaxValue);

        public override bool CanSeeTeam(int team) => team >= 0 && team < Math.Max(GetTeamCount(), 1);

        public override bool IsCurrentTeamValid(IPlayerInfo player) => player.Team == OBSERVER_TEAM || CanSeeTeam(player.Team);

        public override bool CanPlayerJoinTeam(IPlayerInfo player, int team, bool requestedByHost) => team == OBSERVER_TEAM || CanSeeTeam(team);

        public override bool IsShipLegal(IPlayerInfo player, int shipIndex, Ship ship)
            => _allowIllegalShips.Value || GetPvpModeRules().IsShipDesignLegal(ship);

        /// <summary>
        /// A player can ready once they field at least one ship and have not overspent; observers
        /// can always ready.
        /// </summary>
        public override bool CanPlayerReady(IPlayerInfo player)
        {
            if (player.Team == OBSERVER_TEAM)
                return true;

            return player.ShipCount > 0 && GetPlayerRemainingFunds(player) >= 0 && IsCurrentTeamValid(player);
        }

        public override ITextProvider GetTeamName(int team)
        {
            if (GetTeamCount() <= 0)
                return Strings.KeyString("GameSetupScreen/Players");
            return base.GetTeamName(team);
        }

        protected override Ruleset GetDefaultRuleset()
        {
            if (Settings.CustomRulesets.TryGetValue(_rulesetGroup, out var rulesets) && rulesets.Count > 0)
                return rulesets[0];
            return null;
        }
    }
}
