/*
 * A multiplayer chat panel. Messages arriving from an IChatProvider are filtered, formatted and
 * appended to a bound list, which a scroll box shows as labels. A text field and a send button
 * pass cleaned-up outgoing messages back to the provider. Sending is throttled by a static token
 * count shared by every ChatBox and topped up on each input pass. The constructor builds the whole
 * widget tree. ChatReceived is hooked either there or later through RegisterEventSubscribers, and
 * calling that twice adds the handler twice.
 */
using Garvetix.Game.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Audio;
using Halfling.Events;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Timing;
using System;

namespace Garvetix.Gui.Multiplayer
{
    internal class ChatBox : LayoutBox
    {
        /// <summary>
        /// When a new record pushes the list past this count, the oldest records are removed from
        /// the front.
        /// </summary>
        const int MAX_MESSAGES = 200;
        const int MAX_MESSAGE_LENGTH = 200;
        /// <summary>
        /// Rate limit as tokens: at most 5 can be stored, and one token comes back every 10
        /// seconds, so a burst of 5 messages is allowed and then one per 10 s.
        /// </summary>
        const int MESSAGE_COOLDOWN_MAX = 5;
        const float MESSAGE_COOLDOWN_SECONDS = 10;

        public ListDataSource<ChatRecord> Messages { get; }
        public string PendingText { get => _textField.Text; set => _textField.Text = value; }
        public bool HasTeamToggle => _teamToggle is not null;

        private readonly IChatProvider _chatProvider;
        private ITextProvider _nameProvider;
        /// <summary>
        /// Null means there is no team toggle, and incoming team messages are never shown.
        /// </summary>
        private readonly Func<int> _getTeam;
        private readonly bool _playSounds;
        private readonly bool _flashWindow;

        protected readonly ScrollBox<Label> _messagesBox;
        protected readonly TextEditField _textField;
        protected readonly Button _sendBtn;
        protected readonly ToggleButton _teamToggle;
        protected readonly WidgetDelegatedRenderer _blurRenderer;
        /// <summary>
        /// Time of the last activation. SendChat presses are ignored unless the clock has moved
        /// past it, so a press at the same instant as activation does not send.
        /// </summary>
        private Time _inputActivatedAt;

        public ChatBox(IChatProvider chatProvider, bool playSounds, bool registerEventSubscribers, ListDataSource<ChatRecord> messages = null, Func<int> getTeam = null, bool rateLimit = false, bool flashWindow = false)
        {
            if (chatProvider == null)
            {
                throw new ArgumentNullException(nameof(chatProvider));
            }

            // When the caller supplies a list, the box shows and appends to that list instead of a
            // new one.
            Messages = messages ?? new ListDataSource<ChatRecord>(true);
            _chatProvider = chatProvider;
            _nameProvider = new SimpleTextProvider(GameApp.Instance.GetLocalPlayerName());
            // RefreshName swaps in a fresh name provider when the override changes, so later sends
            // use the current name.
            WeakEventHandler.SubscribeStatic<EventArgs>(typeof(Settings), "PlayerNameOverrideChanged", new EventHandler<EventArgs>(RefreshName), false);
            _getTeam = getTeam;
            _playSounds = playSounds;
            _flashWindow = flashWindow;

            NineSlice.Flags = NineSliceFlags.None;
            DockedChildren.RemainderPadding = new Borders(0, 0, 0, 4);

            const float inputHeight = 28;

            // Left padding is reserved only when a team toggle will be docked. The right padding
            // separates the field from the send button.
            LayoutBox inputLayoutBox = new()
            {
                DockMode = DockMode.Bottom,
                Height = inputHeight,
                NineSlice = { Flags = NineSliceFlags.None },
                DockedChildren = { RemainderPadding = new(getTeam is not null ? 4 : 0, 0, 4, 0) }
            };
            DockedChildren.Add(inputLayoutBox);

            _sendBtn = new()
            {
                TextProvider = Strings.KeyString("ChatBox/Send"),
                DockMode = DockMode.Right,
                AutoSize = { AutoWidthMode = AutoSizeMode.Grow, WidthPadding = MESSAGE_COOLDOWN_SECONDS },
                SelfInputActive = false
            };
            _sendBtn.Clicked += OnSendClicked;
            inputLayoutBox.DockedChildren.Add(_sendBtn);

            if (getTeam is not null)
            {
                _teamToggle = new(ToggleButton.Style.Toggle)
                {
                    TextProvider = Strings.KeyString("ChatBox/ToggleTeam"),
                    ToolTips = { TextProvider = Strings.KeyString("ChatBox/ToggleTeamTip") },
                    DockMode = DockMode.Left,
                    AutoSize = { AutoWidthMode = AutoSizeMode.Grow, WidthPadding = 5 },
                    StateNormalTextRenderer = { Font = WidgetRules.Instance.ShadowFont },
                    StateHighlightedTextRenderer = { Font = WidgetRules.Instance.ShadowFont },
                    StatePressedTextRenderer = { Font = WidgetRules.Instance.ShadowFont },
                    StateDisabledTextRenderer = { Font = WidgetRules.Instance.ShadowFont },
                };
                inputLayoutBox.DockedChildren.Add(_teamToggle);
            }

            _textField = new()
            {
                PercentileRect = new(0, 0, 100, 100),
                MaxTextLength = MAX_MESSAGE_LENGTH
            };
            inputLayoutBox.AddChild(_textField);

            // Keeps the send button disabled while the field is empty or whitespace only.
            _textField.TextChanged += (_, _) =>
            {
                _sendBtn.SelfInputActive = !string.IsNullOrWhiteSpace(_textField.Text);
            };
            // The active input filter is cleared while the chat hotkeys are read, then restored.
            // Restoring prev afterwards keeps the filter unchanged for all other input.
            _textField.BeforeInputWhileFocused(delegate
            {
                IInputFilter prev = App.Input.InputFilter;
                App.Input.InputFilter = null;

                if (Inputs.Multiplayer.SendChat.WasPressed && App.Clock.Time > _inputActivatedAt)
                {
                    _sendBtn.ClickController.InvokeClicked();
                }

                if (_teamToggle is not null && Inputs.Multiplayer.ToggleTeamChat.WasPressed)
                {
                    _teamToggle.ClickController.InvokeClicked();
                }
                App.Input.InputFilter = prev;
            });

            _messagesBox = new()
            {
                AnchorRect = AnchorPresets.Fill,
                ScrollBarController =
                {
                    ShowHorizontal = ScrollBarShowMode.Never,
                    ShowVertical = ScrollBarShowMode.WhenNeeded
                },
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                    BorderPadding = new(4),
                    WidgetPadding = new(4, 4)
                }
            };
            _blurRenderer = WidgetRules.AddBlur(_messagesBox);

