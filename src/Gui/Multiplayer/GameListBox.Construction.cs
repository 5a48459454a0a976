/*
 * Builds the widget trees of the lobby's games list and of each row in it, and connects them to
 * their handlers. A row puts its mode icon at the left and a right-anchored box of labels and
 * images, most of them hidden until Update fills them from the game's info. The list box builds a
 * sort drop-down whose entries carry their comparison, a reversible comparison closure, a filters
 * drop box restored from the preferences, the host, join and sync buttons, the details box and the
 * list itself. Handlers are attached only after every control exists, the filters are applied
 * once, and then the lobby's games collection is subscribed to and its current games are added.
 */
using System;
using System.Collections.Generic;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Timing;

namespace Garvetix.Gui.Multiplayer
{
    partial class GameListBox
    {
        partial class GameItem
        {
            /// <summary>
            /// One row of the games list: the mode icon, the game's name (the item's text), a lock
            /// when it needs a password, the ruleset, the player count, why it cannot be joined, and
            /// the latency icon once SendPings has an estimate.
            /// </summary>
            public GameItem(LobbyGameInfo info)
            {
                // A height of 40 leaves 4 pixels above and below the 32-pixel icon placed at (4,
                // 4).
                Height = 40;
                // The left padding of 44 keeps the name clear of the icon: a 4-pixel margin, the
                // 32-pixel icon, then an 8-pixel gap.
                foreach (var textRenderer in TextRenderers)
                {
                    textRenderer.HAlignment = HAlignment.Left;
                    textRenderer.Padding = new Borders(44, 0, 0, 0);
                }

                _icon = new Image
                {
                    Rect = new Rect(4, 4, 32, 32),
                };
                Components.Add(new WidgetSingleChild<Image>(this, _icon));

                // A right-stretch anchor with Left at -300 gives this box a 300-pixel strip at the
                // row's right edge. Its children are laid out left to right in the order they are
                // added below. InputBlockMode.None keeps the box from blocking input aimed at the
                // row.
                var rightBox = new LayoutBox
                {
                    AnchorRect = AnchorPresets.RightStretch,
                    Left = -300,
                    NineSlice = { Flags = NineSliceFlags.None },
                    InputBlockMode = InputBlockMode.None,
                    Children =
                    {
                        LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight,
                        WidgetPadding = new Vector2(5, 0),
                        BorderPadding = new Borders(0, 4, 4, 4),
                    },
                };
                Components.Add(new WidgetSingleChild<LayoutBox>(this, rightBox));

                // The 37-pixel right padding is the latency icon's 32-pixel width plus the 5-pixel
                // gap between children.
                _unjoinableLbl = new Label
                {
                    Width = 150,
                    SelfActive = false,
                    TextRenderer =
                    {
                        HAlignment = HAlignment.Right,
                        Color = WidgetRules.Instance.BadTextColor,
                        // Keeps the text clear of the latency icon until the icon shows.
                        Padding = new Borders(0, 0, 37, 0),
                    },
                };
                rightBox.AddChild(_unjoinableLbl);

                // Hidden until Update finds that the game needs a password.
                _lockImg = new Image(GameApp.Rules.Menus.LockIcon)
                {
                    Width = 32,
                    SelfActive = false,
                    ToolTips = { TextProvider = Strings.KeyString("LobbyScreen/GameInfo/PasswordYes") },
                };
                rightBox.AddChild(_lockImg);

                // Hidden until Update gives it a ruleset to show.
                _rulesetLbl = new Label
                {
                    Width = 40,
                    SelfActive = false,
                };
                rightBox.AddChild(_rulesetLbl);

                // The player count starts visible, unlike the other controls in this box.
                _playersLbl = new Label
                {
                    Width = 60,
                    TextRenderer = { HAlignment = HAlignment.Right },
                };
                rightBox.AddChild(_playersLbl);

                // Hidden until there is a latency estimate to show.
                _latencyImg = new Image
                {
                    Width = 32,
                    SelfActive = false,
                };
                rightBox.AddChild(_latencyImg);

                // Update runs last because it fills and shows the controls created above.
                Update(info);
            }
        }

