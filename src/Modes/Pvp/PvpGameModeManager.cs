/*
 * Base class for player-versus-player modes. The constructors split the multiplayer roster into
 * players and observers and give each a team number. CreateModeSpecificGui builds the HUD widgets
 * chosen by a GuiFeatures flag set and removes the stock controls those flags disable. Update
 * refreshes the widgets every frame. Forfeits come in as MPForfeitInput or as a departure, and
 * Players/Teams drive the defeat and count queries. EndBattle freezes the match, animates the
 * result and starts a countdown; when it reaches zero the host returns everyone to setup.
 * Subclasses supply the rules and the localization key group, and can override the team, defeat
 * and scoreboard hooks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Input;
using Garvetix.Modes;
using Garvetix.Ships;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp;

/// <summary>
/// Players and Teams are not read from the stream; the reader constructor rebuilds them from Init,
/// the same way a fresh game does.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal abstract class PvpGameModeManager : GameModeManager, Scoreboard.IScoreboardDataProvider
{
    /// <summary>
    /// The five low bits add PvP widgets, and the next seven bits remove stock HUD controls. All
    /// sets every bit, so it both adds every widget and strips every listed control.
    /// </summary>
    [Flags]
    protected enum GuiFeatures : uint
    {
        TimeRemaining = 1,
        VictoryDefeat = 2,
        NextGameCountdown = 4,
        Forfeit = 8,
        Scoreboard = 16,

        DisableMoney = 32,
        DisableMap = 64,
        DisableSpeed = 128,
        DisableBuild = 256,
        DisablePaint = 512,
        DisableShipEdit = 1024,
        DisableShipScreenshot = 2048,

        All = uint.MaxValue,
    }
    
    /// <summary>
    /// Countdown length after the battle ends, measured against _battleEndTime on the network
    /// clock.
    /// </summary>
    const float NEXT_GAME_SECONDS = 11f;
    /// <summary>
    /// Sentinel team number for spectators. It is negative, so it can never match a chosen team or
    /// a player index used as a team.
    /// </summary>
    const int OBSERVER_TEAM = -5;

    protected LayoutBox? _timeBox;
    Label? _timeRemainingLbl;
    Label? _victoryDefeatLbl;
    Label? _nextGameCountdownLbl;
    ImageButton? _forfeitBtn;
    protected LayoutBox? _scoreboardBox;
    Scoreboard? _scoreboard;

    /// <summary>
    /// Player indices that have forfeited or left. As a set, it ignores a repeated forfeit.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    readonly HashSet<int> _forfeitedPlayers = new HashSet<int>();
    /// <summary>
    /// Network time captured in EndBattle, which Update uses as the start of the next-game
    /// countdown.
    /// </summary>
    Time _battleEndTime;

    protected abstract PvpModeRules GetPvpModeRules();
    protected abstract string GetKeyStringGroup();

    public PvpModeRules Rules => GetPvpModeRules();
    public PvpInit Init => (PvpInit)base.Init;
    public PvpSimModeManager SimMode => (PvpSimModeManager)Sim.Mode;
    public override bool AllowSaveGame => false;
    public override bool AllowNewGame => false;
    public override bool AllowLoadGame => false;
    /// <summary>
    /// Indices into Init.MPPlayers of every non-observer entry, in ascending order.
    /// </summary>
    public ReadOnlyCollection<int> Players { get; private set; }
    /// <summary>
    /// Distinct team numbers of the non-observer players, sorted ascending.
    /// </summary>
    public ReadOnlyCollection<int> Teams { get; private set; }
    public bool IsBattleEnded { get; private set; }

    protected PvpGameModeManager(GameRoot game, PvpInit init)
        : base(game, init)
    {
        // The base constructor has already received init by this point; the check stops
        // InitPlayersAndTeams from running on a null roster.
        if (init == null)
            throw new ArgumentNullException(nameof(init));

        InitPlayersAndTeams();
    }

    [GenericConstructor]
    protected PvpGameModeManager(GenericSerialReader reader)
        : base(reader)
    {
        // Rebuilds Players and Teams and rewrites the team into each player state on load, exactly
        // as the other constructor does.
        InitPlayersAndTeams();
    }

    public override MapRoot InitGalaxyMap(out MapNode initNode)
    {
        var mapRoot = new MapRoot(Game, null);

        // The map comes from the mode's generator, seeded from Init.RandSeed rather than a local
        // random source.
        Rules.MapGenerator.Generate(mapRoot, new FastRand(Init.RandSeed));

        // The start node is the one nearest the origin. A generator that yields no nodes makes
        // this throw.
        initNode = mapRoot.Nodes.GetNodeClosestTo(Vector2.Zero) ?? throw new Exception("Map had no nodes.");

        return mapRoot;
    }

    public override void Update()
    {
        base.Update();

        if (_timeRemainingLbl != null)
        {
            // A null TimeRemaining means the match has no time limit, so the label shows "--".
            if (SimMode.TimeRemaining.HasValue)
            {
                // Converts sim time to wall-clock time by dividing by the confirmed clock scale;
                // 120 s of sim time at scale 2 shows as 01:00. TimeSpan.Minutes wraps at 60, so
                // hours are not shown.
                var time = (TimeSpan)(SimMode.TimeRemaining.Value / Sim.ClockScale.Confirmed);
                _timeRemainingLbl.Text = $"{time.Minutes:00}:{time.Seconds:00}";
            }
            else
            {
                _timeRemainingLbl.Text = "--";
            }
        }

        if (_forfeitBtn != null)
        {
            // The button shows only while the battle runs, the local player is not a spectator,
            // and that player has neither forfeited nor been defeated.
            _forfeitBtn.SelfActive =
                !IsBattleEnded &&
                Game.LocalPlayerState.Team != OBSERVER_TEAM &&
                CanForfeit(Game.LocalPlayerIndex);
        }

        if (_scoreboard != null)
        {
            // The scoreboard is visible while the scoreboard input is held or a subclass forces
            // it, and it is refreshed only while visible.
            _scoreboard.SelfActive = Inputs.Multiplayer.ShowScoreboard || ForceScoreboardDisplay();
            
            if (_scoreboard.SelfActive)
                _scoreboard.Update();
        }

        if (IsBattleEnded && _nextGameCountdownLbl != null)
        {
            // Seconds left out of NEXT_GAME_SECONDS since the battle ended, clamped at zero so the
            // label never shows a negative count.
            var timeLeft = (Time)Mathx.Max(
                (int)((Time)NEXT_GAME_SECONDS - (Game.NetManager.NetworkTime - _battleEndTime)),
                0);

            _nextGameCountdownLbl.Text = Localization.Strings.FormatText(
                GetKeyStringGroup() + "/NextGameCountdownFmt", (int)Mathx.Ceiling((float)timeLeft));

            // Only the host acts when the count reaches zero. On other peers the cast to
            // MPHostManager yields null and nothing happens.
            if (timeLeft <= (Time)0)
            {
                ((Game.NetManager as MPHostManager))?.ReturnToGameSetupScreen(false, false);
            }
        }
    }

    public override Color GetShipIndicatorColor(Ship ship, bool brightenNeutral = false)
    {
        // A negative player index marks a neutral ship, which always uses the neutral color
        // whatever the blip mode.
        if (ship.Metadata.PlayerIndex < 0)
        {
            return !brightenNeutral
                ? Settings.GetCurrentNeutralColor()
                : Settings.GetCurrentNeutralColor().Brighten();
        }

        switch (Settings.MPBlipColorMode)
        {
            case MPBlipColorMode.RandomPerPlayer:
                return GetPlayerColor(ship.Metadata.PlayerIndex);

            case MPBlipColorMode.FriendAndFoe:
                // A spectator has no friendly side, so in friend-and-foe mode it sees per-team
                // colors instead.
                if (Game.LocalPlayerState.Team == OBSERVER_TEAM)
                    return GetTeamColor(ship.Metadata.Team);

                return base.GetShipIndicatorColor(ship, brightenNeutral);

            case MPBlipColorMode.RandomPerTeam:
                return GetTeamColor(ship.Metadata.Team);

            default:
                // Any blip mode not listed here throws.
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// A team takes the color of its first member in Players order. It returns white when no player
    /// is on that team, as with the observer team, whose members are never in Players.
    /// </summary>
    public Color GetTeamColor(int team)
    {
        foreach (int index in Players)
        {
            if (Game.GetPlayerState(index).Team == team)
                return GetPlayerColor(index);
        }

        return Color.White;
    }

    public Color GetTeamUIColor(int team)
    {
        // Numbers not in Teams, including the observer sentinel, get the neutral color.
        if (!Teams.Contains(team))
            return Settings.GetCurrentNeutralColor();

        switch (Settings.MPBlipColorMode)
        {
            case MPBlipColorMode.RandomPerPlayer:
            case MPBlipColorMode.RandomPerTeam:
                return GetTeamColor(team);

            case MPBlipColorMode.FriendAndFoe:
                if (Game.LocalPlayerState.Team == OBSERVER_TEAM)
                    return GetTeamColor(team);

                // A participant sees its own team in the player color and every other team in the
                // enemy color.
                return team == Game.LocalPlayerState.Team
                    ? Settings.GetCurrentPlayerColor()
                    : Settings.GetCurrentEnemyColor();

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Virtual and called from the constructors through InitPlayersAndTeams, so an override runs
    /// before the derived constructor body has run.
    /// </summary>
    public virtual int GetTeamIndex(int playerIndex)
    {
        if (Init.MPPlayers[playerIndex].Team == OBSERVER_TEAM)
            return OBSERVER_TEAM;

        // With Init.Teams at zero the game is free-for-all, and each player's index is its team:
        // player 3 is team 3.
        return (Init.Teams > 0) ? Init.MPPlayers[playerIndex].Team : playerIndex;
    }
    
    public ITextProvider GetTeamName(int team)
    {
        // A team of exactly one player is named after that player. Any other team gets the
        // localized team format with a one-based number, so team 0 shows as 1.
        if (Game.PlayerStates.Count(ps => ps.Team == team) == 1)
        {
            foreach (int index in Players)
            {
                if (Game.GetPlayerState(index).Team == team)
                    return new SimpleTextProvider(GetPlayerName(index));
            }

            // Raised when the single state with this team is not among Players.
            throw new Exception("Internal error.");
        }
        
        return Localization.Strings.KeyStringFmt(GetKeyStringGroup() + "/TeamFmt", team + 1);
    }

    /// <summary>
    /// A lazy iterator, so team membership is read when the caller enumerates, not when this is
    /// called.
    /// </summary>
    public IEnumerable<PlayerState> GetPlayersOnTeam(int team)
    {
        foreach (int index in Players)
        {
            var ps = Game.GetPlayerState(index);
            if (ps.Team == team)
                yield return ps;
        }
    }

    /// <summary>
    /// A null winner is a tie. EndBattle reads the pooled list only before its first await, so the
    /// list can be released as soon as that call returns.
    /// </summary>
    public void EndBattle(int? winningTeam)
    {
        using (TempList<int> winningTeams = TempList<int>.Alloc())
        {
            if (winningTeam != null)
                winningTeams.Add(winningTeam.Value);

            EndBattle(winningTeams);
        }
    }

    /// <summary>
    /// An async void method: the steps up to the first await run at once, and the caller cannot
    /// observe the later steps or their exceptions.
    /// </summary>
    public async void EndBattle(List<int> winningTeams)
    {
        if (winningTeams == null)
            throw new ArgumentNullException(nameof(winningTeams));

        // From here Update starts the countdown and hides the forfeit button, and
        // AllowSpeedControl refuses every request.
        IsBattleEnded = true;
        _battleEndTime = Game.NetManager.NetworkTime;

        Sim.Ships.InvalidateAllSightAndRadarCircles();

        App.Audio.Play(Rules.GameEndSound);

        if (_victoryDefeatLbl != null)
        {
            // Exactly one winning team names a winner. Zero or several winning teams show the tie
            // text.
            if (winningTeams.Count == 1)
            {
                _victoryDefeatLbl.Text = Localization.Strings.FormatText(
                    GetKeyStringGroup() + "/WinnerFmt", GetTeamName(winningTeams[0]).Text);

                // Green or red marks victory or defeat only for participants; a spectator keeps
                // the default color.
                if (Game.LocalPlayerState.Team != OBSERVER_TEAM)
                {
                    if (winningTeams.Contains(Game.LocalPlayerState.Team))
                        _victoryDefeatLbl.TextRenderer.Color = WidgetRules.Instance.GoodTextColor;
                    else
                        _victoryDefeatLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
                }
            }
            else
            {
                _victoryDefeatLbl.Text = Localization.Strings.GetText(GetKeyStringGroup() + "/TieGame");
            }
        }

        // Pauses the simulation by setting IsPaused to a new MPValue holding true.
        Sim.IsPaused = new MPValue<bool>(true);

        if (_victoryDefeatLbl != null)
        {
            _victoryDefeatLbl.SelfActive = true;

            // Fades the label in from transparent and shrinks it from triple size at the same
            // time. The countdown label appears only after both tweens finish.
            await Task.WhenAll(
                _victoryDefeatLbl.Animator.TweenColorFrom(
                    Color.TransparentWhite,
                    time: 0.25,
                    ease: Mathx.EaseIn,
                    relative: false,
                    fromMask: ColorChannelMask.ABGR),

                _victoryDefeatLbl.Animator.TweenScaleFrom(
                    new Vector2(3, 3),
                    time: 0.5,
                    ease: Mathx.EaseIn,
                    relative: false,
                    fromMask: DimensionMask.Both));
        }

        // Without a victory label there is no await, so the countdown label appears at once.
        if (_nextGameCountdownLbl != null)
        {
            _nextGameCountdownLbl.SelfActive = true;

            _nextGameCountdownLbl.Animator.TweenColorFrom(
                Color.TransparentWhite,
                time: 1,
                ease: Mathx.EaseInOut,
                relative: false,
                fromMask: ColorChannelMask.ABGR);
        }

        if (_forfeitBtn != null)
        {
            _forfeitBtn.SelfActive = false;
        }
    }
    
    /// <summary>
    /// Moves the live scoreboard into a match results dialog. disposeMatchResults is always null
    /// here.
    /// </summary>
    public override IAppState? GetMatchResultsScreen(out Action? disposeMatchResults)
    {
        disposeMatchResults = null;

        if (_scoreboard != null)
        {
            var matchResults = new MatchResultsDialog(Game);

            _scoreboard.Unparent();
            _scoreboard.SelfActive = true;

            _scoreboard.Update();
            _scoreboard.AutoSize.Bounds = new PaddedRectProvider(
                Game.Gui.ScaledBoundsProvider, new Borders(0, 20, 0, 52));
            _scoreboard.AutoSize.Anchor = new Vector2(0.5f, 0);
            
            matchResults.Box.AddChild(_scoreboard);

            // Clearing the field stops Update from driving the moved scoreboard, and a second call
            // returns null.
            _scoreboard = null;

            return matchResults;
        }

        return null;
    }
    
    /// <summary>
    /// Reached from MPForfeitInput.Execute and from OnPlayerLeft. Overrides should still record the
    /// index here, because CanForfeit and the defeat checks read this set.
    /// </summary>
    public virtual void OnPlayerForfeited(int playerIndex)
    {
        _forfeitedPlayers.Add(playerIndex);
    }

    public bool CanForfeit(int playerIndex)
    {
        // A player who has already forfeited or been defeated cannot forfeit again.
        return
            !_forfeitedPlayers.Contains(playerIndex) &&
            !IsPlayerDefeated(playerIndex);
    }

    public bool HasPlayerForfeited(int playerIndex)
    {
        return _forfeitedPlayers.Contains(playerIndex);
    }

    /// <summary>
    /// True only when every member has forfeited. A team with no members in Players, such as the
    /// observer team, counts as forfeited.
    /// </summary>
    public virtual bool HasTeamForfeited(int team)
    {
        foreach (int index in Players)
        {
            var playerState = Game.GetPlayerState(index);

            if (playerState.Team == team && !HasPlayerForfeited(index))
                return false;
        }

        return true;
    }
    
    /// <summary>
    /// By default defeat means forfeit; subclasses can add their own defeat conditions, and every
    /// count below follows the override.
    /// </summary>
    public virtual bool IsPlayerDefeated(int playerIndex)
    {
        return HasPlayerForfeited(playerIndex);
    }

    /// <summary>
    /// Same rule as HasTeamForfeited, but uses defeat, so an empty team counts as defeated.
    /// </summary>
    public virtual bool IsTeamDefeated(int team)
    {
        foreach (int index in Players)
        {
            var playerState = Game.GetPlayerState(index);

            if (playerState.Team == team && !IsPlayerDefeated(index))
                return false;
        }

        return true;
    }

    public int CountUndefeatedPlayers()
    {
        int count = 0;

        foreach (int index in Players)
        {
            if (!IsPlayerDefeated(index))
                count++;
        }

        return count;
    }

    /// <summary>
    /// Counts over Teams, so only teams with at least one non-observer player are considered.
    /// </summary>
    public int CountUndefeatedTeams()
    {
        int count = 0;
        
        foreach (int team in Teams)
        {
            if (!IsTeamDefeated(team))
                count++;
        }

        return count;
    }

    public int CountPlayersOnTeam(int team, bool undefeated)
    {
        // With undefeated false, every member counts; with it true, defeated members are skipped.
        return Players.Count(index =>
            Game.GetPlayerState(index).Team == team && (!undefeated || !IsPlayerDefeated(index)));
    }

    NetManager Scoreboard.IScoreboardDataProvider.NetManager => Game.NetManager;

    bool Scoreboard.IScoreboardDataProvider.IsPlayerDefeated(MessengerID playerID)
    {
        // A disconnected ID counts as defeated whether or not its forfeit has been recorded. Any
        // other ID must be in Init.MPPlayers, or GetPlayerIndex throws.
        if (Game.DisconnectedPlayersByID.ContainsKey(playerID))
            return true;

        return IsPlayerDefeated(GetPlayerIndex(playerID));
    }

    [MemberNotNull(nameof(Players), nameof(Teams))]
    void InitPlayersAndTeams()
    {
        // The pooled set is copied into a new list before the using block releases it.
        using (TempHashSet<int> teams = TempHashSet<int>.Alloc())
        {
            List<int> players = new List<int>();

            for (int playerIndex = 0; playerIndex < Init.MPPlayers.Count; playerIndex++)
            {
                int team = GetTeamIndex(playerIndex);
            
                // Writes every entry's team into its deterministic player state, observers
                // included, so later Team checks see the sentinel.
                Game.GetPlayerState(playerIndex, deterministic: true).Team = team;

                if (team != OBSERVER_TEAM)
                {
                    players.Add(playerIndex);
                    teams.Add(team);
                }
            }
            
            Players = players.AsReadOnly();

            var sortedTeams = new List<int>(teams);
            // Sorting makes Teams ascending whatever the roster order: teams {2, 0, 1} become [0,
            // 1, 2].
            sortedTeams.Sort();
            
            Teams = sortedTeams.AsReadOnly();
        }
    }

    public override bool AllowMPInput(MPInput mpInput, int sourcePlayerIndex, MessengerID sourcePlayerID)
    {
        if (mpInput == null)
            throw new ArgumentNullException(nameof(mpInput));

        switch (mpInput)
        {
            // Pause and clock-scale changes obey the same rule that hides the speed bar.
            case MPSetPausedInput _:
            case MPSetClockScaleInput _:
            {
                return AllowSpeedControl(sourcePlayerID);
            }
            case Garvetix.Game.Multiplayer.MPInputs.MPUpdateShipInput mpUpdateShipInput:
            {
                // A ship update with no ship is refused. Ship and paint updates are accepted only
                // when Init allows ship construction.
                if (!mpUpdateShipInput.UpdateInfo.HasShip)
                    return false;
                
                return Init.ShipConstruction;
            }
            case Garvetix.Game.Multiplayer.MPInputs.MPUpdatePaintInput _:
            {
                return Init.ShipConstruction;
            }
            case MPForfeitInput _:
            {
                // Forfeits are always admitted; MPForfeitInput.Execute then checks CanForfeit.
                return true;
            }
            default:
            {
                return base.AllowMPInput(mpInput, sourcePlayerIndex, sourcePlayerID);
            }
        }
    }

    public override void OnPlayerLeft(int playerIndex, MessengerID playerID)
    {
        // The base handling runs first, then a departing participant is treated as having
        // forfeited. Spectators leave without affecting defeat.
        base.OnPlayerLeft(playerIndex, playerID);

        var playerState = Game.GetPlayerState(playerIndex, deterministic: true);

        if (playerState.Team != OBSERVER_TEAM)
            OnPlayerForfeited(playerIndex);
    }

    public virtual bool IsShipLegal(int playerIndex, int shipIndex, Ship ship)
    {
        // Default hook that accepts every ship; subclasses can narrow it.
        return true;
    }

    protected virtual bool ForceScoreboardDisplay()
    {
        return false;
    }

    protected override void CreateModeSpecificGui()
    {
        // Starts from every bit; with ship construction on, the build and paint buttons are kept
        // by clearing their disable bits.
        GuiFeatures features = GuiFeatures.All;

        if (Init.ShipConstruction)
            features &= ~(GuiFeatures.DisableBuild | GuiFeatures.DisablePaint);
        
        CreateModeSpecificGui(features);
    }

    protected void CreateModeSpecificGui(GuiFeatures features)
    {
        // Runs the base GUI first, so the stock widgets exist before they are moved or unparented
        // below.
        base.CreateModeSpecificGui();

        if ((features & GuiFeatures.TimeRemaining) != 0)
        {
            _timeBox = new LayoutBox
            {
                AnchorRect = AnchorPresets.TopCenter,
                Y = 10,
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.Auto,
                    AutoHeightMode = AutoSizeMode.Auto,
                    Anchor = new Vector2(0.5f, 0),
                },
                ToolTipDisplay = Game.Gui.ToolTipLabelBelow,
                Children = { LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal },
            };

            Game.Gui.RootWidget.AddChild(_timeBox);
            // Registers the time box in IndicatorBlockers.
            Game.Gui.IndicatorBlockers.Add(_timeBox);

            _timeRemainingLbl = new Label
            {
                Size = new Vector2(76, 36),
                TextRenderer = { FontSize = 24 },
                ToolTips = { TextProvider = Localization.Strings.KeyString(GetKeyStringGroup() + "/TimeRemainingTip") },
            };

            _timeBox.AddChild(_timeRemainingLbl);

            // Shifts the speed bar and paused label down 46 pixels to make room for the time box.
            Game.Gui.GameSpeedBar.Y += 46;
            Game.Gui.PausedLabel.Y += 46;
        }

        if ((features & GuiFeatures.VictoryDefeat) != 0)
        {
            _victoryDefeatLbl = new Label
            {
                TextRenderer =
                {
                    FontSize = 48,
                    Font = WidgetRules.Instance.GlowFont,
                },
                PercentileRect = new Rect(0, 0, 100, 100),
                SelfActive = false,
            };

            Game.Gui.RootWidget.AddChild(_victoryDefeatLbl);
        }

        if ((features & GuiFeatures.NextGameCountdown) != 0)
        {
            _nextGameCountdownLbl = new Label
            {
                SelfActive = false,
                AnchorRect = AnchorPresets.Center,
                Rect = new Rect(0, 30, 0, 0),
                TextRenderer =
                {
                    HAlignment = HAlignment.Center,
                    VAlignment = VAlignment.Top,
                    OversizeMode = OversizeMode.None,
                    Font = WidgetRules.Instance.ShadowFont,
                },
            };

            Game.Gui.RootWidget.AddChild(_nextGameCountdownLbl);
        }

        if ((features & GuiFeatures.Forfeit) != 0)
        {
            // The forfeit button is placed on the menu bar and opens a confirmation dialog when
            // clicked.
            _forfeitBtn = new ImageButton(Rules.ForfeitIcon);
            _forfeitBtn.CopySettingsFrom(WidgetRules.Instance.FlatButton);

            _forfeitBtn.Size = new Vector2(40, 40);
            _forfeitBtn.ToolTips.TextProvider = Localization.Strings.KeyString(GetKeyStringGroup() + "/ForfeitTip");
            _forfeitBtn.Clicked += OnForfeitClicked;

            Game.Gui.MenuBar.AddChild(_forfeitBtn);
        }

        if ((features & GuiFeatures.Scoreboard) != 0)
        {
            _scoreboardBox = new LayoutBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                AnchorRect = AnchorPresets.Center,
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.Auto,
                    AutoHeightMode = AutoSizeMode.Auto,
                    Anchor = new Vector2(0.5f, 0.5f),
                    Bounds = Game.Gui.ScaledBoundsProvider,
                },
                InputBlockMode = InputBlockMode.None,
            };

            Game.Gui.RootWidget.AddChild(_scoreboardBox);

            var scoreboardConfig = new Scoreboard.ScoreboardConfig(GetKeyStringGroup());

            GetScoreboardColumns(scoreboardConfig.Columns);

            // With teams, the scoreboard shows team rows and uses smaller player rows, 14-point
            // text in 28-pixel rows instead of 16 in 32.
            scoreboardConfig.ShowTeams = Init.Teams > 0;

            scoreboardConfig.HeaderFontSize = 16;
            scoreboardConfig.TeamFontSize = 16;
            scoreboardConfig.PlayerFontSize = scoreboardConfig.ShowTeams ? 14 : 16;

            scoreboardConfig.HeaderHeight = 32;
            scoreboardConfig.TeamHeight = 32;
            scoreboardConfig.PlayerHeight = scoreboardConfig.ShowTeams ? 28 : 32;

            scoreboardConfig.LocalPlayerIsHost = Game.NetManager.IsHost;

            scoreboardConfig.EnableScrollbar = true;
            
            for (int i = 0; i < Init.MPPlayers.Count; i++)
            {
                if (Init.Teams == OBSERVER_TEAM)
                    continue;
                
                var init = Init.MPPlayers[i];
            
                // Spectator entries are marked by the sentinel team through IsObserver.
                scoreboardConfig.Players.Add(new Scoreboard.PlayerInfo(GetPlayerName(i))
                {
                    PlayerID = init.PlayerID,
                    UniquePlayerKey = init.UniquePlayerKey,
                    Color = GetPlayerScoreboardColor(init.PlayerID),
                    Team = init.Team,
                    IsLocalPlayer = init.PlayerID == Game.NetManager.LocalPlayerID,
                    IsHost = init.IsHost,
                    IsHuman = init.IsHuman,
                    IsAIPlayer = init.IsAIPlayer,
                    IsObserver = init.Team == OBSERVER_TEAM,
                });
            }

            _scoreboard = new Scoreboard(this, scoreboardConfig)
            {
                SelfActive = false,
                NineSlice = { Flags = NineSliceFlags.NoTop },
                DockedChildren = { BorderPadding = new Borders(10, 0, 10, 5) },
                InputBlockMode = InputBlockMode.Block,
                AutoSize =
                {
                    Bounds = Game.Gui.ScaledBoundsProvider,
                    Anchor = new Vector2(0.5f, 0),
                },
                AnchorRect = AnchorPresets.TopLeft,
            };

            _scoreboardBox.AddChild(_scoreboard);
            // Activating the scoreboard raises its box above the other root widgets.
            _scoreboard.Activated += (_, _) => Game.Gui.RootWidget.Children.RaiseToFront(_scoreboardBox);
        }

        if ((features & GuiFeatures.DisableMoney) != 0)
            Game.Gui.PlayerMoneyLabel.Unparent();

        if ((features & GuiFeatures.DisableMap) != 0)
            Game.Gui.ToggleMapButton.Unparent();
        
        // The speed bar is removed only when the flag is set and the local player may not change
        // the speed.
        if ((features & GuiFeatures.DisableSpeed) != 0 && !AllowSpeedControl(Game.NetManager.LocalPlayerID))
            Game.Gui.GameSpeedBar.Unparent();

        if ((features & GuiFeatures.DisableBuild) != 0)
            Game.Gui.ShipGui.BuildButton.Unparent();

        if ((features & GuiFeatures.DisablePaint) != 0)
            Game.Gui.ShipGui.PaintButton.Unparent();

        if ((features & GuiFeatures.DisableShipEdit) != 0)
            Game.Gui.ShipGui.ShipsCard.EditInfoButton.Unparent();
        
        if ((features & GuiFeatures.DisableShipScreenshot) != 0)
            Game.Gui.ShipGui.ShipsCard.ScreenshotMenu.Unparent();
    }

    /// <summary>
    /// Hook for subclasses to add scoreboard columns; by default it adds none.
    /// </summary>
    protected virtual void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
    {
    }
    
    protected virtual void GetPlayerBoardColumns(List<Scoreboard.ColumnInfo> columns)
    {
    }

    protected override Scoreboard.IScoreboardDataProvider GetPlayerBoardDataProvider()
    {
        return this;
    }
    
    protected override Scoreboard.ScoreboardConfig GetPlayerBoardConfig(string keyStringGroup)
    {
        // The group passed in is replaced by this mode's own key group.
        var config = base.GetPlayerBoardConfig(GetKeyStringGroup());

        config.ShowTeams = Init.Teams > 0;
        GetPlayerBoardColumns(config.Columns);
        
        return config;
    }

    /// <summary>
    /// Async handler: after confirmation it only enqueues an MPForfeitInput, and the forfeit takes
    /// effect when that input executes.
    /// </summary>
    protected virtual async void OnForfeitClicked(object? sender, EventArgs e)
    {
        var resp = await TwoButtonDialog.Show(Localization.Strings.GetText(GetKeyStringGroup() + "/ForfeitConfirm"));

        if (resp == TwoButtonDialog.DialogResponse.Ok)
            Game.NetManager.EnqueueInput(new MPForfeitInput());
    }

    bool AllowSpeedControl(MessengerID sourcePlayerID)
    {
        // Once the battle has ended, no one may pause or change speed.
        if (IsBattleEnded)
            return false;

        switch (Init.GameSpeedControl)
        {
            case GameSpeedControl.Disabled:
                return false;

            case GameSpeedControl.HostOnly:
                // An ID not in the roster yields null, which compares unequal to true, so the
                // request is refused.
                return Init.MPPlayers.FirstOrDefault(p => p.PlayerID == sourcePlayerID)?.IsHost == true;

            case GameSpeedControl.Everyone:
                return true;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    protected int GetPlayerIndex(MessengerID playerID)
    {
        for (int i = 0; i < Init.MPPlayers.Count; i++)
        {
            if (Init.MPPlayers[i].PlayerID == playerID)
                return i;
        }

        // Throws when no roster entry has this ID.
        throw new Exception("Player ID not found.");
    }

    /// <summary>
    /// Multiplayer input that carries a forfeit for the sending player.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Forfeit")]
    public class MPForfeitInput : MPInput
    {
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            var mode = (PvpGameModeManager)game.Mode;

            // force skips the CanForfeit check. Without it, a repeated or post-defeat forfeit is
            // ignored. The sim-side mode records the forfeit first, then this manager.
            if (force || mode.CanForfeit(playerIndex))
            {
                ((PvpSimModeManager)game.Sim.Mode).OnPlayerForfeited(playerIndex);
                mode.OnPlayerForfeited(playerIndex);
            }
        }
    }
}