            AddChild(_messagesBox);

            // Each ChatRecord becomes a left-aligned label that grows to fit its height.
            // XmlFormatting is on because AddMessage stores text with escaped content wrapped in
            // format markup.
            _messagesBox.Children.BindToData(Messages, cr =>
            {
                Label l = new()
                {
                    TextRenderer = { XmlFormatting = true, HAlignment = HAlignment.Left, OversizeMode = OversizeMode.ShrinkToFit },
                    Text = cr.Text,
                    AutoSize = { AutoHeightMode = AutoSizeMode.Grow }
                };
                // System messages have no player key, so only player messages get the copy-ID
                // context menu.
                if (cr.UniquePlayerKey is not null)
                {
                    l.ConfigureAltClick(Inputs.General.UIAltClick, (_, _) =>
                    {
                        ContextMenu menu = new();
                        MenuItem item = menu.AddItem(Strings.KeyString("LobbyScreen/CopyPlayerID"), null, null);
                        item.ToolTips.TextProvider = Strings.KeyString("LobbyScreen/CopyPlayerIDTip");
                        item.Clicked += (_, _) => App.Platform.SetClipboardText(cr.UniquePlayerKey);

                        menu.ShowNearCursor(Root);
                    });
                }
                return l;
            });

            // The message list starts scrolled to the bottom.
            _messagesBox.VerticalScrollBar.Value = float.MaxValue;
            this.BeforeInputWhileActive(delegate
            {
                // Refill is proportional to frame time. A 0.5 s frame adds 0.5 / 10 = 0.05 token,
                // capped at 5. Without rateLimit the count is set to float.MaxValue. Because the
                // field is static, this also lifts the limit for any other ChatBox.
                if (rateLimit)
                {
                    s_sendableMessages = Mathx.Min(s_sendableMessages + App.Clock.DeltaTime / MESSAGE_COOLDOWN_SECONDS, MESSAGE_COOLDOWN_MAX);
                }
                else
                {
                    s_sendableMessages = float.MaxValue;
                }
            });
            // Each activation stamps the time used by the SendChat check and moves the caret to
            // the end of any pending text.
            this.SelfInputActivated += (_, _) =>
            {
                _inputActivatedAt = App.Clock.Time;
                _textField.TextSelection.PutCaretAtEndOfText();
            };

            if (registerEventSubscribers)
            {
                RegisterEventSubscribers();
            }
        }

        /// <summary>
        /// Defaults to half-transparent white. The message is XML-escaped before being wrapped, so
        /// markup in it is shown literally.
        /// </summary>
        public void DisplaySystemMessage(string message, Color? color = null)
        {
            AddMessage((color ?? new Color(1, 1, 1, 0.5f)).FormatWithXml(StringTools.EscapeForXml(message)), playSound: false, uniquePlayerKey: null);
        }

        public void RegisterEventSubscribers()
        {
            _chatProvider.ChatReceived += OnChatReceived;
        }

        public void UnregisterEventSubscribers()
        {
            _chatProvider.ChatReceived -= OnChatReceived;
        }

        public void ScrollToBottom()
        {
            _messagesBox.VerticalScrollBar.Value = _messagesBox.VerticalScrollBar.MaxValue;
        }