        /// <summary>
        /// The games of a lobby: a bar with the sort order, its direction, a search field and the
        /// filters drop-down; the list of games, kept sorted and filtered as games come, change and
        /// go; the selected game's details; and the buttons to host a game and to join the selected
        /// one (or to sync mods with it, when only mods keep it from being joined). The sort and the
        /// filters are kept in the preferences.
        /// </summary>
        public GameListBox(ILobbyProvider lobby)
        {
            // A null lobby throws before any widget is built.
            _lobby = lobby ?? throw new ArgumentNullException(nameof(lobby));
            _gameItems = new List<GameItem>();

            NineSlice.Flags = NineSliceFlags.None;

            // The top bar, bottom bar and details box dock into this box; the games list added
            // last fills the space they leave.
            var main = new LayoutBox
            {
                AnchorRect = AnchorPresets.Fill,
                NineSlice = { Flags = NineSliceFlags.None },
                DockedChildren = { WidgetPadding = new Vector2(5) },
            };
            AddChild(main);

            // The bar of sort and filter controls.
            var topBar = new LayoutBox
            {
                DockMode = DockMode.Top,
                Height = 32,
                NineSlice = { Flags = NineSliceFlags.None },
                DockedChildren = { WidgetPadding = new Vector2(5) },
            };
            main.DockedChildren.Add(topBar);

            // The position in this array is the index saved as "DefaultGameSort", so reordering or
            // inserting entries changes which sort a saved preference picks.
            var sortModes = new (string Key, Comparison<GameItem> Comparison)[]
            {
                ("LobbyScreen/Sort/Status", StatusComparison),
                ("LobbyScreen/Sort/Name", NameComparison),
                ("LobbyScreen/Sort/Ping", PingComparison),
                ("LobbyScreen/Sort/Mode", ModeComparison),
                ("LobbyScreen/Sort/Ruleset", RulesetComparison),
                ("LobbyScreen/Sort/CurPlayers", CurPlayersComparison),
                ("LobbyScreen/Sort/MaxPlayers", MaxPlayersComparison),
                ("LobbyScreen/Sort/Teams", TeamsComparison),
                ("LobbyScreen/Sort/Funds", FundsComparison),
            };
            var sortList = new DropList
            {
                DockMode = DockMode.Left,
                Width = 150,
                ToolTips = { TextProvider = Strings.KeyString("LobbyScreen/SortTip") },
            };
            // Each entry carries its comparison as UserData, which the selection handler reads
            // back.
            foreach (var (key, comparison) in sortModes)
                sortList.AddChild(new ListItem { TextProvider = Strings.KeyString(key), UserData = comparison });
            topBar.DockedChildren.Add(sortList);

            _reverseSort = new ToggleButton(ToggleButton.Style.CheckBox)
            {
                DockMode = DockMode.Left,
                Width = 100,
                TextProvider = Strings.KeyString("LobbyScreen/SortReverse"),
                IsSelected = App.Preferences.Get("DefaultGameSortReverse", false),
            };
            topBar.DockedChildren.Add(_reverseSort);

            // The comparison reads the direction each time, so reversing only has to re-sort.
            Comparison<GameItem> baseComparison = StatusComparison;
            // The lambda captures the local variable baseComparison, not its current value, so the
            // assignments that follow and those in the selection handler apply to every later
            // sort. With reverse on, the arguments are swapped, so a name sort puts Z before A.
            _sortComparison = (x, y) => _reverseSort.IsSelected ? baseComparison(y, x) : baseComparison(x, y);
            // A stored index out of range is clamped: 12 becomes 8, the last entry, and -1 becomes
            // 0.
            int sortIndex = Mathx.Clamp(App.Preferences.Get("DefaultGameSort", 0), 0, sortModes.Length - 1);
            baseComparison = sortModes[sortIndex].Comparison;
            // This selection is made before the handler below is attached, so restoring the
            // preference neither saves it again nor sorts a games list that does not exist yet.
            sortList.SelectedWidget = sortList.ListBox.Children[sortIndex];
            sortList.SelectionChanged += (_, _) =>
            {
                // A selection without a comparison, such as none at all, leaves the sort
                // unchanged.
                if (sortList.SelectedWidget?.UserData is not Comparison<GameItem> comparison)
                    return;
                baseComparison = comparison;
                // The index among the list's children matches the order of sortModes.
                App.Preferences.Set("DefaultGameSort", sortList.ListBox.Children.IndexOf(sortList.SelectedWidget));
                // Sorting with the combined comparison keeps the reverse setting.
                _gamesBox.Children.Sort(_sortComparison);
            };

            _filtersDropper = new DropButton
            {
                DockMode = DockMode.Right,
                Width = 150,
                TextProvider = Strings.KeyString("LobbyScreen/FiltersNone"),
            };
            topBar.DockedChildren.Add(_filtersDropper);

            _search = new TextSearchField
            {
                AnchorRect = AnchorPresets.Fill,
            };
            topBar.AddChild(_search);

            // The filters, shown under their drop button.
            _filtersBox = new LayoutBox
            {
                Width = 300,
                AutoSize = { AutoHeightMode = AutoSizeMode.Measure },
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                    BorderPadding = new Borders(10),
                    WidgetPadding = new Vector2(5),
                },
            };
            // The filters box is not added as a child here; the drop button shows it as its drop
            // target.
            _filtersDropper.DropTargetController.DropTarget = _filtersBox;

