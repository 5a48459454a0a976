/*
 * Builds the multiplayer game setup screen and wires it to the network, with a different layout
 * for the host and for a joining client. A null host connection marks this instance as the host
 * side; otherwise the given connection becomes the only member of the connection set. A channel
 * splitter over one combiner carries the RPCs on channel 4 and the game chat on channel 3. The
 * constructor then lays out the top bar, the settings bar, a fixed-width centre panel with team
 * lists, options and chat tabs, and host-only or client-only controls. It ends by having the host
 * add itself through an RPC and by hooking the connection-removal handler that fits its role.
 */
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using static Garvetix.Modes.MPModeConfigGui;
using Garvetix.Multiplayer;
using Halfling;
using static Halfling.App;
using Halfling.Collections;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Network;
using Halfling.Network.Rpc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Garvetix.Gui.Multiplayer
{
	internal partial class GameSetupScreen : GuiRoot, IGameInfo
	{
		/// <summary>
		/// Starts empty on the host; on a client it holds the host connection added in the
		/// constructor.
		/// </summary>
		readonly ConnectionSet<RemoteConnection> _connections = new ConnectionSet<RemoteConnection>();
		/// <summary>
		/// Filled by the constructor with keys 0 to 3 and the spectator key -5; shares its key set
		/// with the player lists.
		/// </summary>
		readonly Dictionary<int, TeamWidget> _teamWidgets = new Dictionary<int, TeamWidget>();
		readonly Dictionary<MessengerID, PlayerWidget> _playersByID = new Dictionary<MessengerID, PlayerWidget>();
		/// <summary>
		/// Every key gets an empty list in the constructor, so lookups by one of those team keys
		/// find a list before any player arrives.
		/// </summary>
		readonly Dictionary<int, List<PlayerWidget>> _playersByTeam = new Dictionary<int, List<PlayerWidget>>();
		/// <summary>
		/// A set of (ID, cause) pairs, so adding the same pair twice keeps one entry.
		/// </summary>
		readonly HashSet<(MessengerID, PlayerLeaveCause)> _removePlayersWhenPushed = new HashSet<(MessengerID, PlayerLeaveCause)>();
		readonly Dictionary<string, int> _failedPasswordAttempts = new Dictionary<string, int>();

		public GameSetupScreen(
			RemoteConnection hostConnection,
			ILobbyProvider lobbyProvider,
			MenuBackground background,
			ListDataSource<ChatRecord> lobbyChatMessages)
			: base(null, true)
		{
			// The check runs before any event subscription, so a failed construction leaves no
			// handler attached to the static settings event.
			if(background is null) throw new ArgumentNullException(nameof(background));

			Settings.PlayerNameOverrideChanged += OnLocalPlayerNameChanged;

			AutoClear = false;

			_lobbyProvider = lobbyProvider;

			// The flag is true exactly when no host connection was passed.
			cip = hostConnection is null;
			if(!(hostConnection is null))
				_connections.Add(hostConnection);

			_combiner = new ChannelCombiner();
			_splitter = new ChannelSplitter8(_combiner, 0);
			_splitter.ThrowIfChannelNotOpen = false;
			// RPCs travel on their own channel of the splitter, apart from the game chat channel
			// opened later.
			_rpcReflector = new RpcReflector(GameApp.Messenger, _splitter.OpenChannel(4), GameApp.BinarySerializer, _isHost);
			// Registration happens here, before the constructor invokes any RPC when adding the
			// local player at the end.
			_rpcReflector.RegisterRpcsFor(this);

			Background = background;
			AddChild(background);

			// Summary tooltip
			var summaryTooltip = new ToolTipLabel();
			// The summary tooltip is both a drop target and this screen's default tooltip display.
			AddDropTarget(summaryTooltip);
			ToolTipDisplay = summaryTooltip;

			var bottomTooltip = new ToolTipLabel(summaryTooltip);
			// Pinning the tooltip's bottom-left corner to the source's top-left, raised by 5
			// pixels, shows it above the control; the bottom-bar action buttons use it.
			bottomTooltip.ToolTipDisplayController.SourceCorner = Corner.TopLeft;
			bottomTooltip.ToolTipDisplayController.ToolTipCorner = Corner.BottomLeft;
			bottomTooltip.ToolTipDisplayController.PositionOffset = new Vector2(0, -5);
			AddDropTarget(bottomTooltip);

			// Main layout
			var mainMenuBox = new LayoutBox
			{
				AnchorRect = AnchorPresets.Fill,
				NineSlice =
				{
					Flags = NineSliceFlags.None,
				},
			};
			AddChild(mainMenuBox);

			// Top panel
			var topBar = new LayoutBox
			{
				DockMode = DockMode.Top,
				Height = 49,
				AnchorRect = AnchorPresets.TopStretch,
				NineSlice =
				{
					Flags = NineSliceFlags.GridTopLeft | NineSliceFlags.GridTopRight,
				},
				DockedChildren =
				{
					WidgetPadding = new Vector2(7),
				},
			};
			WidgetRules.AddBlur(topBar);
			mainMenuBox.DockedChildren.Add(topBar);

			// The Cancel input acts as a hotkey; the caption reads cancel for the host and leave
			// for a client.
			var backBtn = new ImageButton(Rules.BackIcon, WidgetRules.Instance.MainMenuIconButton)
			{
				Hotkey = Inputs.General.Cancel,
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.AllowGrow,
				},
				DockMode = DockMode.Left,
				TextProvider = _isHost
					? Strings.KeyString("GameSetupScreen/CancelGame")
					: Strings.KeyString("GameSetupScreen/LeaveGame"),
			};
			topBar.DockedChildren.Add(backBtn);
			backBtn.Clicked += OnBackClicked;

			// Match results
			_matchResultsBtn = new Button(WidgetRules.Instance.MainMenuButton)
			{
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.AllowGrow,
				},
				DockMode = DockMode.Right,
				TextProvider = Strings.KeyString("GameSetupScreen/MatchResults"),
				SelfActive = false,
			};
			topBar.DockedChildren.Add(_matchResultsBtn);
			_matchResultsBtn.Clicked += OnMatchResultsClicked;

			// Lobby name
			string lobbyName = lobbyProvider.LobbyName;
			// Without a lobby name no title is shown.
			if(!(lobbyName is null))
			{
				var titleLbl = new Label
				{
					AnchorRect = new Rect(0.5f, 0, 0, 1),
					Text = lobbyName,
					TextRenderer =
					{
						FontSize = 28,
					},
					AutoSize =
					{
						AutoWidthMode = AutoSizeMode.AllowGrow,
						Anchor = new Vector2(0.5f),
					},
				};
				// The title is a component sized by the docked children's rect provider rather
				// than a docked child, and is centred with a zero-width anchor at x = 0.5.
				topBar.Components.Add(new WidgetSingleChild<Label>(
					topBar.DockedChildren.RectProvider,
					titleLbl));
			}

			// Main UI
			var dialogBox = new LayoutBox
			{
				DockMode = DockMode.Bottom,
					Height = 49,
				NineSlice =
				{
					Flags = NineSliceFlags.GridBottomLeft | NineSliceFlags.GridBottomRight,
				},
				DockedChildren =
				{
					WidgetPadding = new Vector2(7),
				},
			};
			WidgetRules.AddBlur(dialogBox);
			mainMenuBox.DockedChildren.Add(dialogBox);

			var settingsBtn = new ImageButton(Rules.SettingsIcon, WidgetRules.Instance.MainMenuIconButton);
			settingsBtn.DockMode = DockMode.Left;
			settingsBtn.AutoSize.AutoWidthMode = AutoSizeMode.AllowGrow;
			settingsBtn.TextProvider = Strings.KeyString("TitleScreen/Settings");
			dialogBox.DockedChildren.Add(settingsBtn);
			settingsBtn.Clicked += OnSettingsClicked;

			// A zero-width anchor at the horizontal centre with Left -502 and Right +502 gives a
			// 1004-pixel panel centred on the screen at any resolution.
			var leftPanel = new LayoutBox
			{
				NineSlice =
				{
					Flags = NineSliceFlags.None,
				},
				AnchorRect = new Rect(0.5f, 0, 0, 1),
				Left = -502,
				Right = +502,
				DockedChildren =
				{
					BorderPadding = new Borders(10),
					WidgetPadding = new Vector2(10, 10),
					RemainderPadding = new Borders(0, 10, 10, 0),
				},
			};
			mainMenuBox.AddChild(leftPanel);

			var titleBar = new LayoutBox
			{
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight,
					WidgetPadding= new Vector2(10, 10),
				},
				DockMode = DockMode.Top,
				Height = 36,
				NineSlice =
				{
					Flags = NineSliceFlags.None,
				},
				DockedChildren =
				{
					BorderPadding = new Borders(0, 0, 10, 0),
				},
			};
			leftPanel.DockedChildren.Add(titleBar);

			_modeIcon = new Image()
			{
				Width = 32,
				Sprite =
				{
					ScaleMode = SpriteScaleMode.FitAspectFill,
				},
			};
			titleBar.AddChild(_modeIcon);

			_gameName = new Label();
			string localPlayerName = GameApp.Instance.GetLocalPlayerName();
			// The host starts with a default name built from the local player name; a client
			// starts with an empty title.
			_gameName.Text = _isHost ? Strings.FormatText("Multiplayer/DefaultGameNameFmt", localPlayerName) : "";
			_gameName.TextRenderer.FontSize = 28;
			_gameName.TextRenderer.FontStyle = FontStyle.Bold;
			_gameName.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
			_gameName.AutoSize.AutoWidthMode = AutoSizeMode.AllowGrow;
			titleBar.AddChild(_gameName);

			if(_isHost)
			{
				var gameNameBtn = new Button();
				gameNameBtn.TextProvider = Strings.KeyString("GameSetupScreen/ChangeGameName");
				gameNameBtn.AutoSize.AutoWidthMode = AutoSizeMode.AllowGrow;
				gameNameBtn.AutoSize.WidthPadding = 20;
				gameNameBtn.Clicked += OnChangeGameNameClicked;
				titleBar.AddChild(gameNameBtn);

				// The replay loader exists only for the host in developer mode.
				if(GameApp.IsDeveloperMode)
				{
					var loadReplayBtn = new Button();
					loadReplayBtn.Text = "Load Replay (Debug)";
					loadReplayBtn.AutoSize.AutoWidthMode = AutoSizeMode.AllowGrow;
					loadReplayBtn.AutoSize.WidthPadding = 20;
					loadReplayBtn.Clicked += OnLoadReplayClicked;
					titleBar.AddChild(loadReplayBtn);
				}
			}

			_playersLbl = new Label();
			_playersLbl.TextRenderer.HAlignment = HAlignment.Right;
			_playersLbl.TextRenderer.VAlignment = VAlignment.Center;
			_playersLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
			_playersLbl.AutoSize.AutoWidthMode = AutoSizeMode.AllowGrow;
			_playersLbl.DockMode = DockMode.Right;
			titleBar.DockedChildren.Add(_playersLbl);

			// Options
			var rightColumn = new LayoutBox
			{
				DockMode = DockMode.Right,
				Width = 432,
				NineSlice =
				{
					Flags = NineSliceFlags.None,
				},
				DockedChildren =
				{
					RemainderPadding = new Borders(0, 0, 0, 10),
					WidgetPadding = new Vector2(0, 10),
				},
			};
			leftPanel.DockedChildren.Add(rightColumn);

			var chatPane = new LayoutBox
			{
				DockMode = DockMode.Bottom,
				Height = 64,
				NineSlice =
				{
					Flags = NineSliceFlags.None,
				},
			};
			rightColumn.DockedChildren.Add(chatPane);

			// Hidden at start; XML formatting lets its text carry markup.
			_countdownLbl = new Label
			{
				SelfActive = false,
				DockMode = DockMode.Right,
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.AllowGrow,
				},
				TextRenderer =
				{
					Font = WidgetRules.Instance.ShadowFont,
					XmlFormatting = true,
					Padding = new Borders(10, 0, 0, 0),
				},
			};
			chatPane.DockedChildren.Add(_countdownLbl);

			if(_isHost)
			{
				// Start, countdown and cancel-countdown all fill the same chat-pane area; at
				// creation only the countdown button is visible, and it does not take input.
				_startBtn = new Button(WidgetRules.Instance.GoodButton)
				{
					SelfActive = false,
					AnchorRect = AnchorPresets.Fill,
					TextProvider = Strings.KeyString("GameSetupScreen/Start"),
				};
				_startBtn.ToolTips.TextProvider = Strings.KeyString("GameSetupScreen/StartTip");
				_startBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("GameSetupScreen/CantStartTip");
				_startBtn.ToolTipDisplay = bottomTooltip;
				_startBtn.StateNormalTextRenderer.FontSize = 28;
				_startBtn.StateHighlightedTextRenderer.FontSize = 28;
				_startBtn.StatePressedTextRenderer.FontSize = 28;
				_startBtn.StateDisabledTextRenderer.FontSize = 28;
				_startBtn.Clicked += OnStartClicked;
				chatPane.AddChild(_startBtn);

				_countdownBtn = new Button
				{
					SelfInputActive = false,
					AnchorRect = AnchorPresets.Fill,
					TextProvider = Strings.KeyString("GameSetupScreen/StartCountdown"),
				};
				_countdownBtn.ToolTips.TextProvider = Strings.KeyString("GameSetupScreen/StartCountdownTip");
				_countdownBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("GameSetupScreen/CantStartCountdownTip");
				_countdownBtn.ToolTipDisplay = bottomTooltip;
				_countdownBtn.StateNormalTextRenderer.FontSize = 28;
				_countdownBtn.StateHighlightedTextRenderer.FontSize = 28;
				_countdownBtn.StatePressedTextRenderer.FontSize = 28;
				_countdownBtn.StateDisabledTextRenderer.FontSize = 28;
				_countdownBtn.Clicked += OnStartCountdownClicked;
				chatPane.AddChild(_countdownBtn);

				_cancelCountdownBtn = new Button(WidgetRules.Instance.BadButton)
				{
					SelfActive = false,
					AnchorRect = AnchorPresets.Fill,
					TextProvider = Strings.KeyString("GameSetupScreen/CancelCountdown"),
				};
				_cancelCountdownBtn.ToolTips.TextProvider = Strings.KeyString("GameSetupScreen/CancelCountdownTip");
				_cancelCountdownBtn.ToolTipDisplay = bottomTooltip;
				_cancelCountdownBtn.StateNormalTextRenderer.FontSize = 28;
				_cancelCountdownBtn.StateHighlightedTextRenderer.FontSize = 28;
				_cancelCountdownBtn.StatePressedTextRenderer.FontSize = 28;
				_cancelCountdownBtn.StateDisabledTextRenderer.FontSize = 28;
				_cancelCountdownBtn.Clicked += OnCancelCountdownClicked;
				chatPane.AddChild(_cancelCountdownBtn);
			}
			else
			{
				// On a client the ready button is visible but does not take input, and the
				// cancel-ready button is hidden, so neither can be used at creation.
				_readyBtn = new Button(WidgetRules.Instance.GoodButton)
				{
					SelfInputActive = false,
					AnchorRect = AnchorPresets.Fill,
					TextProvider = Strings.KeyString("GameSetupScreen/Ready"),
				};
				_readyBtn.ToolTips.TextProvider = Strings.KeyString("GameSetupScreen/ReadyTip");
				_readyBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("GameSetupScreen/CantReadyTip");
				_readyBtn.ToolTipDisplay = bottomTooltip;
				_readyBtn.StateNormalTextRenderer.FontSize = 28;
				_readyBtn.StateHighlightedTextRenderer.FontSize = 28;
				_readyBtn.StatePressedTextRenderer.FontSize = 28;
				_readyBtn.StateDisabledTextRenderer.FontSize = 28;
				_readyBtn.Clicked += OnReadyClicked;
				chatPane.AddChild(_readyBtn);

				_cancelReadyBtn = new Button(WidgetRules.Instance.BadButton)
				{
					SelfActive = false,
					AnchorRect = AnchorPresets.Fill,
					TextProvider = Strings.KeyString("GameSetupScreen/CancelReady"),
				};
				_cancelReadyBtn.ToolTips.TextProvider = Strings.KeyString("GameSetupScreen/CancelReadyTip");
				_cancelReadyBtn.ToolTipDisplay = bottomTooltip;
				_cancelReadyBtn.StateNormalTextRenderer.FontSize = 28;
				_cancelReadyBtn.StateHighlightedTextRenderer.FontSize = 28;
				_cancelReadyBtn.StatePressedTextRenderer.FontSize = 28;
				_cancelReadyBtn.StateDisabledTextRenderer.FontSize = 28;
				_cancelReadyBtn.Clicked += OnCancelReadyClicked;
				chatPane.AddChild(_cancelReadyBtn);
			}

			// The same inner-grid flags and XML text formatting are applied to every state so the
			// checkbox looks the same whatever state it is in.
			_closeBtn = new ToggleButton(ToggleButton.Style.Checkbox)
			{
				DockMode = DockMode.Bottom,
				Height = 48,
				StateNormalNineSlice =
				{
					Flags = NineSliceFlags.GridInnerLeft | NineSliceFlags.GridInnerTop | NineSliceFlags.GridInnerBottom | NineSliceFlags.GridInnerRight | NineSliceFlags.GridInnerCenter,
				},
				StateHighlightedNineSlice =
				{
					Flags = NineSliceFlags.GridInnerLeft | NineSliceFlags.GridInnerTop | NineSliceFlags.GridInnerBottom | NineSliceFlags.GridInnerRight | NineSliceFlags.GridInnerCenter,
				},
				StatePressedNineSlice =
				{
					Flags = NineSliceFlags.GridInnerLeft | NineSliceFlags.GridInnerTop | NineSliceFlags.GridInnerBottom | NineSliceFlags.GridInnerRight | NineSliceFlags.GridInnerCenter,
				},
				StateDisabledNineSlice =
				{
					Flags = NineSliceFlags.GridInnerLeft | NineSliceFlags.GridInnerTop | NineSliceFlags.GridInnerBottom | NineSliceFlags.GridInnerRight | NineSliceFlags.GridInnerCenter,
				},
				StateNormalTextRenderer =
				{
					XmlFormatting = true,
				},
				StateHighlightedTextRenderer =
				{
					XmlFormatting = true,
				},
				StatePressedTextRenderer =
				{
					XmlFormatting = true,
				},
				StateDisabledTextRenderer =
				{
					XmlFormatting = true,
				},
				TextProvider = GetPrivateButtonText(),
			};
			_closeBtn.ToggleRectController.BorderPadding = new Borders(5, 0, 0, 0);
			_closeBtn.ToggleRectController.RemainderPadding = new Borders(5, 0, 0, 0);
			WidgetRules.AddBlur(_closeBtn);
			rightColumn.DockedChildren.Add(_closeBtn);
			// SyncToggleButton gets key "game_closed" and false before SelectionChanged is hooked,
			// so that call runs before OnChangePrivacy is attached.
			SyncToggleButton(_closeBtn, "game_closed", false);
			_closeBtn.SelectionChanged += OnChangePrivacy;

			_playersBox = new ScrollBox()
			{
				AnchorRect = AnchorPresets.Fill,
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
					BorderPadding = new Borders(10),
					WidgetPadding = new Vector2(10, 10),
				},
				ScrollBarController =
				{
					ShowHorizontal = ScrollBarShowMode.Auto,
					ShowVertical = ScrollBarShowMode.Always,
				},
			};
			WidgetRules.AddBlur(_playersBox);
			rightColumn.AddChild(_playersBox);

			// Teams 0 to 3 are created in order, each with an empty player list and a widget, so
			// they stack top to bottom in that order.
			for(int teamIdx = 0; teamIdx < 4; ++teamIdx)
			{
				_playersByTeam.Add(teamIdx, new List<PlayerWidget>());

				var teamWidget = new TeamWidget(this, teamIdx);
				_playersBox.AddChild(teamWidget);
				_teamWidgets.Add(teamIdx, teamWidget);
			}

			// The spectator key is added last, so its widget follows team 3 in the list.
			const int spectatorTeam = -5;
			_playersByTeam.Add(spectatorTeam, new List<PlayerWidget>());
			var specTeamWidget = new TeamWidget(this, spectatorTeam);
			_playersBox.AddChild(specTeamWidget);
			_teamWidgets.Add(spectatorTeam, specTeamWidget);

			if(_isHost)
			{
				var addBotBox = new SimpleBox
				{
					DockMode = DockMode.Bottom,
					AutoSize =
					{
						AutoHeightMode = AutoSizeMode.AllowGrow,
					},
					NineSlice =
					{
						Flags = NineSliceFlags.None,
					},
					Children =
					{
						BorderPadding = new Borders(10),
					},
				};
				// Inserted at index 0 of the docked children and docked to the bottom, so the
				// add-AI area sits under the team list.
				_playersBox.DockedChildren.Insert(0, addBotBox);

				_addAIBtn = new Button
				{
					DockMode = DockMode.Bottom,
					Height = 32,
					PercentileWidth = 100,
					TextProvider = Strings.KeyString("GameSetupScreen/AddAI"),
				};
				_addAIBtn.Clicked += OnAddAIClicked;
				addBotBox.AddChild(_addAIBtn);
			}

			// The options box takes the top half of the panel's remaining area, and the chat tabs
			// take the bottom half; Bottom -5 here and Top 5 there leave a 10-pixel gap.
			_optionsBox = new ScrollBox
			{
				PercentileRect = new Rect(0, 0, 100, 50),
				Bottom = -5,
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
					WidgetPadding= new Vector2(10, 10),
					BorderPadding = new Borders(10),
				},
				ScrollBarController =
				{
					ShowHorizontal = ScrollBarShowMode.Auto,
					ShowVertical = ScrollBarShowMode.Always,
				},
			};
			WidgetRules.AddBlur(_optionsBox);
			leftPanel.AddChild(_optionsBox);

			if(_isHost)
			{
				var passwordBox = new SimpleBox
				{
					Height = 32,
					NineSlice =
					{
						Flags = NineSliceFlags.None,
					},
					ToolTips =
					{
						TextProvider = Strings.KeyString("GameSetupScreen/PasswordTip"),
					},
				};
				_optionsBox.AddChild(passwordBox);

				var passwordLabel = new Label
				{
					TextProvider = Strings.KeyString("GameSetupScreen/Password"),
					PercentileRect = new Rect(0, 0, 50, 100),
				};
				passwordBox.AddChild(passwordLabel);

				_password = new TextEditField(TextEditField.Style.Password)
				{
					PercentileRect = new Rect(50, 0, 50, 100),
				};
				passwordBox.AddChild(_password);
				_password.TextChanged += OnPasswordChanged;
			}

			// Hidden modes are left out for clients but kept for the host, so the host list holds
			// every mode. For example, with modes A (hidden) and B, the host gets [A, B] and a
			// client gets [B].
			var gameMode = new List<string>(
				from m in MPModes.ModesInOrder
				where !m.Metadata.HideFromUI || _isHost
				select m.Metadata.ID);

			// The drop list lists all modes but allows picking only those in the filtered list.
			// The host defaults to the first entry, which assumes at least one mode exists; a
			// client gets null.
			_gameMode = this.CreateSyncedDropList(
				_optionsBox,
				Strings.KeyString("GameSetupScreen/GameMode"),
				Strings.KeyString("GameSetupScreen/GameModeTip"),
				new List<string>(from m in MPModes.ModesInOrder select m.Metadata.ID),
				_isHost ? gameMode[0] : null,
				id => MPModes.ModesByID[id].Metadata.NameKey,
				id => MPModes.ModesByID[id].Metadata.DescriptionKey,
				"GameMode",
				id => gameMode.Contains(id),
				true,
				OnGameModeChanged,
				Strings.KeyString("GameSetupScreen/CannotSelectGameMode"));
			// Calling the handler once by hand, with old value null, gives the starting mode the
			// same handling as a later change.
			OnGameModeChanged(null, new ValueChangedEventArgs<string>(null, _gameMode));

			// Chat box
			var chatsBox = new TabBox<Widget>
			{
				PercentileRect = new Rect(0, 50, 100, 50),
				Top = 5,
				NineSlice =
				{
					Flags = NineSliceFlags.None,
				},
				TabsListBox =
				{
					Children =
					{
						BorderPadding = new Borders(0, 0, 0, 3),
					},
				},
			};
			leftPanel.AddChild(chatsBox);

			// The game chat uses its own reliable, in-order channel.
			var gameChatProvider = new ChannelChatProvider(_splitter.OpenChannel(3), TransmitMode.ReliableInOrder, _isHost);
			_gameChatBox = new ChatBox(
				gameChatProvider,
				true,
				true,
				null,
				() => ((IGameInfo)this).LocalPlayer?.Team ?? 0,
				rateLimit: false,
				true);
			_gameChatBox.AnchorRect = AnchorPresets.Fill;
			_gameChatBox.Activated += OnChatActivated;
			chatsBox.AddTab(Strings.KeyString("GameSetupScreen/GameChat"), _gameChatBox, out var gameTabListItem);
			gameTabListItem.SelectedTextRenderer.RectProvider = gameTabListItem.StateNormalNineSlice;

			// The lobby chat tab appears only if the lobby provider has a chat; unlike the game
			// chat it is rate-limited.
			if(_lobbyProvider.Chat is not null)
			{
				_lobbyChatBox = new ChatBox(
					_lobbyProvider.Chat,
					false,
					false,
					lobbyChatMessages,
					null,
					rateLimit: true,
					false);
				_lobbyChatBox.AnchorRect = AnchorPresets.Fill;
				_lobbyChatBox.DockedChildren.RemainderPadding += new Borders(0, 0, 4, 0);
				_lobbyChatBox.DockedChildren.WidgetPadding = new Vector2(4, 4);
				_lobbyChatBox.Activated += OnChatActivated;
				chatsBox.AddTab(Strings.KeyString("GameSetupScreen/LobbyChat"), _lobbyChatBox, out var lobbyTabListItem);
				lobbyTabListItem.SelectedTextRenderer.RectProvider = lobbyTabListItem.StateNormalNineSlice;

				// The lobby player list is docked 200 pixels wide to the right inside the lobby
				// chat box, and only when the provider has a player list.
				if(!(_lobbyProvider.Players is null))
				{
					_lobbyPlayersBox = new PlayerListBox(_lobbyProvider.Players, false)
					{
						DockMode = DockMode.Right,
						Width = 200,
						UserData = "Test",
					};
					_lobbyChatBox.DockedChildren.Add(_lobbyPlayersBox);
				}
			}

			// Add the local player
			if(_isHost)
			{
				// Only the host is told in the game chat, in the bad-text colour, when gameplay
				// mods are loaded.
				if(GameApp.Assets.LoadedGameplayMods.Count > 0)
				{
					_gameChatBox.DisplaySystemMessage(Strings.GetText("GameSetupScreen/ModsEnabledMsg"),
						WidgetRules.Instance.BadTextColor);
				}

				// A null lobby key is sent as an empty string; the last three arguments are the
				// literals 0, false and default.
				_addPlayerRpc.Invoke(
					GameApp.Messenger.UniqueID,
					_lobbyProvider.LocalUniquePlayerKey ?? "",
					localPlayerName,
					0,
					false,
					default);

				// The host reacts to a departing client, while a client reacts to losing its host
				// connection.
				_connections.ConnectionRemoved += OnClientLeft;
			}
			else
			{
				_connections.ConnectionRemoved += OnHostLeft;
			}
		}
	}
}