        /// <summary>
        /// Adding record 201 removes record 0, so the list never holds more than MAX_MESSAGES.
        /// </summary>
        private void AddMessage(string formattedMessage, bool playSound, string? uniquePlayerKey)
        {
            Messages.Add(new(formattedMessage, App.Clock.Time, uniquePlayerKey));
            while (Messages.Count > MAX_MESSAGES)
            {
                Messages.RemoveAt(0);
            }

            // Auto-scroll happens only when the view was within 1 unit of the bottom, so a reader
            // scrolled up stays in place. The jump runs in a one-time callback on Root, after the
            // new label is added. Without a Root, nothing is scheduled.
            if (_messagesBox.VerticalScrollBar.Value >= _messagesBox.VerticalScrollBar.MaxValue - 1)
            {
                Root?.AddOneTimePreInputOrDrawCallback((root) =>
                {
                    _messagesBox.VerticalScrollBar.Value = _messagesBox.VerticalScrollBar.MaxValue;
                });
            }

            if (playSound)
            {
                App.Audio.Play(GameApp.Rules.Menus.ChatMessageSound, AudioGroups.Interface);
            }
        }
        /// <summary>
        /// Player name and text are both escaped. Team messages use the team format key and others
        /// use the general one.
        /// </summary>
        private void AddMessage(string fromPlayer, string message, bool teamOnly, bool playSound, string? uniquePlayerKey)
        {
            if (teamOnly)
            {
                AddMessage(Strings.FormatText("ChatBox/TeamChatFmt", StringTools.EscapeForXml(fromPlayer), StringTools.EscapeForXml(message)), playSound, uniquePlayerKey);
            }
            else
            {
                AddMessage(Strings.FormatText("ChatBox/ChatFmt", StringTools.EscapeForXml(fromPlayer), StringTools.EscapeForXml(message)), playSound, uniquePlayerKey);
            }
        }

        /// <summary>
        /// Checks run in order: provider permission, non-blank text, then an available token. A
        /// failed permission or blank text does nothing silently.
        /// </summary>
        private void OnSendClicked(object? sender, EventArgs e)
        {
            if (!_chatProvider.CanSendChat)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(_textField.Text))
            {
                // With 0.7 tokens, the send is refused and a system message is shown instead. With
                // 1.3 tokens, it is sent and 0.3 remains.
                if (s_sendableMessages >= 1)
                {
                    string fromPlayer = TextUtils.SanitizePlayerName(_nameProvider.Text);
                    // The message is tagged with a team only when the toggle is selected. The
                    // toggle exists whenever _getTeam is set, so it is not dereferenced as null
                    // here.
                    int? team = _getTeam is not null && _teamToggle.IsSelected ? _getTeam() : null;
                    string text = TextUtils.SanitizeChatText(_textField.Text);
                    ChatMessage chatMessage = new(fromPlayer, text, team);

                    _chatProvider.SendChat(chatMessage);
                    // After a successful send the field is cleared, its horizontal scroll is reset
                    // to the start, and one token is spent.
                    _textField.Text = "";
                    _textField.ScrollBarController.HorizontalScrollBar.Value = 0;
                    s_sendableMessages--;
                }
                else
                {
                    DisplaySystemMessage(Strings.GetText("ChatBox/SendingTooFast"));
                }
            }
        }

        private void OnChatReceived(ChatMessage msg)
        {
            // Messages from players on the local mute setting or the global mute list are dropped
            // before any other check.
            if (msg.UniquePlayerKey is not null)
            {
                if (Settings.MutedPlayers.Contains(msg.UniquePlayerKey) || GlobalBanMuteListManager.IsPlayerMuted(msg.UniquePlayerKey))
                {
                    return;
                }
            }
            // Untagged messages always pass. A team message passes only when its team equals this
            // player's team. With no getter, the null result never equals a non-null team, so it
            // is dropped. Empty text is dropped too.
            if ((msg.Team is null || msg.Team == _getTeam?.Invoke()) && msg.Text.Length > 0)
            {
                AddMessage(msg.PlayerName, msg.Text, msg.Team is not null, _playSounds, msg.UniquePlayerKey);
                if (_flashWindow)
                {
                    // The window flashes only when flashing is enabled and the window is not
                    // focused.
                    if (!App.Window.IsFocused)
                    {
                        App.Window.FlashNotif();
                    }
                }
            }
        }

        private void RefreshName(object? sender, EventArgs e)
        {
            _nameProvider = new SimpleTextProvider(GameApp.Instance.GetLocalPlayerName());
        }

        /// <summary>
        /// Starts full, at 5 tokens, and is shared by all ChatBox instances.
        /// </summary>
        private static float s_sendableMessages = MESSAGE_COOLDOWN_MAX;
    }

    /// <summary>
    /// One displayed line: pre-formatted XML text, the time it was added, and the sender's key, or
    /// null for system messages.
    /// </summary>
    readonly record struct ChatRecord
    (
        string Text,
        Time Time,
        string? UniquePlayerKey
    );
}