            // A null preference key leaves the toggle unselected and reads no preference.
            ToggleButton AddFilterToggle(ITextProvider text, string prefKey)
            {
                var toggle = new ToggleButton(ToggleButton.Style.CheckBox)
                {
                    Height = 28,
                    TextProvider = text,
                    IsSelected = prefKey != null && App.Preferences.Get(prefKey, false),
                };
                _filtersBox.AddChild(toggle);
                return toggle;
            }

            _filterJoinable = AddFilterToggle(Strings.KeyString("LobbyScreen/Filter/Joinable"), "DefaultGameFilterJoinable");
            _filterCompatible = AddFilterToggle(Strings.KeyString("LobbyScreen/Filter/Compatible"), "DefaultGameFilterCompatible");
            // When Joinable is restored as selected, the Compatible toggle stops taking input.
            _filterCompatible.SelfInputActive = !_filterJoinable.IsSelected;
            _filterNoPassword = AddFilterToggle(Strings.KeyString("LobbyScreen/Filter/NoPassword"), "DefaultGameFilterNoPassword");
            _filterOfficialRuleset = AddFilterToggle(Strings.KeyString("LobbyScreen/Filter/OfficialRuleset"), "DefaultGameFilterOfficialRuleset");

            _filtersBox.AddChild(new MenuSeparator());
            // One toggle per mode, in the order of MPModes.ModesInOrder, as ShouldShowGame reads
            // them.
            _modeFilters = new List<ToggleButton>();
            // The mode toggles pass no preference key, so they always start unselected.
            foreach (var modeInfo in MPModes.ModesInOrder)
                _modeFilters.Add(AddFilterToggle(modeInfo.Metadata.NameKey, null!));

            _filtersBox.AddChild(new MenuSeparator());
            // With no stored values, the minimum starts at 0 and the maximum at int.MaxValue, so
            // no funds value is excluded.
            _filterMinValue = new IntEditField
            {
                MinValue = 0,
                MaxValue = int.MaxValue,
            };
            _filterMinValue.Value = App.Preferences.Get("DefaultGameFilterMinValue", _filterMinValue.MinValue);
            _filtersBox.AddChild(UITools.WrapInLabeledBox(_filterMinValue, Strings.KeyString("LobbyScreen/Filter/MinFunds")));
            _filterMaxValue = new IntEditField
            {
                MinValue = 0,
                MaxValue = int.MaxValue,
            };
            _filterMaxValue.Value = App.Preferences.Get("DefaultGameFilterMaxValue", _filterMaxValue.MaxValue);
            _filtersBox.AddChild(UITools.WrapInLabeledBox(_filterMaxValue, Strings.KeyString("LobbyScreen/Filter/MaxFunds")));

            _filtersBox.AddChild(new MenuSeparator());
            // The first entry sets no ping limit; then one per latency level with a limit.
            _pingFilters = new ListBox
            {
                AutoSize = { AutoHeightMode = AutoSizeMode.Measure },
                Children = { LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom },
            };
            // The first entry's UserData is a default LatencyLevel, not null.
            _pingFilters.AddChild(new ListItem { Height = 28, TextProvider = Strings.KeyString("LobbyScreen/Filter/AnyPing"), UserData = new LatencyLevel() });
            foreach (var level in GameApp.Rules.Menus.LatencyLevels)
            {
                // A level without an upper bound is skipped, since the first entry already means
                // no limit.
                if (level.MaxLatency == Time.PositiveInfinity)
                    continue;
                _pingFilters.AddChild(new ListItem
                {
                    Height = 28,
                    TextProvider = Strings.KeyStringFmt("LobbyScreen/Filter/MaxPingFmt", (int)level.MaxLatency.Milliseconds),
                    UserData = level,
                });
            }
            // Index 0 is the no-limit entry; a stored index beyond the current levels is clamped
            // to the last one.
            int pingIndex = Mathx.Clamp(App.Preferences.Get("DefaultGameFilterPing", 0), 0, _pingFilters.Children.Count - 1);
            _pingFilters.Children[pingIndex].IsSelected = true;
            _filtersBox.AddChild(_pingFilters);

