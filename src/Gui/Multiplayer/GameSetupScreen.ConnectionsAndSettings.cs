/*
 * Runs the multiplayer game setup screen's networking and mode-settings side. On the host it
 * screens each incoming join request, replays the current lobby state to an accepted joiner, and
 * then announces the new player to everyone. On both host and client it reacts to connections
 * closing. It swaps the mode config GUI when the game mode changes and keeps player widgets in
 * line with that GUI's setting events. It also builds the player list and runs the launch flow
 * that replaces this screen with a GameRoot. _startingGame and _startedGame are shared between the
 * join, leave and launch paths and decide whether joins are refused and whether removals are
 * deferred.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Events;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Timing;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Application;
using Steamworks;
using KeyCombo = Halfling.Input.KeyCombo;
using Garvetix.Ships;

namespace Garvetix.Gui.Multiplayer
{
	partial class GameSetupScreen
	{
		/// <summary>
		/// Checks run in a fixed order and the first failure denies: unreadable message, version,
		/// bans, mods, rules hash, closed lobby, attempt limit, password, capacity, duplicate ID.
		/// The attempt limit is checked before the password, so a locked-out key is refused without
		/// comparing. With the &gt; 5 test, a key that already has five failures still gets its
		/// password compared. A sixth wrong guess raises the count to 6, and every later request
		/// from that key is refused until an accepted join removes the count.
		/// </summary>
		private void OnJoinRequested(object sender, ConnectionRequestedEventArgs e)
		{
			// Each denial carries the reason followed by the host's MP game version. The buffer is
			// sent inside the using scope and released right after.
			void Deny(GameJoinDenyReason reason)
			{
				using var denyData = MessageData.Alloc();
				var writer = denyData.GetWriter();
				App.BinarySerializer.Write(writer, reason);
				writer.Write(Versions.MPGameVersion);
				e.Deny(denyData);
			}

			GameJoinRequestMessage joinMsg;

			try
			{
				// Any exception while reading the request is reported to the sender as a version
				// mismatch.
				joinMsg = App.BinarySerializer.Read<GameJoinRequestMessage>(e.Message.Data.GetReader());
			}
			catch
			{
				Deny(GameJoinDenyReason.VersionIncompatible);
				return;
			}

			string uniquePlayerKey = e.Message.SenderEP.GetUniquePlayerKey();

			if (joinMsg.GameVersion != Versions.MPGameVersion)
			{
				Deny(GameJoinDenyReason.VersionIncompatible);
				return;
			}

			if (Settings.BannedPlayers.Contains(uniquePlayerKey) ||
				GlobalBanMuteListManager.IsPlayerBanned(uniquePlayerKey))
			{
				Deny(GameJoinDenyReason.Banned);
				return;
			}
			if (!joinMsg.Mods.SetEquals(GameApp.Assets.LoadedGameplayMods))
			{
				Deny(GameJoinDenyReason.ModsIncompatible);
				return;
			}
			if (joinMsg.RulesHash != GameApp.Rules.RulesHash)
			{
				Deny(GameJoinDenyReason.DataIncompatible);
				return;
			}

			// The lobby counts as closed while the close button is selected, while a game is
			// starting or has started, or while the host countdown runs.
			if (_closeBtn.IsSelected
				|| _startedGame || _startingGame
				|| _hostCountdown.HasValue)
			{
				Deny(GameJoinDenyReason.GameClosed);
				return;
			}
			if (_failedPasswordAttempts.GetCount(uniquePlayerKey) > 5)
			{
				Deny(GameJoinDenyReason.TooManyPasswordAttempts);
				return;
			}
			if (joinMsg.Password != _password.Text)
			{
				_failedPasswordAttempts.AddCount(uniquePlayerKey, 1);
				Deny(GameJoinDenyReason.IncorrectPassword);
				return;
			}
			// _playersByID holds AI players as well, so they take up slots toward MaxPlayers.
			if (_playersByID.Count >= _curModeConfigGui.MaxPlayers)
			{
				Deny(GameJoinDenyReason.GameFull);
				return;
			}
			if (_playersByID.ContainsKey(e.Connection.TargetID)) // deal with duplicate connection
			{
				Deny(GameJoinDenyReason.Unknown);
				return;
			}

			// After accepting, the replay goes only to the joiner. It receives the game name, then
			// the mode's initial state, then every existing player with their filled ship slots.
			e.Accept();
			_connections.Add(e.Connection);
			_combiner.Add(e.Connection);
			_failedPasswordAttempts.Remove(uniquePlayerKey);

			_setGameNameRpc.Invoke(_gameName.Text, RpcReceivers.Single(e.Connection.TargetID)); // send this first so the client sees it first

			_onSendingInitGameState?.Invoke(e.Connection.TargetID);
			_curModeConfigGui.SendInitialGameState(e.Connection.TargetID);
			
			foreach (var (teamIndex, teamPlayers) in _playersByTeam)
			{
				foreach (PlayerWidget player in teamPlayers)
				{
					_addPlayerRpc.Invoke(player.PlayerID, player.UniquePlayerKey ?? "", player.PlayerName,
						teamIndex, player.IsAIPlayer,
						RpcReceivers.Single(e.Connection.TargetID));
					// i is the slot index, so empty slots are skipped but filled ships keep their
					// positions on the joiner's side.
					for (int i = 0; i < player.Ships.Children.Count; i++)
					{
						ShipButton shipButton = player.Ships.Children[i];
						if (shipButton.HasShip)
						{
							_setShipRpc.Invoke(player.PlayerID, i,
								shipButton.IconData!, shipButton.ShipName!, shipButton.ShipCost, shipButton.ShipKey!.Value,
								RpcReceivers.Single(e.Connection.TargetID));
						}
					}
				}
			}

			int teamNum = _curModeConfigGui.GetNewPlayerTeam();
			// Only this call has no single-receiver argument, so the new player reaches the host
			// and all clients, including the joiner, which now has the earlier state.
			_addPlayerRpc.Invoke(e.Connection.TargetID, e.Message.SenderEP.GetUniquePlayerKey(), joinMsg.PlayerName, teamNum, false); // send to everyone (including joiner)
			_setAllPlayersNotReadyRpc.Invoke(false); // recursive -- send to host + everyone

			SetNeedsUpdateLobbyGameInfo();

			if (!App.Window.IsFocused)
			{
				App.Window.FlashNotif();
			}
		}

		/// <summary>
		/// Maps the close cause to a leave cause. Any cause other than booted, left or disconnected
		/// throws.
		/// </summary>
		private void OnClientLeft(object sender, ConnectionClosedEventArgs<RemoteConnection> e)
		{
			_combiner.Remove(e.Connection);

			var leaveCause = e.Cause switch
			{
				DisconnectionCause.UserBooted => PlayerLeaveCause.Kicked,
				DisconnectionCause.UserLeft => PlayerLeaveCause.Left,
				DisconnectionCause.Disconnected => PlayerLeaveCause.Disconnected,
				_ => throw new ArgumentOutOfRangeException()
			};
			if (_startedGame) // connection closed the second clients are pushed onto GameRoot
			{
				// The ID and cause are queued so the player can be removed once clients are on the
				// GameRoot, instead of changing the lobby now.
				_removePlayersWhenPushed.Add((e.Connection.TargetID, leaveCause));
			}
			else
			{
				_removePlayerRpc.Invoke(e.Connection.TargetID, leaveCause, true);
			}

			// Any leave resets every player's ready state, so players must confirm again with the
			// new roster.
			_setAllPlayersNotReadyRpc.Invoke(false);

			SetNeedsUpdateLobbyGameInfo();
		}

		/// <summary>
		/// Runs on a client when its connection to the host closes.
		/// </summary>
		private void OnHostLeft(object sender, ConnectionClosedEventArgs<RemoteConnection> e)
		{
			if (!App.Director.States.Contains(this))
				return; // self-disconnection (we closed this screen)

			// Being kicked produces no action here.
			if (e.Cause == DisconnectionCause.UserBooted)
				return;

			// A deliberate host leave carries a serialized reason in the close message. A dropped
			// connection uses ConnectionLost.
			HostDisconnectReason disconnectReason = e.Cause switch
			{
				DisconnectionCause.UserLeft => App.BinarySerializer.Read<HostDisconnectReason>(e.Message.Data.GetReader()),
				DisconnectionCause.Disconnected => HostDisconnectReason.ConnectionLost,
				_ => throw new ArgumentOutOfRangeException()
			};

			// Pops this screen and anything above it, then opens a lobby screen that keeps the
			// lobby chat messages. The dialog text key is built from the enum name, e.g.
			// ConnectionLost gives "GameSetupScreen/HostDisconnectReason/ConnectionLost".
			App.Director.PopStatesUntil(this, includeLast: true);
			App.Director.PushState(LobbyScreen.CreateDefault(Background, _lobbyChatBox?.Messages));
			OneButtonDialog.Show(Strings.GetText($"GameSetupScreen/HostDisconnectReason/{disconnectReason.ToString()}"));
		}


		private void OnGameModeChanged(object sender, ValueChangedEventArgs<string?> e)
		{
			// True only when an earlier mode GUI is being replaced, so the host's after-change RPC
			// fires on real changes and not on the first setup.
			bool removedModeHistory = _curModeConfigGui != null;

			if (_curModeConfigGui != null)
			{
				// Eleven handlers are removed here and the same eleven are added below. Both lists
				// must stay matched, or the disposed GUI would keep calling into this screen.
				_curModeConfigGui.ReadySettingChanged -= OnReadySettingChanged;
				_curModeConfigGui.InfoPanelSettingChanged -= OnInfoPanelSettingChanged;
				_curModeConfigGui.MaxPlayersChanged -= OnMaxPlayersChanged;
				_curModeConfigGui.MaxShipsChanged -= OnMaxShipsChanged;
				_curModeConfigGui.PlayerFundsChanged -= OnPlayerFundsChanged;
				_curModeConfigGui.ShipValueRangeChanged -= OnShipValueRangeChanged;
				_curModeConfigGui.ShipPreviewChanged -= OnShipPreviewChanged;
				_curModeConfigGui.ShipAssignabilityChanged -= OnShipAssignabilityChanged;
				_curModeConfigGui.TeamsChanged -= OnTeamsChanged;
				_curModeConfigGui.TeamJoinabilityChanged -= OnTeamJoinabilityChanged;
				_curModeConfigGui.ShipLegalityChanged -= OnShipLegalityChanged;
				_optionsBox.Children.Remove(_curModeConfigGui);
				_curModeConfigGui.Dispose();
			}

			// A null mode ID selects UnsetMPModeConfigGui.
			Type modeGuiType = e.NewValue != null ?
				MPModes.ModesByID[e.NewValue].ConfigGuiType :
				typeof(UnsetMPModeConfigGui);

			// The GUI is built while a DataStack frame for the RPC reflector's manager is pushed.
			// Every config GUI type needs a constructor taking this screen as its only argument.
			using (DataStack.PushStackFrame(_rpcReflector.Manager))
			{
				_curModeConfigGui = (MPModeConfigGui)Activator.CreateInstance(modeGuiType, this)!;
			}
			_optionsBox.AddChild(_curModeConfigGui);
			if (e.NewValue != null)
			{
				_modeIcon.Sprite.CopySpriteFrom(_curModeConfigGui.Icon);
				var modeInfo = MPModes.ModesByID[e.NewValue];
				// The tooltip text is built by a function, with the name bolded and XML-escaped,
				// followed by the description.
				_modeIcon.ToolTips.TextProvider = new ReloadableFuncString(() => $"<b>{modeInfo.Metadata.NameKey.Text.EscapeForXml()}</b>\n{modeInfo.Metadata.DescriptionKey}");
			}

			_curModeConfigGui.ReadySettingChanged += OnReadySettingChanged;
			_curModeConfigGui.InfoPanelSettingChanged += OnInfoPanelSettingChanged;
			_curModeConfigGui.MaxPlayersChanged += OnMaxPlayersChanged;
			_curModeConfigGui.MaxShipsChanged += OnMaxShipsChanged;
			_curModeConfigGui.PlayerFundsChanged += OnPlayerFundsChanged;
			_curModeConfigGui.ShipValueRangeChanged += OnShipValueRangeChanged;
			_curModeConfigGui.ShipPreviewChanged += OnShipPreviewChanged;
			_curModeConfigGui.ShipAssignabilityChanged += OnShipAssignabilityChanged;
			_curModeConfigGui.TeamsChanged += OnTeamsChanged;
			_curModeConfigGui.TeamJoinabilityChanged += OnTeamJoinabilityChanged;
			_curModeConfigGui.ShipLegalityChanged += OnShipLegalityChanged;


			// remove ai players if they aren't allowed
			if (!_curModeConfigGui.AllowAIPlayers)
			{
				// IDs are collected first so _playersByID is not changed while it is being
				// enumerated.
				var playersToRemove = new List<MessengerID>();
				foreach (PlayerWidget player in _playersByID.Values)
				{
					if (player.IsAIPlayer)
						playersToRemove.Add(player.PlayerID);
				}
				foreach (MessengerID aiPlayerID in playersToRemove)
				{
					RemovePlayerRpc(aiPlayerID, PlayerLeaveCause.Left, false);
				}
			}

			if (removedModeHistory && _isHost)
			{
				_onAfterGameModeChangedRpc.Invoke();
			}

			SetNeedsUpdateLobbyGameInfo();
		}

		private void OnMaxPlayersChanged(object sender, EventArgs e) // happens when max players setting changes
		{
			RefreshPlayerCount();
			SetNeedsUpdateLobbyGameInfo();
		}

		/// <summary>
		/// Each player widget rereads the new ship limit.
		/// </summary>
		private void OnMaxShipsChanged(object sender, EventArgs e)
		{
			foreach (PlayerWidget player in _playersByID.Values)
			{
				player.RefreshMaxShips();
			}
		}

		private void OnPlayerFundsChanged(object sender, EventArgs e)
		{
			foreach (PlayerWidget player in _playersByID.Values)
			{
				player.RefreshFundsLabel();
			}

			RefreshReadyLaunchButtons();
		}

		/// <summary>
		/// Slots are visited from last to first. A ship is removed when its cost falls outside the
		/// inclusive range, e.g. range 100–500 removes a 600 ship and keeps a 500 one.
		/// </summary>
		private void OnShipValueRangeChanged(object sender, EventArgs e)
		{
			// might make some ships illegal
			foreach (PlayerWidget player in _playersByID.Values)
			{
				for (int i = player.Ships.Children.Count - 1; i >= 0; i--)
				{
					var shipButton = player.Ships.Children[i];
					if (shipButton.HasShip)
					{
						Range<int> shipValues = _curModeConfigGui.GetShipValueRange(player, i);
						if (shipButton.ShipCost < shipValues.Min || shipButton.ShipCost > shipValues.Max)
						{
							// Called directly as a local method, unlike the host-only
							// _removeShipRpc.Invoke used for illegal ships below.
							RemoveShipRpc(player.PlayerID, i);
						}
					}
				}
			}

			RefreshReadyLaunchButtons();
		}

		private void OnShipPreviewChanged(object sender, EventArgs e) // happens when show ship previews setting changes
		{
			foreach (PlayerWidget player in _playersByID.Values)
			{
				player.RefreshPreviewShips();
			}
		}

		private void OnShipAssignabilityChanged(object sender, EventArgs e)
		{
			foreach (PlayerWidget player in _playersByID.Values)
			{
				player.RefreshPreviewShips();
				player.RefreshAssignableShips();
			}
		}

		private void OnTeamJoinabilityChanged(object sender, EventArgs e)
		{
			RefreshTeamWidgets();
		}

		private void OnTeamsChanged(object sender, EventArgs e) // happens when when max players changes
		{
			// Only the host moves players whose team became invalid, by sending each a fresh team
			// from GetNewPlayerTeam. Every peer then refreshes its widgets.
			if (_isHost)
			{
				foreach (PlayerWidget player in _playersByID.Values)
				{
					if (!_curModeConfigGui.IsCurrentTeamValid(player))
					{
						_setTeamRpc.Invoke(player.PlayerID, _curModeConfigGui.GetNewPlayerTeam());
					}
				}
			}

			RefreshTeamWidgets();
			RefreshReadyLaunchButtons();

			foreach (PlayerWidget player in _playersByID.Values)
			{
				player.RefreshPreviewShips();
				player.RefreshAssignableShips(); // because someone may have joined/left a team
				player.RefreshFundsLabel();
			}
		}

		/// <summary>
		/// Host only: any filled slot whose loaded ship the mode rejects is cleared through the
		/// RPC, which reaches every peer.
		/// </summary>
		private void OnShipLegalityChanged(object sender, EventArgs e)
		{
			if (_isHost)
			{
				foreach (PlayerWidget player in _playersByID.Values)
				{
					for (int i = player.Ships.Children.Count - 1; i >= 0; i--)
					{
						ShipButton shipButton = player.Ships.Children[i];
						if (shipButton.HasShip && !_curModeConfigGui.IsShipLegal(player, i, shipButton.LoadedShip))
						{
							_removeShipRpc.Invoke(player.PlayerID, i);
						}
					}
				}
			}
		}

		/// <summary>
		/// Turns off input to the lobby chat box once the lobby connection drops.
		/// </summary>
		private void OnLobbyDisconnected(object sender, EventArgs e)
		{
			if (_lobbyChatBox != null)
				_lobbyChatBox.SelfInputActive = false;
		}


		/// <summary>
		/// Example: children [Team0, P1, P2, Team1] with team 0 start at index 1, skip P1 and P2,
		/// and return 3. For the last team the loop ends at Children.Count, which appends.
		/// </summary>
		private int GetTeamInsertIndex(int team)
		{
			int index = _playersBox.Children.IndexOf(_teamWidgets[team]) + 1; // directly after team widget (by default)
			while (index < _playersBox.Children.Count && _playersBox.Children[index] is not TeamWidget)
				index++; // but if there are players on the team, go after them
			return index;
		}

		private void RefreshTeamWidgets()
		{
			foreach (TeamWidget teamWidget in _teamWidgets.Values)
			{
				teamWidget.Refresh();
			}
			foreach (PlayerWidget player in _playersByID.Values)
			{
				player.RefreshTeamToggles();
			}
		}

		private void RefreshPlayerCount()
		{
			// Also updates the host's AI button: it shows only when the mode allows AI players and
			// works only while below capacity.
			_playersLbl.Text = Strings.FormatText("GameSetupScreen/PlayersFmt", _playersByID.Count, _curModeConfigGui.MaxPlayers);

			if (_isHost)
			{
				_addAIBtn.SelfActive = _curModeConfigGui.AllowAIPlayers;
				_addAIBtn.SelfInputActive = _playersByID.Count < _curModeConfigGui.MaxPlayers;
			}
			SetNeedsUpdateLobbyGameInfo();
		}


		/// <summary>
		/// Teams are ordered by GetSortedTeam, and players keep their order within each team. An AI
		/// player is left out when AI players are excluded or it cannot ready.
		/// </summary>
		private List<MPPlayerInit> GetMPPlayerInitList(bool includeAIPlayers)
		{
			var result = new List<MPPlayerInit>();

			foreach ((int team, List<PlayerWidget> teamPlayers) in _playersByTeam.OrderBy(kvp => GetSortedTeam(kvp.Key)))
			{
				foreach (PlayerWidget playerWidget in teamPlayers)
				{
					if (playerWidget.IsAIPlayer && (!includeAIPlayers || !playerWidget.CanReady))
						continue;

					// A player who cannot ready is placed on the team the mode gives through
					// GetNotReadyTeam.
					int notReadyTeam = playerWidget.CanReady ? team : _curModeConfigGui.GetNotReadyTeam(playerWidget);

					var player = new MPPlayerInit(
						playerWidget.PlayerID,
						playerWidget.UniquePlayerKey, // = null for AI players
						playerWidget.PlayerName,
						notReadyTeam,
						isHuman: !playerWidget.IsAIPlayer,
						isHost: playerWidget.IsHostPlayer,
						isAIPlayer: playerWidget.IsAIPlayer,
						aiType: playerWidget.IsAIPlayer ? playerWidget.AIType! : null);

					// Ships are taken in slot order up to the mode's per-player limit. For
					// example, a limit of 3 with five filled slots keeps the first three.
					if (notReadyTeam != -5 && playerWidget.CanReady)
					{
						foreach (ShipButton shipButton in playerWidget.Ships.Children)
						{
							if (shipButton.HasShip && player.Ships.Count < _curModeConfigGui.GetMaxShipsForPlayer(playerWidget))
							{
								player.Ships.Add(new MPShipInit(shipButton.ShipData!, shipButton.IconData!, shipButton.ShipName!, shipButton.ShipCost));
							}
						}
					}

					result.Add(player);
				}
			}

			return result;
		}

		/// <summary>
		/// Polls once per UntilInput await until no ship loads are in progress.
		/// </summary>
		private async Task WaitForShipLoads()
		{
			while (_shipLoadsInProgress > 0)
			{
				await UntilInput();
			}
		}

		/// <summary>
		/// async void lets the RPC return before the launch flow finishes. A second call while one
		/// is still running throws.
		/// </summary>
		[Rpc(Accessibility = RpcAccessibility.ClientAndHost)]
		async void LaunchGameRpc() // don't wait for server to process start game command before continuing
		{
			if (_startingGame)
			{
				throw new Exception("Already starting game.");
			}
			_startingGame = true;

			GameRoot gameRoot;

			// Channels 5 and 6 stay open for the whole launch flow and close when the using block
			// exits, on both success and a null result.
			using (IChannel rpcChannel = _splitter.OpenChannel(5))
			using (IChannel streamChannel = _splitter.OpenChannel(6))
			{
				if (_isHost)
				{
					var playerInits = GetMPPlayerInitList(true);
					// The host builds the game init from every player, including AI players, plus
					// a random 64-bit value.
					GameInit gameInit = _curModeConfigGui.CreateMPGameInit(playerInits, App.Rand.UInt64());

					gameRoot = await GameLaunchFlow.StartHostLaunchFlow(_connections, _lobbyProvider, rpcChannel, streamChannel, gameInit, this, recordInputs: true);
					// A null root means the launch flow did not produce a game, and this screen
					// stays as it is, ready to start again.
					if (gameRoot == null)
					{
						_startingGame = false;
						return;
					}
				}
				else
				{
					gameRoot = await GameLaunchFlow.StartClientLaunchFlow(_connections, rpcChannel, streamChannel, this, recordInputs: true);
					if (gameRoot == null)
					{
						_startingGame = false;
						return;
					}
				}
			}

			// Setting _startedGame makes later client leaves queue their removal instead of
			// sending it. The screen is then replaced by the game root.
			_combiner.Clear(); // we can get rid of this before rpc messenger
			_startedGame = true;
			App.Director.PopStatesUntil(this, includeLast: true);
			App.Director.PushState(gameRoot);

			((BaseMPManager)gameRoot.NetManager).ChatBox.PendingText = _gameChatBox.PendingText;
			_gameChatBox.PendingText = "";
		}

		/// <summary>
		/// A value shows the formatted count and plays the countdown beep each time. Null hides the
		/// label.
		/// </summary>
		[Rpc(Accessibility = RpcAccessibility.ClientAndHost)]
		void SetCountdownRpc(int? seconds)
		{
			if (seconds.HasValue)
			{
				_countdownLbl.SelfActive = true;
				_countdownLbl.Text = Strings.FormatText("GameSetupScreen/CountdownFmt", seconds.Value);
				App.Audio.Play(GameApp.Rules.Menus.CountdownBeepSound, AudioGroups.Interface);
			}
			else
			{
				_countdownLbl.SelfActive = false;
			}
		}
	}
}
