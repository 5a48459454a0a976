/*
 * Builds a lobby screen with a top bar (back button, centred Online/LAN switch), a bottom bar
 * (settings, mods) and an empty centre column. Once a lobby provider is handed to OnConnected, the
 * column gets a direct-connect button, a game list and, when the provider offers them, a player
 * list and chat, and the provider's subscriptions are enabled. Update pumps the enabled provider
 * each frame. Joining or hosting replaces this screen with a GameSetupScreen. JoinGame sends a
 * serialized join request, shows a cancellable dialog and reacts to the response. Popped
 * unsubscribes from settings and disables the provider.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Steamworks;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Dialogs;
using Garvetix.Input;
using Halfling.Network;

namespace Garvetix.Gui.Multiplayer;

/// <summary>
/// Shows the lobby list and chat box.
/// </summary>
abstract class LobbyScreen : GuiRoot
{
    /// <summary>
    /// Stays null until OnConnected runs, so every use of it is null-guarded or sits behind
    /// IsConnected.
    /// </summary>
    ILobbyProvider? _lobbyProvider;

    protected readonly LayoutBox _topBox;
    protected readonly LayoutBox _centerColumn;

    GameListBox? _gamesBox;
    PlayerListBox? _playersBox;
    ChatBox? _chatBox;
    
    public MenuRules Rules => GameApp.Rules.Menus;

    /// <summary>
    /// The attribute also promises _gamesBox is non-null when connected, which holds because
    /// OnConnected assigns _gamesBox right after the provider.
    /// </summary>
    [MemberNotNullWhen(true, nameof(_lobbyProvider), nameof(_gamesBox))]
    public bool IsConnected => _lobbyProvider != null;

    public MenuBackground Background { get; }

    protected LobbyScreen(MenuBackground background) : base(null, true)
    {
        if (background == null)
            throw new ArgumentNullException(nameof(background));
        
        AutoClear = false;
        Background = background;
        AddChild(Background);

        // The same label is both a drop target and the screen's tooltip display, so tooltips draw
        // on this layer.
        var toolTipLayer = new ToolTipLabel();
        AddDropTarget(toolTipLayer);
        ToolTipDisplay = toolTipLayer;
        
        var background2 = new LayoutBox
        {
            AnchorRect = AnchorPresets.Fill, NineSlice = { Flags = NineSliceFlags.None }
        };
        AddChild(background2);
        
        _topBox = new LayoutBox
        {
            DockMode = DockMode.Top, 
            Height = 49, 
            AnchorRect = AnchorPresets.TopStretch,
            NineSlice = { Flags = NineSliceFlags.Left | NineSliceFlags.Right },
            DockedChildren = {WidgetPadding = new Vector2(7)}
        };
        WidgetRules.AddBlur(_topBox);
        background2.DockedChildren.Add(_topBox);
        
        var backButton = new ImageButton(Rules.BackIcon, WidgetRules.Instance.MainMenuIconButton)
        {
            Hotkey = Inputs.General.Cancel, AutoSize = {AutoWidthMode = AutoSizeMode.Captions}, DockMode = DockMode.Left,
            TextProvider = Strings.KeyString("Misc/MenuBack")
        };
        _topBox.DockedChildren.Add(backButton);
        backButton.Clicked += OnBackClicked;

        var toolButtonsContainer = new LayoutBox
        {
            NineSlice = {Flags = NineSliceFlags.None}, AnchorRect = new Rect(0.5f, 0, 0, 1), 
            AutoSize = {AutoWidthMode = AutoSizeMode.Captions, Anchor = new Vector2(0.5f, 0)},
            Children = {LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight},
            DockedChildren = {WidgetPadding = new Vector2(7)}
        };
        // The centred button group goes in as its own single-child component just ahead of the
        // docked-children component. It stays outside the left/right docking flow and is anchored
        // at the horizontal middle with auto width.
        _topBox.Components.Insert(_topBox.Components.IndexOf(_topBox.DockedChildren), new WidgetSingleChild<LayoutBox>(_topBox, toolButtonsContainer));
        
        // The Online button takes the selected style only when this screen is already the Steam
        // variant. The LAN button below mirrors this.
        var onlineButton = new ImageButton(Rules.OnlineIcon, 
                this is SteamLobbyScreen 
                ? WidgetRules.Instance.SelectedMainMenuButton 
                : WidgetRules.Instance.MainMenuIconButton)
        {
            AutoSize = { AutoWidthMode = AutoSizeMode.Captions },
            TextProvider = Strings.KeyString("LobbyScreen/Online")
        };
        // The button's desired size is the larger of its nine-slice size and its image size.
        onlineButton.AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max,
            onlineButton.StateNormalNineSlice, onlineButton.ImageRectController);
        
        toolButtonsContainer.AddChild(onlineButton);

        // No click handler is attached when already on this screen type. Otherwise clicking swaps
        // this screen for a fresh Steam lobby screen and records PreferLAN = false so
        // CreateDefault picks Steam next time.
        if (this is not SteamLobbyScreen)
            onlineButton.Clicked += (a, b) =>
            {
                App.Director.PopState(this);
                App.Director.PushState(new SteamLobbyScreen(null, Background.Clone(true), Settings.PreferredLobbyType, null));
                Settings.PreferLAN = false;
            };

        var lanButton = new ImageButton(Rules.LanIcon, 
            this is LanLobbyScreen 
            ? WidgetRules.Instance.SelectedMainMenuButton 
            : WidgetRules.Instance.MainMenuIconButton)
        {
            AutoSize = { AutoWidthMode = AutoSizeMode.Captions }, 
            TextProvider = Strings.KeyString("LobbyScreen/LAN")
        };
        lanButton.AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max,
            lanButton.StateNormalNineSlice, lanButton.ImageRectController);
        
        toolButtonsContainer.AddChild(lanButton);

        // The LAN counterpart sets PreferLAN = true so later CreateDefault calls open the LAN
        // screen.
        if (this is not LanLobbyScreen)
            lanButton.Clicked += (a, b) =>
            {
                App.Director.PopState(this);
                App.Director.PushState(new LanLobbyScreen(Background.Clone(true), null));
                Settings.PreferLAN = true;
            };

        var bottomBox = new LayoutBox
        {
            DockMode = DockMode.Bottom, Height = 49, NineSlice = { Flags = NineSliceFlags.Top | NineSliceFlags.Right},
            DockedChildren = {WidgetPadding = new Vector2(7)}
        };
        WidgetRules.AddBlur(bottomBox);
        background2.DockedChildren.Add(bottomBox);
        
        var settingsButton = new ImageButton(Rules.SettingsIcon, WidgetRules.Instance.MainMenuIconButton)
        {
            DockMode = DockMode.Left, 
            AutoSize = { AutoWidthMode = AutoSizeMode.Captions },
            TextProvider = Strings.KeyString("TitleScreen/Settings")
        };
        settingsButton.Clicked += OnSettingsClicked;
        bottomBox.DockedChildren.Add(settingsButton);
        
        var modsButton = new ImageButton(Rules.ModsIcon, WidgetRules.Instance.MainMenuIconButton)
        {
            DockMode = DockMode.Left, 
            AutoSize = { AutoWidthMode = AutoSizeMode.Captions },
            TextProvider = Strings.KeyString("TitleScreen/Mods")
        };
        modsButton.Clicked += OnModsClicked;
        bottomBox.DockedChildren.Add(modsButton);

        // Anchored at the horizontal midpoint with Left -502 and Right 502, the column is 1004
        // units wide centred on screen.
        _centerColumn = new LayoutBox
        {
            NineSlice = { Flags = NineSliceFlags.None }, AnchorRect = new Rect(0.5f, 0, 0, 1), Left = -502, Right = 502,
            DockedChildren = { BorderPadding = new Borders(10), WidgetPadding = new Vector2(10)}
        };
        background2.AddChild(_centerColumn);
    }

    public static LobbyScreen CreateDefault(MenuBackground background, ListDataSource<ChatRecord>? chatMessages = null)
    {
        // Settings.PreferLAN, which the Online/LAN buttons update, decides which lobby type opens
        // by default.
        if (!Settings.PreferLAN)
            return new SteamLobbyScreen(SteamLobbyConnection.Current, background.Clone(false), Settings.PreferredLobbyType, chatMessages);
        else
            return new LanLobbyScreen(background.Clone(false), chatMessages);
    }
    
    /// <summary>
    /// Stores the provider first so IsConnected turns true, then builds the connected UI against
    /// it; a null provider throws before any state changes.
    /// </summary>
    protected virtual void OnConnected(ILobbyProvider lobbyProvider, ListDataSource<ChatRecord>? chatMessages = null)
    {
        if (lobbyProvider == null)
            throw new ArgumentNullException(nameof(lobbyProvider));

        _lobbyProvider = lobbyProvider;

        var directConnectButton = new ImageButton(Rules.DirectConnectIcon, WidgetRules.Instance.MainMenuIconButton)
        {
            AutoSize = { AutoWidthMode = AutoSizeMode.Captions }, 
            DockMode = DockMode.Right,
            TextProvider = Strings.KeyString("LobbyScreen/DirectConnect"),
            ToolTips = { TextProvider = Strings.KeyString("LobbyScreen/DirectConnectTip")} 
        };
        _topBox.DockedChildren.Add(directConnectButton);
        directConnectButton.Clicked += OnDirectConnectClicked;
        
        _gamesBox = new GameListBox(_lobbyProvider);
        _gamesBox.JoinGameClicked += OnJoinGameClicked;
        _gamesBox.HostGameClicked += OnHostClicked;

        // With a player list or chat present, the game list docks to the top 50% of the column and
        // the rest goes to those panels. Without either, it fills the whole column (0..100
        // percent) as a plain child.
        if (_lobbyProvider.Players != null || _lobbyProvider.Chat != null)
        {
            _gamesBox.DockMode = DockMode.Top;
            _gamesBox.PercentileHeight = 50;
            _centerColumn.DockedChildren.Add(_gamesBox);
            _centerColumn.DockedChildren.RemainderPadding = new Borders(10, 10, 0, 0);
        }
        else
        {
            _gamesBox.PercentileRect = new Rect(0, 0, 100, 100);
            _centerColumn.AddChild(_gamesBox);
            _centerColumn.DockedChildren.RemainderPadding = new Borders(0, 10, 0, 0);
        }

        // The player list docks to the left at 25% width of what remains below the game list.
        if (_lobbyProvider.Players != null)
        {
            _playersBox = new PlayerListBox(_lobbyProvider.Players, true)
            {
                DockMode = DockMode.Left,
                PercentileWidth = 25
            };
            WidgetRules.AddBlur(_playersBox);
            _centerColumn.DockedChildren.Add(_playersBox);

        }

        if (_lobbyProvider.Chat != null)
        {
            // Chat is added as a plain child with a full percentile rect. Passing chatMessages
            // lets messages carried over from an earlier screen appear again.
            _chatBox = new ChatBox(_lobbyProvider.Chat, false, true, chatMessages);
            _chatBox.PercentileRect = new Rect(0, 0, 100, 100);
            _centerColumn.AddChild(_chatBox);
        }

        // All three subscriptions are requested even when Players or Chat is null, along with the
        // local player's info.
        _lobbyProvider.Enable(
            LobbySubscriptions.Games | LobbySubscriptions.Players | LobbySubscriptions.Chat,
            LobbyPlayerInfo.CreateLocal());
    }

    /// <summary>
    /// updateParent is never invoked. The only per-frame work is pumping the provider, and only
    /// while it reports enabled.
    /// </summary>
    protected override void Update(Action updateParent)
    {
        if (_lobbyProvider?.IsEnabled == true)
            _lobbyProvider.Update();
    }

    void OnBackClicked(object? sender, EventArgs e)
    {
        App.Director.PopState(this);
    }
    
    async void OnDirectConnectClicked(object? sender, EventArgs e)
    {
        // The validator rejects empty text. A null result means the dialog was dismissed, and the
        // method returns without saving anything.
        var hostname = await TwoButtonTextEntryDialog.Show(Strings.GetText("LobbyScreen/DirectConnectMsg"), 
            Settings.DefaultMPJoinHostname ?? "",
            null, null,
            str => str.Length > 0);
        if (hostname == null)
            return;

        // The hostname is saved before parsing, so even an entry that fails to parse is prefilled
        // next time.
        Settings.DefaultMPJoinHostname = hostname;
        
        IPEndPoint endPoint;

        try
        {
            // Any parse exception has its message shown in a one-button dialog, and the join is
            // abandoned.
            endPoint = GameApp.Messenger.ParseIPEndPoint(hostname, 35862);
        }
        catch (Exception ex)
        {
            OneButtonDialog.Show(ex.Message);
            return;
        }
        
        // Passes sameServer false, so an accepted connection does not call
        // OnTransitioningSameServer.
        JoinGame(endPoint, false);
    }

    protected override void Pushed()
    {
        // The subscription made here is balanced by the unsubscribe in Popped, so a pushed and
        // popped screen leaves no handler behind.
        base.Pushed();
        
        // Refresh player name if changed
        Settings.PlayerNameOverrideChanged += OnLocalPlayerNameChanged;
    }

    protected override void Popped()
    {
        Settings.PlayerNameOverrideChanged -= OnLocalPlayerNameChanged;
        // Popped also disables and clears the provider, so Update stops pumping it.
        _lobbyProvider?.DisableAndClear(true);
    }

    /// <summary>
    /// Runs just before this screen is popped for a game reached via the lobby (hosting, or joining
    /// from the list); it does nothing here.
    /// </summary>
    protected virtual void OnTransitioningSameServer()
    {}

    protected override bool AlwaysUpdate() => true;

    void OnHostClicked()
    {
        OnTransitioningSameServer();
        App.Director.PopState(this);
        // Hosting passes no connection, but it carries the provider and any chat history into the
        // setup screen.
        App.Director.PushState(new GameSetupScreen(null, _lobbyProvider, Background.Clone(true), _chatBox?.Messages));
    }

    void OnJoinGameClicked(EndPoint endPoint, bool askPassword)
    {
        JoinGame(endPoint, true, askPassword);
    }

    protected async void JoinGame(EndPoint endPoint, bool sameServer = true, bool askPassword = false)
    {
        string password = "";

        if (askPassword)
        {
            // Only asked when the server demanded a password. Cancelling aborts the join before
            // any network activity.
            var pass = await TwoButtonTextEntryDialog.Show(TwoButtonTextEntryDialog.DefaultPassword, Strings.GetText("LobbyScreen/EnterPassword"),
                null, null, null, str => str.Length > 0);
            if (pass == null)
                return;

            password = pass;
        }
        
        // The message buffer is disposed when the method ends, after the connect task has
        // completed.
        using var data = MessageData.Alloc();
        
        var joinRequest = new GameJoinRequestMessage(GameApp.Instance.GetLocalPlayerName(), password);
        App.BinarySerializer.Write(data.GetWriter(true), joinRequest);

        // The connection attempt starts before the "Joining" dialog is pushed. The dialog's button
        // cancels every pending request, which surfaces as a Cancelled response.
        var connectTask = GameApp.Messenger.ConnectTo(endPoint, data);
        
        var dialog = new OneButtonDialog(Strings.GetText("LobbyScreen/Joining"), Strings.GetText("Misc/Cancel"));
        dialog.ButtonClicked += (a, b) =>
        {
            GameApp.Messenger.CancelAllConnectionRequests();
        };
        App.Director.PushState(dialog);
        
        var result = await connectTask;

        // If this screen left the director while waiting, any connection that was opened is closed
        // and nothing else happens.
        if (!App.Director.ContainsState(this))
        {
            result.Connection?.Close();
            return;
        }

        switch (result.Response)
        {
            case ConnectionResponse.Accepted: 
                if (sameServer)
                    OnTransitioningSameServer();
                
                App.Director.PopState(dialog);
                App.Director.PopState(this);
                App.Director.PushState(new GameSetupScreen(result.Connection, _lobbyProvider,
                    Background.Clone(true), _chatBox?.Messages));
                break;
            case ConnectionResponse.Rejected:
                // The rejection payload is optional. With no bytes left, the reason defaults to
                // GameNotRunning, and with no string after it, the leading player becomes
                // "unknown".
                var reader = result.Message!.Data.GetReader(true);
                GameJoinDenyReason reasonCode;
                if (reader.BaseStream.Length - reader.BaseStream.Position > 0)
                    reasonCode = App.BinarySerializer.Read<GameJoinDenyReason>(reader);
                else
                    reasonCode = GameJoinDenyReason.GameNotRunning;
                string leadingPlayer;
                if (reader.BaseStream.Length - reader.BaseStream.Position > 0)
                    leadingPlayer = reader.ReadString();
                else
                    leadingPlayer = "unknown";

                // A first attempt sent without a password that fails on password retries once with
                // a prompt. A second password rejection falls through to the message instead of
                // looping.
                if (reasonCode == GameJoinDenyReason.IncorrectPassword && !askPassword)
                {
                    App.Director.PopState(dialog);
                    JoinGame(endPoint, sameServer, true);
                    return;
                }

                // The text key is built from the enum name, for example
                // "LobbyScreen/GameJoinDenyReason/IncorrectPassword", and formatted with the game
                // version and leading player.
                dialog.MessageLabel.Text = Strings.FormatText("LobbyScreen/GameJoinDenyReason/" + reasonCode.ToString(),
                    Versions.MPGameVersion, leadingPlayer);
                dialog.Button.TextProvider = Strings.KeyString("Misc/Okay");
                break;
            case ConnectionResponse.TimedOut:
                dialog.MessageLabel.Text = Strings.GetText("LobbyScreen/TimedOut");
                dialog.Button.TextProvider = Strings.KeyString("Misc/Okay");
                break;
            // Leaves the dialog text untouched.
            case ConnectionResponse.Cancelled:
                break;
            default:
                // Any response value not handled above throws.
                throw new ArgumentOutOfRangeException();
        }
    }

    void OnLocalPlayerNameChanged(object? sender, EventArgs eventArgs)
    {
        // Pushes freshly built local player info so the lobby shows the renamed player.
        _lobbyProvider?.SetLocalLobbyPlayerInfo(LobbyPlayerInfo.CreateLocal());
    }

    static void OnSettingsClicked(object? sender, EventArgs e)
    {
        App.Director.PushState(new SettingsDialog());
    }

    static void OnModsClicked(object? sender, EventArgs e)
    {
        App.Director.PushState(new ModsDialog());
    }
}