            _clearFiltersBtn = new Button
            {
                Height = 32,
                TextProvider = Strings.KeyString("LobbyScreen/Filter/Clear"),
            };
            _filtersBox.AddChild(_clearFiltersBtn);

            // The buttons under the list.
            var bottomBar = new SimpleBox
            {
                DockMode = DockMode.Bottom,
                Height = 50,
                NineSlice = { Flags = NineSliceFlags.None },
            };
            main.DockedChildren.Add(bottomBar);

            // The two buttons split the bar into halves; Right -5 here and Left 5 on the join
            // button leave a 10-pixel gap between them.
            var createGameBtn = new Button(WidgetRules.Instance.GoodButton)
            {
                PercentileRect = new Rect(0, 0, 50, 100),
                Right = -5,
                TextProvider = Strings.KeyString("LobbyScreen/CreateGame"),
            };
            createGameBtn.Clicked += OnCreateGameClicked;
            bottomBar.AddChild(createGameBtn);

            // The join button starts without input; it is not enabled anywhere in this
            // constructor.
            _joinBtn = new Button(WidgetRules.Instance.OkayButton)
            {
                PercentileRect = new Rect(50, 0, 50, 100),
                Left = 5,
                TextProvider = Strings.KeyString("LobbyScreen/JoinGame"),
                SelfInputActive = false,
            };
            _joinBtn.Clicked += OnJoinClicked;
            bottomBar.AddChild(_joinBtn);

            // Takes the join button's place for a game only mods keep from being joined.
            _syncBtn = new Button(WidgetRules.Instance.OkayButton)
            {
                PercentileRect = new Rect(50, 0, 50, 100),
                Left = 5,
                TextProvider = Strings.KeyString("LobbyScreen/SyncMods"),
                SelfActive = false,
            };
            _syncBtn.Clicked += OnSyncModsClicked;
            bottomBar.AddChild(_syncBtn);

            // The selected game's details go in this 300-pixel box docked at the right.
            _infoBox = new ScrollBox
            {
                DockMode = DockMode.Right,
                Width = 300,
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                    BorderPadding = new Borders(10),
                    WidgetPadding = new Vector2(0, 5),
                },
            };
            main.DockedChildren.Add(_infoBox);

            // The list fills whatever the docked children of main leave free.
            _gamesBox = new ListBox<GameItem>
            {
                AnchorRect = AnchorPresets.Fill,
                Children = { LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom },
            };
            // Both selection events are wired so that selecting and deselecting a game each reach
            // their handler.
            _gamesBox.SelectionManager.WidgetSelected += OnGameSelected;
            _gamesBox.SelectionManager.WidgetDeselected += OnGameDeselected;
            main.AddChild(_gamesBox);

            // Handlers go on once every control exists, so the preferences set above change
            // nothing twice.
            _reverseSort.SelectionChanged += OnReverseSortChanged;
            _search.TextChanged += OnSearchChanged;
            _filterJoinable.SelectionChanged += OnFilterJoinableChanged;
            _filterCompatible.SelectionChanged += OnFilterCompatibleChanged;
            _filterNoPassword.SelectionChanged += OnFilterNoPasswordChanged;
            _filterOfficialRuleset.SelectionChanged += OnFilterOfficialRulesetChanged;
            foreach (var modeFilter in _modeFilters)
                modeFilter.SelectionChanged += (_, _) => OnFilterChanged();
            _filterMinValue.ValueChanged += OnFilterMinValueChanged;
            _filterMaxValue.ValueChanged += OnFilterMaxValueChanged;
            _pingFilters.SelectionManager.WidgetSelected += OnPingFilterChanged;
            _clearFiltersBtn.Clicked += OnClearFiltersClicked;

            // Called by hand once, because the restored filter values were set before any handler
            // was attached.
            OnFilterChanged();

            // The handlers are attached before the current games are added, so games that come,
            // change or go afterwards are also handled.
            _lobby.Games.DataRangeAdded += OnGamesAdded;
            _lobby.Games.DataRangeUpdated += OnGamesUpdated;
            _lobby.Games.DataRangeRemoving += OnGamesRemoving;
            // The games already known are added as one range, as if they had just come.
            OnGamesAdded(null, new DataRangeEventArgs(0, _lobby.Games.Count));
        }
    }
}
