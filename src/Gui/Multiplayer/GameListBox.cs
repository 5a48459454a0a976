/*
 * Shows the lobby's multiplayer games as a filtered, sorted list and lets the user inspect, join
 * or sync mods with one. Lobby range events read entries from _lobby.Games to create, refresh or
 * retire GameItem rows in _gameItems, which holds every known game. Only rows that pass
 * ShouldShowGame sit in _gamesBox, placed by _sortComparison. Each filter control recounts active
 * filters, saves its preference and re-evaluates every row. Selecting a row fills _infoBox and
 * swaps between the join and sync-mods buttons, and ping estimates arrive asynchronously and move
 * a row once known.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using Garvetix.Multiplayer;
using Garvetix.Modes;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Timing;
using System.Text;
using Halfling.Collections;
using Halfling.Pooling;

namespace Garvetix.Gui.Multiplayer
{
    partial class GameListBox : SimpleBox
    {
        #region GameItem
        partial class GameItem : ListItem
        {
            /// <summary>
            /// Holds the entry most recently passed to Update, and every other member reads the
            /// game from it, so Update must have run before they are used.
            /// </summary>
            public LobbyGameInfo Info { get; private set; } = null!;
            
            /// <summary>
            /// Set by Update: true only when the game is compatible, not full, not in progress and
            /// not closed.
            /// </summary>
            public bool IsJoinable { get; private set; }
            /// <summary>
            /// Set by Update: true when GetIncompatibleReasons yields nothing, so unlike IsJoinable
            /// it ignores fullness, progress and closure.
            /// </summary>
            public bool IsCompatible { get; private set; }
            /// <summary>
            /// Stays at its default until SendPings receives an estimate; ShouldShowGame compares
            /// it with the selected latency cap and PingComparison sorts by it.
            /// </summary>
            public Time Ping { get; private set; }

            /// <summary>
            /// Child widgets of the row; Update and SendPings relabel them and switch them on or
            /// off through SelfActive.
            /// </summary>
            private readonly Image _icon;
            private readonly Image _lockImg;
            private readonly Label _rulesetLbl;
            private readonly Image _latencyImg;
            private readonly Label _playersLbl;
            private readonly Label _unjoinableLbl;

            /// <summary>
            /// Compares the host's mods with the locally loaded gameplay mods as sets, so order is
            /// ignored; this decides whether the sync-mods action is offered instead of joining.
            /// </summary>
            public bool HasIncompatibleMods
                => !(Info.Mods.SetEquals(GameApp.Assets.LoadedGameplayMods));

            /// <summary>
            /// Refreshes every part of the row from info. Each branch sets SelfActive explicitly,
            /// so nothing shown for the previous entry stays visible after a refresh. MemberNotNull
            /// tells the compiler that Info is non-null once this returns.
            /// </summary>
            [MemberNotNull(nameof(Info))]
            public void Update(LobbyGameInfo info)
            {
                if (info is null)
                    throw new ArgumentNullException(nameof(info));
                
                Info = info;

                // The row shows a sanitized name, while PopulateGameInfo shows the raw GameName.
                Text = TextUtils.SanitizeMPGameName(info.GameName);
                _playersLbl.Text = Strings.FormatText(
                    "LobbyScreen/PlayersFmt", info.CurPlayers, info.MaxPlayers);

                // For an unknown mode id the icon is cleared and hidden along with the ruleset
                // label, because there is no mode data to describe them.
                if (MPModes.ModesByID.TryGetValue(info.Mode, out var modeInfo))
                {
                    _icon.Sprite.CopySpriteFrom(modeInfo.ConfigGuiPrototype.Icon);
                    // The mode name is XML-escaped because it sits inside <b> markup in the
                    // tooltip.
                    _icon.ToolTips.TextProvider = new ReloadableFuncString(
                        () => $"<b>{modeInfo.Metadata.NameKey.Text.EscapeForXml()}</b>\n{modeInfo.Metadata.DescriptionKey}");
                    _icon.SelfActive = true;

                    // The short ruleset label appears only when the game reports an official
                    // ruleset and the mode supplies a short name for it; every other case hides
                    // it.
                    if (info.OfficialRuleset != null)
                    {
                        var rulesetText = modeInfo.ConfigGuiPrototype.GetOfficialRulesetShortName(
                            info.OfficialRuleset.Value);
                        if (rulesetText != null)
                        {
                            _rulesetLbl.TextProvider = rulesetText;
                            _rulesetLbl.ToolTips.TextProvider =
                                modeInfo.ConfigGuiPrototype.GetOfficialRulesetName(info.OfficialRuleset.Value);
                            _rulesetLbl.SelfActive = true;
                        }
                        else
                        {
                            _rulesetLbl.SelfActive = false;
                        }
                    }
                    else
                    {
                        _rulesetLbl.SelfActive = false;
                    }
                }
                else
                {
                    _icon.Sprite.CopySpriteFrom(null);
                    _icon.ToolTips.TextProvider = null;
                    _icon.SelfActive = false;
                    _rulesetLbl.SelfActive = false;
                }
                
                _lockImg.SelfActive = info.HasPassword;

                // Uses >= so a game at or above its limit counts as full, for example 8 of 8.
                var full = info.CurPlayers >= info.MaxPlayers;
                // GetIncompatibleReasons yields at most one reason, so Any() just checks whether a
                // version, mod or rules mismatch exists.
                var isIncompatible = GetIncompatibleReasons(info).Any();
                IsJoinable = !isIncompatible && !full && !info.IsInProgress && !info.IsClosed;
                IsCompatible = !isIncompatible;
                
                // Only one status is shown, by priority: in progress, then incompatible, then
                // closed, then full. A closed game that is also full shows Closed.
                if (info.IsInProgress)
                {
                    // A running game shows its round count when known, otherwise its remaining
                    // time, otherwise a generic in-progress text.
                    if (info.CurrentRound != null)
                    {
                        _unjoinableLbl.TextProvider = Strings.KeyStringFmt(
                            "LobbyScreen/RoundsRemainingFmt", info.CurrentRound, info.MaxTotalRounds);
                    }
                    else if (info.TimeRemaining is {} remTime)
                    {
                        _unjoinableLbl.TextProvider = Strings.KeyStringFmt(
                            "LobbyScreen/TimeRemainingFmt", remTime);
                    }
                    else
                    {
                        _unjoinableLbl.TextProvider = Strings.KeyString(
                            "LobbyScreen/InProgress");
                    }
                    _unjoinableLbl.SelfActive = true;
                }
                else if (isIncompatible)
                {
                    _unjoinableLbl.TextProvider = Strings.KeyString("LobbyScreen/Incompatible");
                    _unjoinableLbl.SelfActive = true;
                }
                else if (info.IsClosed)
                {
                    _unjoinableLbl.TextProvider = Strings.KeyString("LobbyScreen/Closed");
                    _unjoinableLbl.SelfActive = true;
                }
                else if (full)
                {
                    _unjoinableLbl.TextProvider = Strings.KeyString("LobbyScreen/Full");
                    _unjoinableLbl.SelfActive = true;
                }
                else
                {
                    _unjoinableLbl.SelfActive = false;
                }
            }
            
            /// <summary>
            /// Appends a title, a separator and detail lines to infoBox without clearing it, so
            /// callers that rebuild the panel clear it first.
            /// </summary>
            public void PopulateGameInfo(ScrollBox infoBox)
            {
                var nameLbl = new Label
                              {
                                  Text = Info.GameName
                              };
                nameLbl.AutoSize.AutoHeightMode = AutoSizeMode.AutoSizeToContents;
                nameLbl.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
                nameLbl.TextRenderer.FontSize = 24;
                nameLbl.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.ShrinkToFit;
                nameLbl.TextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Bold;
                infoBox.AddChild(nameLbl);
                infoBox.AddChild(new MenuSeparator());
                
                // Large 24-point line that takes a text provider; XmlFormatting is on, so markup
                // in the text is rendered.
                void AddInfoLine(ITextProvider text)
                {
                    var lbl = new Label
                              {
                                  TextProvider = text,
                              };
                    lbl.AutoSize.AutoHeightMode = AutoSizeMode.AutoSizeToContents;
                    lbl.TextRenderer.FontSize = 24;
                    lbl.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.ShrinkToFit;
                    lbl.TextRenderer.XmlFormatting = true;
                    lbl.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
                    infoBox.AddChild(lbl);
                }

                // Smaller 16-point line built from a plain string, optionally tinted;
                // XmlFormatting is on, which is why names passed in are escaped first.
                void AddInfoLineSmall(string text, Color? color=null)
                {
                    var lbl = new Label
                              {
                                  Text = text,
                              };
                    lbl.AutoSize.AutoHeightMode = AutoSizeMode.AutoSizeToContents;
                    lbl.TextRenderer.FontSize = 16;
                    lbl.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.ShrinkToFit;
                    lbl.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
                    lbl.TextRenderer.XmlFormatting = true;
                    if (color != null)
                        lbl.TextRenderer.Color = color.Value;
                    infoBox.AddChild(lbl);
                }

                // Mirrors the status priority used by Update, but an in-progress game with neither
                // round nor time data adds only the heading.
                if (Info.IsInProgress)
                {
                    AddInfoLine(Strings.KeyString("LobbyScreen/GameInfo/InProgress"));
                    if (Info.CurrentRound != null)
                    {
                        AddInfoLine(Strings.KeyStringFmt(
                                        "LobbyScreen/GameInfo/RoundsRemainingFmt",
                                        Info.CurrentRound, Info.MaxTotalRounds));
                    }
                    else if (Info.TimeRemaining is {} remTime)
                    {
                        AddInfoLine(Strings.KeyStringFmt(
                                        "LobbyScreen/GameInfo/TimeRemainingFmt", remTime));
                    }
                }
                else if (GetIncompatibleReasons(Info).Any())
                {
                    AddInfoLine(Strings.KeyString("LobbyScreen/GameInfo/Incompatible"));
                    // Each reason text, including the mod lists, is shown in the rules' bad-text
                    // colour under the incompatible heading.
                    foreach (var text in GetIncompatibleReasonsText())
                        AddInfoLineSmall(text, WidgetRules.Instance.BadTextColor);
                }
                else if (Info.IsClosed)
                {
                    AddInfoLine(Strings.KeyString("LobbyScreen/GameInfo/Closed"));
                }
                else if (Info.CurPlayers >= Info.MaxPlayers)
                {
                    AddInfoLine(Strings.KeyString("LobbyScreen/GameInfo/Full"));
                }
                
                // The mode and ruleset lines, and later the mode settings, are added only when the
                // mode id is known; the null-forgiving modeInfo! relies on TryGetValue having
                // succeeded.
                bool modeInfoGot = MPModes.ModesByID.TryGetValue(
                    Info.Mode, out var modeInfo);
                if (modeInfoGot)
                {
                    AddInfoLineSmall(Strings.FormatText(
                                         "LobbyScreen/GameInfo/GameModeFmt",
                                         modeInfo!.Metadata.NameKey.Text.EscapeForXml()));
                    // A game with no official ruleset, or one the mode cannot name, is described
                    // with the custom-ruleset text.
                    if (Info.OfficialRuleset is {} official)
                    {
                        var text = modeInfo.ConfigGuiPrototype.GetOfficialRulesetName(official);
                        if (text != null)
                        {
                            AddInfoLineSmall(Strings.FormatText(
                                                 "LobbyScreen/GameInfo/RulesetFmt",
                                                 text.Text));
                        }
                        else
                        {
                            AddInfoLineSmall(Strings.GetText(
                                                 "LobbyScreen/GameInfo/CustomRuleset"));
                        }
                    }
                    else
                    {
                        AddInfoLineSmall(Strings.GetText(
                                             "LobbyScreen/GameInfo/CustomRuleset"));
                    }
                }
                
                AddInfoLineSmall(Strings.FormatText(
                                     "LobbyScreen/GameInfo/HostFmt",
                                     Info.HostName.EscapeForXml()));
                AddInfoLineSmall(Strings.FormatText(
                                     "LobbyScreen/GameInfo/PlayersFmt",
                                     Info.CurPlayers, Info.MaxPlayers));
                if (Info.HasPassword)
                {
                    AddInfoLineSmall(Strings.GetText(
                                         "LobbyScreen/GameInfo/PasswordYes"));
                }
                else
                {
                    AddInfoLineSmall(Strings.GetText(
                                         "LobbyScreen/GameInfo/PasswordNo"));
                }

                // Each mode setting is turned into readable text by the mode's config prototype;
                // settings for which it returns null are skipped.
                if (modeInfoGot)
                {
                    foreach (var setting in Info.ModeSettings)
                    {
                        var friendlyText = modeInfo!.ConfigGuiPrototype.GetModeSettingText(
                            setting.Key, setting.Value);
                        if (friendlyText != null)
                        {
                            AddInfoLineSmall(friendlyText);
                        }
                    }
                }
            }

            /// <summary>
            /// Declared async void, so OnGamesAdded does not wait for it and it continues after the
            /// estimate arrives. If the result is not a Time, the row is left unchanged. Otherwise
            /// it sets the latency icon, a tooltip in whole milliseconds and Ping. Ping affects
            /// both filtering and sorting, so the row is re-placed, but only while it is still in
            /// _gameItems, because the game may have been removed during the await.
            /// </summary>
            public async void SendPings(GameListBox gameListBox, ILobbyProvider lobby)
            {
                var pingOpt = await lobby.EstimatePing(Info.EndPoint);
                if (pingOpt is Time ping)
                {
                    _latencyImg.Sprite.CopySpriteFrom(
                        GameApp.Rules.Menus.GetLatencyLevel(ping).Sprite);
                    _latencyImg.SelfActive = true;
                    _latencyImg.ToolTips.Text = Strings.FormatText(
                        "LobbyScreen/LatencyFmt", (int)ping.Milliseconds);
                    // With a latency icon now shown, the unjoinable label's padding is reset to
                    // zero.
                    _unjoinableLbl.TextRenderer.Padding = Borders.Zero;
                    
                    Ping = ping;
                    if (gameListBox._gameItems.Contains(this))
                        gameListBox.UpdateVisibilityAndPosition(this);
                }
            }
            
            /// <summary>
            /// Produces a display line for each incompatibility reason, filled with our game
            /// version and the host's. For a mod mismatch it also yields the host-only and
            /// local-only mod lists. For example, host mods {A, B} and local mods {B, C} yield a
            /// host list with A and a local list with C.
            /// </summary>
            private IEnumerable<string> GetIncompatibleReasonsText()
            {
                foreach (var reason in GetIncompatibleReasons(Info))
                {
                    yield return Strings.FormatText(
                        "LobbyScreen/GameJoinDenyReason/" + reason.ToString(),
                        Versions.MPGameVersion, Info.GameVersion);

                    if (reason == GameJoinDenyReason.ModsIncompatible)
                    {
                        // Pooled list; the using disposes it when the iterator leaves this block
                        // or the enumerator is disposed.
                        using var hostMods = TempList<ModData>.Alloc();
                        foreach (var mod in Info.Mods)
                        {
                            if (!GameApp.Assets.LoadedGameplayMods.Contains(mod))
                                hostMods.Add(mod);
                        }

                        // The header and list are yielded only when at least one mod is missing
                        // locally, and likewise below for mods the host lacks.
                        if (hostMods.Count > 0)
                        {
                            using var tsb = TempStringBuilder.Alloc();
                            tsb.StringBuilder.Append(Strings.GetText("LobbyScreen/GameInfo/HostMods"));
                            foreach (var mod in hostMods)
                            {
                                tsb.StringBuilder.Append($"\n● {mod.Name} ({mod.Version})");
                            }
                            yield return tsb.ToString();
                        }
                        
                        using var ourMods = TempList<ModData>.Alloc();
                        foreach (var mod in GameApp.Assets.LoadedGameplayMods)
                        {
                            if (!Info.Mods.Contains(mod))
                                ourMods.Add(mod);
                        }
                        
                        if (ourMods.Count > 0)
                        {
                            using var tsb = TempStringBuilder.Alloc(out var sb);
                            sb.Append(Strings.GetText("LobbyScreen/GameInfo/YourMods"));
                            foreach (var mod in ourMods)
                            {
                                sb.Append($"\n● {mod.Name} ({mod.Version})");
                            }
                            yield return sb.ToString();
                        }
                    }
                }
            }

            /// <summary>
            /// Checks version, then mod set, then rules hash, and yields only the first mismatch. A
            /// version mismatch therefore hides any mod or data mismatch.
            /// </summary>
            private static IEnumerable<GameJoinDenyReason> GetIncompatibleReasons(LobbyGameInfo info)
            {
                if (info.GameVersion != Versions.MPGameVersion)
                {
                    yield return GameJoinDenyReason.VersionIncompatible;
                }
                else if (!info.Mods.SetEquals(GameApp.Assets.LoadedGameplayMods))
                {
                    yield return GameJoinDenyReason.ModsIncompatible;
                }
                else if (info.RulesHash != GameApp.Rules.RulesHash)
                {
                    yield return GameJoinDenyReason.DataIncompatible;
                }
            }
        }
        #endregion
        
        /// <summary>
        /// Supplies the Games list that range event indices refer to, and the ping estimates.
        /// </summary>
        private readonly ILobbyProvider _lobby;
        /// <summary>
        /// Its children are the currently visible rows, kept in _sortComparison order.
        /// </summary>
        private readonly ListBox<GameItem> _gamesBox;

        private readonly ToggleButton _reverseSort;
        private readonly TextSearchField _search;
        private readonly DropButton _filtersDropper;
        private readonly LayoutBox _filtersBox;
        private readonly ToggleButton _filterJoinable;
        private readonly ToggleButton _filterCompatible;
        private readonly ToggleButton _filterNoPassword;
        /// <summary>
        /// Filter i applies to MPModes.ModesInOrder[i], as ShouldShowGame pairs them by index.
        /// </summary>
        private readonly List<ToggleButton> _modeFilters;
        private readonly IntEditField _filterMinValue;
        private readonly IntEditField _filterMaxValue;
        private readonly ToggleButton _filterOfficialRuleset;
        /// <summary>
        /// The selected child's UserData is a LatencyLevel. Child 0 is treated as the no-filter
        /// choice by OnFilterChanged and OnClearFiltersClicked.
        /// </summary>
        private readonly ListBox _pingFilters;
        private readonly Button _clearFiltersBtn;
        private readonly ScrollBox _infoBox;
        private readonly Button _joinBtn;
        private readonly Button _syncBtn;

        /// <summary>
        /// Used for the insert position, for single-row re-placement and for full re-sorts.
        /// </summary>
        private Comparison<GameItem> _sortComparison;
        /// <summary>
        /// Every known game, visible or filtered out, so filter changes can bring hidden rows back.
        /// </summary>
        private readonly List<GameItem> _gameItems;

        /// <summary>
        /// Passes the game's endpoint and whether it needs a password.
        /// </summary>
        public event Action<EndPoint, bool>? JoinGameClicked;
        public event Action? HostGameClicked;

        /// <summary>
        /// Handles entries StartIndex to StartIndex+Count-1 of _lobby.Games; StartIndex 3 with
        /// Count 2 reads entries 3 and 4. Each gets a new row that is always kept in _gameItems,
        /// inserted into the visible list only if it passes the filters, and sent for a ping
        /// estimate.
        /// </summary>
        void OnGamesAdded(object? sender, DataRangeEventArgs e)
        {
            for (int i = 0; i < e.Count; i++)
            {
                var info = _lobby.Games[i + e.StartIndex];
                var gameItem = new GameItem(info);
                _gameItems.Add(gameItem);
                
                if (ShouldShowGame(gameItem))
                    _gamesBox.Children.Insert(FindInsertIndex(gameItem), gameItem);

                gameItem.SendPings(this, _lobby);
                
                // Double-click joins a joinable game, offers mod sync when only the mod set blocks
                // it, and otherwise does nothing.
                gameItem.DoubleClicked += (_, _) =>
                {
                    if (gameItem.IsJoinable)
                        JoinGameClicked?.Invoke(gameItem.Info.EndPoint, gameItem.Info.HasPassword);
                    else if (gameItem.HasIncompatibleMods)
                        SynchronizeModsWith(gameItem.Info);
                };
            }
        }

        /// <summary>
        /// Matches rows by endpoint rather than list position. It then refreshes the row's data,
        /// visibility and place, and, if the row is selected, rebuilds the details panel and
        /// buttons.
        /// </summary>
        void OnGamesUpdated(object? sender, DataRangeEventArgs e)
        {
            for (int i = 0; i < e.Count; i++)
            {
                var info = _lobby.Games[i + e.StartIndex];
                
                var gameItem = _gameItems.Find(gi => Equals(gi.Info.EndPoint, info.EndPoint));
                
                gameItem.Update(info);
                UpdateVisibilityAndPosition(gameItem);

                if (gameItem.IsSelected)
                {
                    // Cleared first because PopulateGameInfo only appends.
                    _infoBox.Children.Clear();
                    gameItem.PopulateGameInfo(_infoBox);
                    
                    _joinBtn.SelfInputActive = gameItem.IsJoinable;
                    // The sync button replaces join only when the game is not joinable and the
                    // mods differ; otherwise join stays visible and is clickable only if joinable.
                    var hasMods = !gameItem.IsJoinable && gameItem.HasIncompatibleMods;
                    _joinBtn.SelfActive = !hasMods;
                    _syncBtn.SelfActive = hasMods;
                }
            }
        }
        
        /// <summary>
        /// A row with no parent is not in _gamesBox and is inserted at its sorted index. A visible
        /// row is shifted into place, and a row that fails the filters is taken out.
        /// </summary>
        private void UpdateVisibilityAndPosition(GameItem item)
        {
            if (ShouldShowGame(item))
            {
                if (item.Parent is null)
                {
                    _gamesBox.Children.Insert(FindInsertIndex(item), item);
                }
                else
                {
                    ResortGameItem(item);
                }
            }
            else
            {
                if (item.Parent != null)
                    _gamesBox.Children.Remove(item);
            }
        }

        /// <summary>
        /// Reads the entries at the given range from _lobby.Games, so they must still be present
        /// when this runs. A row leaves _gameItems at once, which stops a pending SendPings from
        /// re-placing it. A visible row leaves _gamesBox only after SelfRenderingDeactivated fires
        /// following SelfActive = false.
        /// </summary>
        void OnGamesRemoving(object? sender, DataRangeEventArgs e)
        {
            for (int i = 0; i < e.Count; i++)
            {
                var info = _lobby.Games[i + e.StartIndex];
                
                var gameItem = _gameItems.Find(gi => Equals(gi.Info.EndPoint, info.EndPoint));
                _gameItems.Remove(gameItem);
                
                if (gameItem.Parent != null)
                {
                    gameItem.SelfRenderingDeactivated += (_, _) =>
                        _gamesBox.Children.Remove(gameItem);
                    gameItem.SelfActive = false;
                }
            }
        }

        /// <summary>
        /// Relies on the list having a selected widget when this event fires, and fills the details
        /// panel for it.
        /// </summary>
        void OnGameSelected(object? sender, WidgetEventArgs e)
        {
            var item = _gamesBox.SelectedWidget!;
            
            _joinBtn.SelfInputActive = item.IsJoinable;
            item.PopulateGameInfo(_infoBox);
            
            var hasMods = !item.IsJoinable && item.HasIncompatibleMods;
            _joinBtn.SelfActive = !hasMods;
            _syncBtn.SelfActive = hasMods;
        }

        /// <summary>
        /// Restores the default state: join visible but not clickable, sync hidden, details empty.
        /// </summary>
        void OnGameDeselected(object? sender, WidgetEventArgs e)
        {
            _joinBtn.SelfInputActive = false;
            _joinBtn.SelfActive = true;
            _syncBtn.SelfActive = false;
            _infoBox.Children.Clear();
        }

        void OnJoinClicked(object? sender, EventArgs e)
        {
            var item = _gamesBox.SelectedWidget;
            if (item is not null)
            {
                JoinGameClicked?.Invoke(item.Info.EndPoint, item.Info.HasPassword);
            }
        }

        void OnSyncModsClicked(object? sender, EventArgs e)
        {
            var item = _gamesBox.SelectedWidget;
            if (item is not null)
            {
                SynchronizeModsWith(item.Info);
            }
        }

        /// <summary>
        /// Opens a ModsSyncDialog for the host's mod set by pushing it onto the director's state
        /// stack.
        /// </summary>
        private static void SynchronizeModsWith(LobbyGameInfo info)
        {
            var dialog = new ModsSyncDialog(
                info.Mods, ModsSyncDialog.ModsSyncMode.SyncWithHost);
            App.Director.PushState(dialog);
        }
        
        /// <summary>
        /// Counts selected buttons in _filtersBox, plus a raised minimum, a lowered maximum and any
        /// ping choice other than the first. With only joinable on and the minimum raised the count
        /// is 2, the dropper shows that number and clear-filters is enabled. Afterwards every row
        /// is re-evaluated.
        /// </summary>
        private void OnFilterChanged()
        {
            var filterCount = 
                _filtersBox.Children.OfType<SelectableButton>().Count((b) => b.IsSelected);
            if (_filterMinValue.Value > _filterMinValue.MinValue) filterCount++;
            if (_filterMaxValue.Value < _filterMaxValue.MaxValue) filterCount++;
            if (!_pingFilters.Children[0].IsSelected) filterCount++;

            _filtersDropper.TextProvider = filterCount > 0 
                ? Strings.KeyStringFmt("LobbyScreen/FiltersFmt", filterCount) 
                : Strings.KeyString("LobbyScreen/FiltersNone");
            _clearFiltersBtn.SelfInputActive = filterCount > 0;
            
            RefreshDisplayedGames();
        }

        private void RefreshDisplayedGames()
        {
            foreach (var gameItem in _gameItems)
            {
                UpdateVisibilityAndPosition(gameItem);
            }
        }
        
        /// <summary>
        /// A game is shown only if it passes every test below, and the first failing test hides it.
        /// </summary>
        private bool ShouldShowGame(GameItem item)
        {
            if (_filterJoinable.IsSelected && !item.IsJoinable)
                return false;
            
            if (_filterCompatible.IsSelected && !item.IsCompatible)
                return false;
            
            if (_filterNoPassword.IsSelected && item.Info.HasPassword)
                return false;
            
            if (_filterOfficialRuleset.IsSelected && 
                item.Info.OfficialRuleset == null)
                return false;
            
            // With no mode selected every mode passes. Otherwise a game is hidden if its mode
            // belongs to an unselected filter: with modes A, B and C and only B selected, games in
            // A and C are hidden.
            if (_modeFilters.Any(tb => tb.IsSelected))
                for (int i = 0; i < _modeFilters.Count; i++)
                {
                    var modeInfo = MPModes.ModesInOrder[i];
                    var modeFilter = _modeFilters[i];

                    if (!modeFilter.IsSelected && item.Info.Mode == modeInfo.Metadata.ID)
                        return false;
                }
            
            // The funds range applies only to games that report a TeamFunds setting; others are
            // never hidden by it.
            if (item.Info.ModeSettings.Any(kvp => kvp.Key == "TeamFunds"))
            {
                var teamFunds = item.Info.ModeSettings.First(kvp => kvp.Key == "TeamFunds").Value;
                if (teamFunds < _filterMinValue.Value || teamFunds > _filterMaxValue.Value)
                    return false;
            }

            // Hides games whose ping exceeds the MaxLatency of the chosen LatencyLevel.
            var maxLatency = (LatencyLevel)_pingFilters.SelectedWidget!.UserData!;
            if (item.Ping > maxLatency.MaxLatency)
                return false;
            
            // A non-empty search must appear, case-insensitively, in either the game name or the
            // host name.
            if (!string.IsNullOrEmpty(_search.Text) &&
                item.Info.GameName.IndexOf(_search.Text, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                item.Info.HostName.IndexOf(_search.Text, StringComparison.CurrentCultureIgnoreCase) < 0)
                return false;
            
            return true;
        }
        
        /// <summary>
        /// Linear scan that stops at the first row the item sorts before. Ties go after existing
        /// equal rows, so if the first two rows compare at or below the item it lands at index 2.
        /// </summary>
        private int FindInsertIndex(GameItem item)
        {
            int i = 0;
            while (i < _gamesBox.Children.Count &&
                   _sortComparison(item, _gamesBox.Children[i]) >= 0)
            {
                i++;
            }
            return i;
        }

        /// <summary>
        /// Moves one row left while it sorts before its predecessor, then right while it sorts
        /// after its successor. This keeps the list ordered on the assumption that every other row
        /// already is.
        /// </summary>
        private void ResortGameItem(GameItem item)
        {
            int index = _gamesBox.Children.IndexOf(item);
            while (index > 0 && _sortComparison(item, _gamesBox.Children[index - 1]) < 0)
                index--;
            while (index < _gamesBox.Children.Count - 1 && _sortComparison(item, _gamesBox.Children[index + 1]) > 0)
                index++;
            _gamesBox.Children.MoveChild(item, index);
        }
        
        /// <summary>
        /// Orders rows by status flags compared as a number, so a higher flag outranks any mix of
        /// lower ones. A password-only game (1) comes before an in-progress one (2), and a closed
        /// game (8) comes after one that is passworded, running and full (7). Bit 5 marks otherwise
        /// unflagged games that still are not joinable, such as a version or mod mismatch. Ties
        /// then go to timed games first, shortest remaining time first.
        /// </summary>
        private static int StatusComparison(GameItem x, GameItem y)
        {
            static int _GetStatusCode(GameItem item)
            {
                int code = 0;
                if (item.Info.HasPassword)
                    code |= 1 << 0;
                if (item.Info.IsInProgress)
                    code |= 1 << 1;
                if (item.Info.CurPlayers >= item.Info.MaxPlayers)
                    code |= 1 << 2;
                if (item.Info.IsClosed)
                    code |= 1 << 3;
                if (item.Info.RulesHash != GameApp.Rules.RulesHash)
                    code |= 1 << 4;
                if (code == 0 && !item.IsJoinable)
                    code |= 1 << 5;
                return code;
            }

            var sc = _GetStatusCode(x).CompareTo(_GetStatusCode(y));
            if (sc != 0)
                return sc;

            if (x.Info.TimeRemaining is {} xTimeRemaining)
            {
                if (y.Info.TimeRemaining is {} yTimeRemaining)
                {
                    return xTimeRemaining.CompareTo(yTimeRemaining);
                }
                else
                {
                    return -1;
                }
            }
            else if (y.Info.TimeRemaining is not null)
            {
                return 1;
            }

            return 0;
        }
        
        /// <summary>
        /// Name order ignores case and follows current culture rules.
        /// </summary>
        private static int NameComparison(GameItem x, GameItem y) =>
            StringComparer.CurrentCultureIgnoreCase.Compare(x.Info.GameName, y.Info.GameName);
        
        private static int PingComparison(GameItem x, GameItem y) =>
            x.Ping.CompareTo(y.Ping);

        /// <summary>
        /// Orders by the mode's position in MPModes.ModesInOrder.
        /// </summary>
        private static int ModeComparison(GameItem x, GameItem y)
        {
            static int _GetMode(GameItem item) =>
                MPModes.ModesInOrder.FindIndex(
                    m => m.Metadata.ID == item.Info.Mode);

            return _GetMode(x).CompareTo(_GetMode(y));
        }

        /// <summary>
        /// Official rulesets come before custom ones, then rows are grouped by mode, then ordered
        /// by ruleset number. Two custom games of the same mode compare equal.
        /// </summary>
        private static int RulesetComparison(GameItem x, GameItem y)
        {
            int xOfficial = (x.Info.OfficialRuleset is null) ? 1 : 0;
            int yOfficial = (y.Info.OfficialRuleset is null) ? 1 : 0;
            int c = xOfficial.CompareTo(yOfficial);
            if (c != 0)
                return c;

            c = ModeComparison(x, y);
            if (c != 0)
                return c;
            
            xOfficial = x.Info.OfficialRuleset ?? int.MaxValue;
            yOfficial = y.Info.OfficialRuleset ?? int.MaxValue;
            return xOfficial.CompareTo(yOfficial);
        }

        private static int CurPlayersComparison(GameItem x, GameItem y) =>
            x.Info.CurPlayers.CompareTo(y.Info.CurPlayers);

        private static int MaxPlayersComparison(GameItem x, GameItem y) =>
            x.Info.MaxPlayers.CompareTo(y.Info.MaxPlayers);

        private static int TeamsComparison(GameItem x, GameItem y) =>
            GetTeams(x).CompareTo(GetTeams(y));

        private static int FundsComparison(GameItem x, GameItem y) =>
            GetFunds(x).CompareTo(GetFunds(y));

        /// <summary>
        /// A missing TeamCount counts as 0, so such games sort with the fewest teams.
        /// </summary>
        private static int GetTeams(GameItem item)
        {
            if (item.Info.ModeSettings.Any(kvp => kvp.Key == "TeamCount"))
                return item.Info.ModeSettings.First(kvp => kvp.Key == "TeamCount").Value;
            return 0;
        }

        /// <summary>
        /// A missing TeamFunds counts as int.MaxValue, so such games sort as the richest.
        /// </summary>
        private static int GetFunds(GameItem item)
        {
            if (item.Info.ModeSettings.Any(kvp => kvp.Key == "TeamFunds"))
                return item.Info.ModeSettings.First(kvp => kvp.Key == "TeamFunds").Value;
            return int.MaxValue;
        }

        /// <summary>
        /// Saves the choice, then re-sorts every visible row with _sortComparison.
        /// </summary>
        private void OnReverseSortChanged(object? sender, EventArgs e)
        {
            App.Preferences.Set("DefaultGameSortReverse", _reverseSort.IsSelected);
            _gamesBox.Children.Sort(_sortComparison);
        }

        /// <summary>
        /// Joinable implies compatible, so while the joinable filter is on, the compatible toggle
        /// cannot be changed.
        /// </summary>
        private void OnFilterJoinableChanged(object? sender, EventArgs e)
        {
            OnFilterChanged();
            App.Preferences.Set("DefaultGameFilterJoinable", _filterJoinable.IsSelected);
            _filterCompatible.SelfInputActive = !_filterJoinable.IsSelected;
        }

        private void OnFilterCompatibleChanged(object? sender, EventArgs e)
        {
            OnFilterChanged();
            App.Preferences.Set("DefaultGameFilterCompatible", _filterCompatible.IsSelected);
        }

        private void OnFilterNoPasswordChanged(object? sender, EventArgs e)
        {
            OnFilterChanged();
            App.Preferences.Set("DefaultGameFilterNoPassword", _filterNoPassword.IsSelected);
        }

        private void OnFilterOfficialRulesetChanged(object? sender, EventArgs e)
        {
            OnFilterChanged();
            App.Preferences.Set("DefaultGameFilterOfficialRuleset", _filterOfficialRuleset.IsSelected);
        }

        private void OnFilterMinValueChanged(object? sender, ValueChangedEventArgs<int> e)
        {
            OnFilterChanged();
            App.Preferences.Set("DefaultGameFilterMinValue", _filterMinValue.Value);
        }

        private void OnFilterMaxValueChanged(object? sender, ValueChangedEventArgs<int> e)
        {
            OnFilterChanged();
            App.Preferences.Set("DefaultGameFilterMaxValue", _filterMaxValue.Value);
        }

        private void OnPingFilterChanged(object? sender, WidgetEventArgs e)
        {
            OnFilterChanged();
            App.Preferences.Set(
                "DefaultGameFilterPing",
                _pingFilters.Children.IndexOf(_pingFilters.SelectedWidget));
        }

        /// <summary>
        /// Returns each control to its unfiltered state: toggles off, both value fields at their
        /// bounds and the first ping choice selected.
        /// </summary>
        private void OnClearFiltersClicked(object? sender, EventArgs e)
        {
            _filterJoinable.IsSelected = false;
            _filterCompatible.IsSelected = false;
            _filterNoPassword.IsSelected = false;
            foreach (var modeFilter in _modeFilters)
                modeFilter.IsSelected = false;
            _filterOfficialRuleset.IsSelected = false;
            _filterMinValue.Value = _filterMinValue.MinValue;
            _filterMaxValue.Value = _filterMaxValue.MaxValue;
            _pingFilters.Children[0].IsSelected = true;
        }

        /// <summary>
        /// Search text only re-evaluates rows; OnFilterChanged does not count it as a filter and it
        /// is not saved as a preference.
        /// </summary>
        private void OnSearchChanged(object? sender, ValueChangedEventArgs<string> e)
        {
            RefreshDisplayedGames();
        }

        /// <summary>
        /// Forwards the create-game click to whoever handles HostGameClicked.
        /// </summary>
        private void OnCreateGameClicked(object? sender, EventArgs e)
        {
            HostGameClicked?.Invoke();
        }
    }
}
