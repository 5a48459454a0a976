/*
 * Lobby setup state is kept in step by RPC pairs. A Request*Rpc method takes a peer's wish, drops
 * it while a game is starting, checks that the sender and target players exist and that the
 * current mode config allows the change, then invokes a server-only Set*Rpc method that updates
 * the player widgets. _playersByID, _playersByTeam and the order of _playersBox children must
 * change together, so every handler updates all three. StartReplayRpc replaces normal launching
 * with a recorded game, and the nested TeamWidget and PlayerWidget classes render the team headers
 * and the player rows.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes;
using static Garvetix.Modes.MPModeConfigGui;
using Garvetix.Modes.Pvp;
using Garvetix.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Dialogs;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Gui.Multiplayer
{
    internal partial class GameSetupScreen : GuiRoot, IGameInfo
    {
        /// <summary>
        /// Works only in developer mode. The replay bytes are read in a fixed order: a version
        /// string, the mod set, the GameInit, and, after the launch flow succeeds, the recorded
        /// inputs. Reading out of that order would misparse the stream.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private async void StartReplayRpc(byte[] replayFile)
        {
            if (!GameApp.IsDeveloperMode)
            {
                throw new InvalidOperationException("Attempting to start replay when not in developer mode.");
            }

            // Set before the first await so that lobby request RPCs arriving during the dialogs
            // and launch flow are ignored. Each early return below resets it.
            _startingGame = true;

            // The reader stays in use after the launch flow because LoadReplayedInputs consumes
            // whatever remains in the stream.
            MemoryStream stream = new MemoryStream(replayFile);
            BinaryReader reader = new BinaryReader(stream);

            // A version other than the expected string asks the user to confirm. Declining clears
            // _startingGame and aborts.
            string version = reader.ReadString();
            if (version != "0.25.2")
            {
                var result = await TwoButtonDialog.Show("That recording was made for a different game version (" + version + "). Really replay it?");
                if (result != TwoButtonDialog.DialogResponse.Positive)
                {
                    _startingGame = false;
                    return;
                }
            }

            // SetEquals compares membership only, so the same mods in another order pass. A
            // mismatch pushes the sync dialog and aborts unless the user chooses to continue.
            var mods = App.BinarySerializer.Read<HashSet<ModData>>(reader);

            if (!mods.SetEquals(GameApp.Assets.LoadedGameplayMods))
            {
                var dlg = new ModsSyncDialog(mods, ModsSyncDialog.ModsSyncMode.SyncWithHost, isReplay: true);
                await App.Director.PushState(dlg);
                if (!dlg.Continue)
                {
                    _startingGame = false;
                    return;
                }
            }

            GameInit gameInit = App.BinarySerializer.Read<GameInit>(reader);

            // In PvP replays every viewer may change the game speed.
            if (gameInit is PvpInit pvpInit)
            {
                pvpInit.GameSpeedControl = GameSpeedControl.Everyone;
            }

            // Recorded observers are dropped and every remaining player becomes non-host and
            // non-human. IsRecordedHuman keeps the mark across replays of replays: IsHuman=true
            // with IsRecordedHuman=false becomes IsRecordedHuman=true with IsHuman=false, and an
            // already marked player stays marked.
            if (gameInit.MPPlayers != null)
            {
                gameInit.MPPlayers.RemoveAll(p => p.IsObserver);
                foreach (var pf in gameInit.MPPlayers)
                {
                    pf.IsHost = false;
                    pf.IsRecordedHuman = pf.IsHuman || pf.IsRecordedHuman;
                    pf.IsHuman = false;
                }
            }
            else
            {
                // A recording with no player list gets a single entry with MessengerID.Zero,
                // marked as a recorded human.
                gameInit.MPPlayers = new List<MPPlayerInit>()
                {
                    new MPPlayerInit(MessengerID.Zero, "", "Player", 0, false, false, false, null)
                    {
                        IsRecordedHuman = true
                    }
                };
            }


            // Current lobby humans, without AI, are appended on team -5, the team that TeamWidget
            // labels as observers, so everyone in the lobby watches the replay.
            foreach (var observer in GetMPPlayerInitList(includeAIPlayers: false))
            {
                observer.Team = -5;
                gameInit.MPPlayers.Add(observer);
            }

            GameRoot game;
            // Host and client run different launch flows on the same two split channels. A null
            // game ends the start and clears _startingGame. recordInputs is false so the replay is
            // not recorded again. The channels are disposed only after the replayed inputs are
            // loaded.
            using (var rpcChannel = _splitter.OpenChannel((byte)5))
            using (var streamChannel = _splitter.OpenChannel((byte)6))
            {
                if (_isHost)
                {
                    game = await GameLaunchFlow.StartHostLaunchFlow(_connections, _lobbyProvider, rpcChannel, streamChannel, gameInit, this, recordInputs: false);
                    if (game == null)
                    {
                        _startingGame = false;
                        return;
                    }
                }
                else
                {
                    game = await GameLaunchFlow.StartClientLaunchFlow(_connections, rpcChannel, streamChannel, this, recordInputs: false);
                    if (game == null)
                    {
                        _startingGame = false;
                        return;
                    }
                }

                ((BaseMPManager)game.NetManager).LoadReplayedInputs(reader, stream);
            }

            // Debug tools, when present, run the replay at full throttle.
            if(game.DebugTools != null)
            {
                game.DebugTools.FullThrottle = true;
            }

            // _startedGame suppresses the leave messages in RemovePlayerRpc for players dropping
            // out as the game takes over.
            _combiner.Clear();
            _startedGame = true;

            // Every state down to and including this screen is popped before the game is pushed.
            App.Director.PopStatesUntil(this, includeLast: true);
            App.Director.PushState(game);
        }

        
        /// <summary>
        /// The name is sanitized before display, and the local lobby info is rebuilt from the label
        /// text so both match.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void SetGameNameRpc(string newName)
        {
            _gameName.Text = TextUtils.SanitizeMPGameName(newName);
            _lobbyProvider.SetLocalLobbyPlayerInfo(LobbyPlayerInfo.CreateLocal(_gameName.Text));
        }


        /// <summary>
        /// An empty key becomes null. Two flags are computed for the widget: whether the player is
        /// this peer, and whether the player is the RPC sender, which for this server-only call is
        /// the server.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void AddPlayerRpc(MessengerID playerID, string uniquePlayerKey, string name, int team, bool isAIPlayer, RpcInfo rpcInfo)
        {
            if (uniquePlayerKey == "")
            {
                uniquePlayerKey = null;
            }

            var playerWidget = new PlayerWidget(this, playerID, uniquePlayerKey, name, team, _isHost, playerID == GameApp.Messenger.UniqueID, playerID == rpcInfo.SenderID, isAIPlayer);

            // The insert index comes from the team, which keeps players grouped by team in the
            // box. Dictionary.Add throws if the ID is already present.
            _playersBox.Children.Insert(GetTeamInsertIndex(team), playerWidget);

            _playersByID.Add(playerID, playerWidget);
            _playersByTeam[team].Add(playerWidget);

            // Raised after both maps hold the widget, so handlers can look the player up.
            e_playerAdded?.Invoke(this, new PlayerEventArgs(playerWidget));

            // Team widgets and whose ships can be seen depend on the local player's widget, which is
            // available only from this point.
            if (playerID == GameApp.Messenger.UniqueID)
            {
                RefreshTeamWidgets();
                OnShipPreviewChanged(null, null);
            }

            // AI players join without a chat message.
            if(!isAIPlayer)
            {
                _gameChatBox.DisplaySystemMessage(Strings.FormatText("GameSetupScreen/PlayerJoinedFmt", name));
            }

            // Every widget's funds label is refreshed, not only the new one, and then the
            // ready/launch buttons and the player count.
            foreach (var p in _playersByID.Values)
            {
                p.RefreshFundsLabel();
            }

            RefreshReadyLaunchButtons();
            RefreshPlayerCount();
        }
        

        /// <summary>
        /// The indexer throws for an unknown ID. The widget leaves both maps and is hidden at once,
        /// but it is removed from the box and disposed only when RenderingDeactivated fires. A chat
        /// message appears only when asked for, before the game has started, and for a human.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void RemovePlayerRpc(MessengerID playerID, PlayerLeaveCause cause, bool showMessage)
        {
            var pw = _playersByID[playerID];

            // This can outlive the player, so hide and remove it
            _playersByID.Remove(playerID);
            _playersByTeam[pw.Team].Remove(pw);
            pw.SelfActive = false;
            pw.RenderingDeactivated += (a, b) =>
            {
                _playersBox.Children.Remove(pw);
                pw.Dispose();
            };

            e_playerRemoved?.Invoke(this, new PlayerEventArgs(pw));

            if (showMessage && !_startedGame && !pw.IsAIPlayer)
            {
                _gameChatBox.DisplaySystemMessage(MPTools.GetPlayerLeaveMessage(pw.PlayerName, cause));
            }

            foreach (var p in _playersByID.Values)
            {
                p.RefreshFundsLabel();
            }

            RefreshReadyLaunchButtons();
            RefreshPlayerCount();
        }


        /// <summary>
        /// Sends the current local name to the server, which echoes it back through
        /// SetPlayerNameRpc.
        /// </summary>
        private void OnLocalPlayerNameChanged(object sender, EventArgs e)
        {
            _requestNameChangeRpc.Invoke(GameApp.Instance.GetLocalPlayerName(), RpcReceivers.Server);
        }


        /// <summary>
        /// The name is applied to the sender's own ID, so a peer can rename only itself. The name
        /// is sanitized here and again by every receiver.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.All)]
        private void RequestNameChangeRpc(string name, RpcInfo rpcInfo)
        {
            if (_startingGame)
            {
                return;
            }

            _setPlayerNameRpc.Invoke(rpcInfo.SenderID, TextUtils.SanitizePlayerName(name));
        }


        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void SetPlayerNameRpc(MessengerID playerID, string name)
        {
            // An unknown ID throws. When the local player is renamed, the lobby info is refreshed
            // as well.
            var p = _playersByID[playerID];
            p.PlayerName = TextUtils.SanitizePlayerName(name);

            if (playerID == GameApp.Messenger.UniqueID)
            {
                SetNeedsUpdateLobbyGameInfo();
                _lobbyProvider.SetLocalLobbyPlayerInfo(LobbyPlayerInfo.CreateLocal(_gameName.Text));
            }
        }


        private static readonly Time HOST_COUNTDOWN = (Time)15f;


        /// <summary>
        /// Waits for pending ship loads so readiness is judged with all submitted ships in place.
        /// _startingGame is checked only before the await, and the sender may have left during it,
        /// so the lookup comes after.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.All)]
        private async void RequestSetReadyRpc(bool isReady, RpcInfo rpcInfo)
        {
            if (_startingGame)
            {
                return;
            }

            await WaitForShipLoads();

            if (!_playersByID.TryGetValue(rpcInfo.SenderID, out var p))
            {
                return;
            }

            // Players whose widget reports CanReady false have ready requests ignored silently.
            if (p.CanReady)
            {
                _setReadyRpc.Invoke(rpcInfo.SenderID, isReady);
            }
        }


        /// <summary>
        /// For the local player this also swaps the ready and cancel buttons and refreshes team
        /// widgets, whose join buttons are disabled while ready.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void SetReadyRpc(MessengerID playerID, bool isReady)
        {
            var p = _playersByID[playerID];

            p.IsReady = isReady;

            RefreshReadyLaunchButtons();

            if (playerID == GameApp.Messenger.UniqueID)
            {
                _readyBtn.SelfActive = !isReady;
                _cancelReadyBtn.SelfActive = isReady;

                RefreshTeamWidgets();
            }
        }


        /// <summary>
        /// The host and AI players are never unreadied. Observers on team -5 are unreadied only
        /// when unreadyObservers is true. For example, a ready observer stays ready after a team
        /// change, which passes false.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void SetAllPlayersNotReadyRpc(bool unreadyObservers)
        {
            foreach (var pw in _playersByID.Values)
            {
                if (!pw.IsHostPlayer && !pw.IsAIPlayer && (!(pw.Team == -5) || unreadyObservers))
                {
                    pw.IsReady = false;

                    if (pw.IsLocalPlayer)
                    {
                        _readyBtn.SelfActive = true;
                        _cancelReadyBtn.SelfActive = false;

                        RefreshTeamWidgets();
                    }
                }
            }

            RefreshReadyLaunchButtons();
        }


        /// <summary>
        /// Each settings handler runs with null sender and args so the whole screen follows the
        /// newly chosen mode config.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void OnAfterGameModeChangedRpc()
        {
            OnMaxPlayersChanged(null, null);
            OnMaxShipsChanged(null, null);
            OnShipValueRangeChanged(null, null);
            OnPlayerFundsChanged(null, null);
            OnShipPreviewChanged(null, null);
            OnShipAssignabilityChanged(null, null);
            OnTeamsChanged(null, null);
            OnTeamJoinabilityChanged(null, null);
            OnShipLegalityChanged(null, null);
        }


        /// <summary>
        /// _shipLoadsInProgress brackets the background parse so WaitForShipLoads can hold ready
        /// requests until the parse is done. Every check that depends on lobby state runs after the
        /// await, because players may have left while the ship was loading.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.All)]
        private async void RequestAddShipRpc(MessengerID playerID, uint? replaceShipKey, byte[] shipData, byte[] iconData, string shipName, RpcInfo rpcInfo)
        {
            if (_startingGame)
            {
                return;
            }

            ++_shipLoadsInProgress;
            Ship ship = await Task.Run(delegate
            {
                using (MemoryStream stream = new MemoryStream(shipData))
                {
                    return Ship.Load(stream, shipName);
                }
            });
            --_shipLoadsInProgress;

            if (!_playersByID.TryGetValue(rpcInfo.SenderID, out var sender))
            {
                return;
            }

            if (!_playersByID.TryGetValue(playerID, out var p))
            {
                return;
            }

            if (!_curModeConfigGui.CanPlayerAssignShips(sender, p))
            {
                return;
            }

            // A replace key selects its slot. An unknown key or no key falls back to the first
            // empty slot. For example, slots [filled, empty, empty] with no key give index 1, and
            // a full list drops the request.
            int replaceShipIndex = -1;
            if (replaceShipKey.HasValue)
            {
                replaceShipIndex = p.Ships.Children.FindIndex((ShipButton b) => b.ShipKey == replaceShipKey.Value);
            }

            if (replaceShipIndex < 0)
            {
                replaceShipIndex = p.Ships.Children.FindIndex((ShipButton s) => !s.HasShip);
                if (replaceShipIndex < 0)
                {
                    return;
                }
            }

            if (!_curModeConfigGui.IsShipLegal(p, replaceShipIndex, ship))
            {
                return;
            }

            // Cost is the blueprint cost, plus the career tech costs when the mode counts them.
            int cost = ship.GetTotalBlueprintCost();
            if (_curModeConfigGui.IncludeShipTechsCost())
            {
                cost += GameApp.Rules.CareerMode.GetTotalTechsCost(ship);
            }

            // A replacement keeps its old key, and a new ship takes _nextShipKey and advances it.
            // The raw ship data and the loaded ship are then kept on the server's button for later
            // use.
            _setShipRpc.Invoke(playerID, replaceShipIndex, iconData, shipName, cost, replaceShipKey ?? _nextShipKey++, RpcReceivers.All);

            var btn = p.Ships.Children[replaceShipIndex];

            btn.ShipData = shipData;
            btn.IconData = iconData;
            btn.LoadedShip = ship;
        }


        /// <summary>
        /// The icon texture lives only for this call. Every widget on the player's team refreshes
        /// its funds, and human non-host players lose their ready state because their fleet
        /// changed. SetReadyRpc is called here as a local method, not over the network.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void SetShipRpc(MessengerID playerID, int index, byte[] iconData, string shipName, int cost, uint shipKey)
        {
            var p = _playersByID[playerID];

            using (MemoryStream stream = new MemoryStream(iconData))
            using (TextureData iconTex = TextureData.LoadFrom(stream))
            {
                p.Ships.Children[index].SetShip(iconTex, shipName, cost, shipKey);

                foreach(var pw in _playersByTeam[p.Team])
                {
                    pw.RefreshFundsLabel();
                }

                if (!p.IsHostPlayer && !p.IsAIPlayer)
                {
                    SetReadyRpc(playerID, false);
                }

                p.RefreshAddShipButton();

                RefreshReadyLaunchButtons();

                if (!p.IsHostPlayer && !p.IsAIPlayer)
                {
                    p.IsReady = false;
                }
            }
        }


        /// <summary>
        /// Ships are found by key, not index, so a stale request for a removed ship matches nothing
        /// and is ignored. The server's stored data is cleared before the index is sent.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.All)]
        private void RequestRemoveShipRpc(MessengerID playerID, uint shipKey, RpcInfo rpcInfo)
        {
            if (_startingGame)
            {
                return;
            }

            if (!_playersByID.TryGetValue(rpcInfo.SenderID, out var sender))
            {
                return;
            }

            if (!_playersByID.TryGetValue(playerID, out var p))
            {
                return;
            }

            if (!_curModeConfigGui.CanPlayerAssignShips(sender, p))
            {
                return;
            }

            var btn = p.Ships.Children.FirstOrDefault(b => b.ShipKey == shipKey);
            if (btn != null)
            {
                btn.ShipData = null;
                btn.IconData = null;

                _removeShipRpc.Invoke(playerID, p.Ships.Children.IndexOf(btn));
            }
        }


        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void RemoveShipRpc(MessengerID playerID, int index)
        {
            // Slots beyond the mode's ship limit are cleared first. With a limit of 3 and 5
            // buttons, indices 3 and 4 are cleared.
            var p = _playersByID[playerID];
            int count = _curModeConfigGui.GetMaxShipsForPlayer(p);
            for (int i = count; i < p.Ships.Children.Count; i++)
            {
                p.Ships.Children[i].ClearShip();
            }

            var btn = p.Ships.Children[index];
            // The removed slot is raised to the front of the button list before it is cleared.
            p.Ships.Children.RaiseToFront(btn);
            btn.ClearShip();

            p.RefreshMaxShips();

            foreach (var pw in _playersByTeam[p.Team])
            {
                pw.RefreshFundsLabel();
            }

            // As when adding, a human non-host player is unreadied and the add-ship button and
            // ready/launch buttons are refreshed.
            if (!p.IsHostPlayer && !p.IsAIPlayer)
            {
                SetReadyRpc(playerID, false);
            }

            p.RefreshAddShipButton();

            RefreshReadyLaunchButtons();
        }


        /// <summary>
        /// Players can only move themselves. The last check argument is true when the request comes
        /// from this peer's own player, matching the _isHost value TeamWidget passes. A successful
        /// move unreadies every non-observer.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.All)]
        private void RequestJoinTeamRpc(int team, RpcInfo rpcInfo)
        {
            if (_startingGame)
            {
                return;
            }

            if (!_playersByID.TryGetValue(rpcInfo.SenderID, out var sender))
            {
                return;
            }

            if (!_curModeConfigGui.CanPlayerJoinTeam(sender, team, rpcInfo.SenderID == GameApp.Messenger.UniqueID))
            {
                return;
            }

            _setTeamRpc.Invoke(rpcInfo.SenderID, team);
            _setAllPlayersNotReadyRpc.Invoke(false);
        }


        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void SetTeamRpc(MessengerID playerID, int team)
        {
            var pi = _playersByID[playerID];

            // The old team list is found through the widget's current Team, so it must be updated
            // before Team changes.
            _playersByTeam[pi.Team].Remove(pi);
            _playersByTeam[team].Add(pi);
            pi.Team = team;

            // The insert index is computed while the widget is still in the box. If the target
            // lies after the widget's current slot, the index drops by one: a widget at 2 moving
            // to index 6 lands at 5.
            int teamIndex = GetTeamInsertIndex(team);
            if (teamIndex > _playersBox.Children.IndexOf(pi))
            {
                --teamIndex;
            }
            _playersBox.Children.MoveChild(pi, teamIndex);

            RefreshTeamWidgets();

            // A team change can alter which ships are previewed or assignable, so every widget is
            // refreshed, not just the mover's.
            foreach (var pw in _playersByID.Values)
            {
                pw.RefreshPreviewShips();
                pw.RefreshAssignableShips();
                pw.RefreshFundsLabel();
            }

            RefreshReadyLaunchButtons();
        }


        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void SetAITypeRpc(MessengerID playerID, ID<ShipAIRules>? aiType)
        {
            var pi = _playersByID[playerID];

            // A null aiType is stored as given.
            pi.AIType = aiType;
        }


        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        private void DisplayLatencyRpc(MessengerID playerID, Time latency)
        {
            var pw = _playersByID[playerID];

            // Only the widget's latency display is updated.
            pw.DisplayLatency(latency);
        }


        /// <summary>
        /// The lobby chat box may be absent, and the game chat box is always scrolled.
        /// </summary>
        private void ScrollChatBoxesToBottom(IGuiRoot root)
        {
            _gameChatBox.ScrollToBottom();
            _lobbyChatBox?.ScrollToBottom();
        }

        /// <summary>
        /// Any setting that affects readiness unreadies all non-observer clients.
        /// </summary>
        private void OnReadySettingChanged(object sender2, EventArgs e2)
        {
            _setAllPlayersNotReadyRpc.Invoke(false);
        }

        private void OnInfoPanelSettingChanged(object sender2, EventArgs e2)
        {
            SetNeedsUpdateLobbyGameInfo();
        }

        /// <summary>
        /// Maps the observer team -5 to int.MaxValue so observers sort after every team: teams 0, 1
        /// and -5 sort as 0, 1, MaxValue.
        /// </summary>
        internal static int GetSortedTeam(int team)
        {
            if (team == -5)
            {
                return int.MaxValue;
            }

            return team;
        }

        /// <summary>
        /// A header row for one team. Refresh hides it when the mode config says the team cannot be
        /// seen, updates its name, and shows the join button only when the local player is on
        /// another team and may join this one. The button takes no input while the local player is
        /// ready, and a click asks the server to move the local player.
        /// </summary>
        private class TeamWidget : LayoutBox
        {
            private readonly GameSetupScreen _gss;

            private readonly Label _nameLbl;
            private readonly Button _joinBtn;

            private readonly int _team;

            public TeamWidget(GameSetupScreen gss, int team)
            {
                if (gss == null)
                {
                    throw new ArgumentNullException("gss");
                }

                _gss = gss;
                _team = team;

                Height = 32;

                NineSlice.Flags = NineSliceFlags.None;

                Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;

                _nameLbl = new Label();
                if (team == -5)
                {
                    _nameLbl.TextProvider = Strings.KeyString("GameSetupScreen/Observers");
                }
                else
                {
                    // The mode config may not exist yet during construction, hence the null check,
                    // which Refresh does not repeat.
                    _nameLbl.TextProvider = _gss._curModeConfigGui?.GetTeamName(team);
                }
                _nameLbl.TextRenderer.HAlignment = HAlignment.Left;
                _nameLbl.TextRenderer.FontSize = 24;
                _nameLbl.AutoSize.AutoWidthMode = AutoSizeMode.EnclosePositiveSize;
                _nameLbl.AutoSize.WidthPadding = 10;
                AddChild(_nameLbl);

                _joinBtn = new Button();
                _joinBtn.SelfActive = false;
                _joinBtn.TextProvider = Strings.KeyString("GameSetupScreen/JoinTeam");
                _joinBtn.AutoSize.AutoWidthMode = AutoSizeMode.EnclosePositiveSize;
                _joinBtn.AutoSize.WidthPadding = 20;
                _joinBtn.Clicked += OnJoinClicked;
                AddChild(_joinBtn);

                WidgetRules.AddWidgetLocationTweens(this);
            }

            public void Refresh()
            {
                SelfActive = _gss._curModeConfigGui.CanSeeTeam(_team);

                if (_team != -5)
                {
                    _nameLbl.TextProvider = _gss._curModeConfigGui.GetTeamName(_team);
                }

                if(_gss._playersByID.TryGetValue(GameApp.Messenger.UniqueID, out var pw))
                {
                    _joinBtn.SelfActive = pw.Team != _team && _gss._curModeConfigGui.CanPlayerJoinTeam(pw, _team, _gss._isHost);
                    _joinBtn.SelfInputActive = !pw.IsReady;
                }
            }

            private void OnJoinClicked(object sender, EventArgs e)
            {
                _gss._requestJoinTeamRpc.Invoke(_team, RpcReceivers.Server);
            }
        }


        private partial class PlayerWidget : LayoutBox, IPlayerInfo, IDisposable
        {
            private readonly GameSetupScreen _gss;

            private readonly Label _nameLbl;
            private readonly Label _readyLbl;
            private readonly Label _fundsLbl;
            private readonly Image _latencyImg;

            /// <summary>
            /// Backing fields for the widget's name, team and AI type properties.
            /// </summary>
            private string p_playerName;
            private int p_team;
            private ID<ShipAIRules>? p_aiType;

            private readonly Dictionary<int, MenuToggleItem> _teamToggles;
            private readonly MenuSeparator _teamToggleSeparator;

            private readonly DropList _aiDropList;


            public event EventHandler<EventArgs> TeamChanged;


            public MessengerID PlayerID { get; }
            public string UniquePlayerKey { get; }
            public bool IsHostPlayer { get; }
            public bool IsLocalPlayer { get; }
            /// <summary>
            /// When true, the nullable analysis treats _aiDropList as non-null.
            /// </summary>
            [MemberNotNullWhen(true, nameof(_aiDropList))]
            public bool IsAIPlayer { get; }
            /// <summary>
            /// Human players other than the host. When true, the latency image and ready label are
            /// treated as non-null, since only these players show them.
            /// </summary>
            [MemberNotNullWhen(true, nameof(_latencyImg), nameof(_readyLbl))]
            public bool IsClientPlayer => !IsHostPlayer && !IsAIPlayer;

            /// <summary>
            /// Backing field for the ready state that SetReadyRpc and SetAllPlayersNotReadyRpc
            /// write.
            /// </summary>
            private bool p_isReady;

        }
    }
}
