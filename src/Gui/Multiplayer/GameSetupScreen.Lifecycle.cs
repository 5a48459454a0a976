/*
 * Runs the lifecycle of the multiplayer game setup screen. This covers hooking lobby and network
 * events when the screen is pushed, unhooking them when it is popped, per-frame host work,
 * disposal and the button handlers. The host drives shared settings through host-only RPCs
 * registered by the sync helpers. It also replays current values to one joining player through
 * _onSendingInitGameState. Host-only state such as the launch countdown and the published lobby
 * game info advances in Update. Dispose must be called exactly once: the finalizer throws if it
 * never was, and a second call throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DialogResult = System.Windows.Forms.DialogResult;
using FileDialog = System.Windows.Forms.FileDialog;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Events;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Timing;
using Halfling.Application;
using Garvetix.Modes;
using Garvetix.Multiplayer;
using Garvetix.Localization;
using Garvetix.Input;
using Garvetix.Gui.SettingsConfig;
using static Garvetix.Modes.MPModeConfigGui;
using Rectangle = Halfling.Geometry.Rect;

namespace Garvetix.Gui.Multiplayer;

internal partial class GameSetupScreen : GuiRoot, IGameInfo
{
	/// <summary>
	/// Dispose suppresses finalization, so reaching this finalizer means the screen was collected
	/// without Dispose being called.
	/// </summary>
	~GameSetupScreen()
	{
		throw new Exception($"{nameof(GameSetupScreen)}.Dispose() not called.");
	}
	public void Dispose()
	{
		if (_disposed)
			throw new ObjectDisposedException($"{nameof(GameSetupScreen)} is already disposed.");
		// Suppressing finalization first keeps the finalizer's exception from firing once disposal
		// has started.
		GC.SuppressFinalize(this);
		_curModeConfigGui.Dispose();
		Settings.PlayerNameOverrideChanged -= OnLocalPlayerNameChanged;
		foreach (var player in _playersByID.Values)
			player.Dispose();
		// Disposing the match results state is left to the callback stored by SetMatchResults;
		// nothing happens when none was given.
		_disposeMatchResults?.Invoke();
		// The host subscribed OnClientLeft and a client subscribed OnHostLeft, so the handler
		// removed depends on the role.
		if (_isHost)
			_connections.ConnectionRemoved -= OnClientLeft;
		else
			_connections.ConnectionRemoved -= OnHostLeft;
		_disposed = true;
	}
	/// <summary>
	/// The match results button is shown only when results exist; the dispose callback is kept for
	/// Dispose to invoke.
	/// </summary>
	public void SetMatchResults(IAppState? matchResults, Action? disposeMatchResults)
	{
		_matchResults = matchResults;
		_matchResultsBtn.SelfActive = matchResults != null;
		_disposeMatchResults = disposeMatchResults;
	}
	/// <summary>
	/// Builds the snapshot the host publishes to the lobby. The mode GUI fills the custom settings
	/// as name/index pairs and outputs the value passed as officialRuleset. The game counts as in
	/// progress from the moment launching starts, and hasPassword is true for any non-empty
	/// password text.
	/// </summary>
	public LobbyGameInfo CreateLobbyGameInfo()
	{
		var customModeSettings = new List<(string name, int index)>();
		_curModeConfigGui.GetModeSettingsForLobbyGameUpdate(customModeSettings, out var customModePlayerLimit);
		return new(
			gameName: TextUtils.SanitizeMPGameName(_gameName.Text),
			hostName: GameApp.Instance.GetLocalPlayerName(),
			curPlayers: _playersByID.Count,
			maxPlayers: _curModeConfigGui.MaxPlayers,
			mode: _gameMode.Value,
			officialRuleset: customModePlayerLimit,
			modeSettings: customModeSettings,
			gameVersion: Versions.MPGameVersion,
			rulesHash: GameApp.Rules.RulesHash,
			mods: new HashSet<ModData>(GameApp.Assets.LoadedGameplayMods),
			isClosed: _closeBtn.IsSelected,
			isInProgress: _startingGame || _startedGame,
			timeRemaining: null,
			currentRound: null,
			maxTotalRounds: null,
			hasPassword: _password.Text != "");
	}

	#region IGameInfo implementation
	event EventHandler<PlayerEventArgs>? IGameInfo.PlayerAdded { add => e_playerAdded += value; remove => e_playerAdded -= value; }
	event EventHandler<PlayerEventArgs>? IGameInfo.PlayerRemoved { add => e_playerRemoved += value; remove => e_playerRemoved -= value; }
	bool IGameInfo.IsHost => _isHost;
	bool IGameInfo.IsPrototype => false;
	RpcManager IGameInfo.RpcManager => _rpcReflector.Manager;
	IPlayerInfo? IGameInfo.LocalPlayer
	{
		get
		{
			// Returns null until the local messenger's ID has been added as a player.
			_playersByID.TryGetValue(GameApp.Messenger.UniqueID, out var p);
			return p;
		}
	}
	IEnumerable<IPlayerInfo> IGameInfo.Players => _playersByID.Values;
	#endregion

	#region Utilities

	/// <summary>
	/// Builds a labelled drop list over values and returns a Wrapper holding the selected value.
	/// Only the host can interact with it. Clients receive the selection through a host-only RPC
	/// registered under syncName, carrying the child index rather than the value. On the host, a
	/// saved preference index replaces defaultValue when it is in range and enabled. For example, a
	/// saved 5 with three values is ignored.
	/// </summary>
	private Wrapper<TValue> CreateSyncedDropList<TValue>(
		ScrollBox parent,
		KeyString name,
		KeyString tooltip,
		IList<TValue> values,
		TValue defaultValue,
		Func<TValue, ITextProvider> getValueName,
		Func<TValue, ITextProvider> getValueToolTip,
		string syncName,
		Func<TValue, bool>? isValueEnabled = null,
		bool unreadyObservers = true,
		EventHandler<ValueChangedEventArgs<TValue>>? onValueChanged = null,
		KeyString? inputDisabledText = null
	)
	{
		// The preference key and the RPC name both come from syncName, so each synced list needs a
		// distinct name.
		var prefKey = $"Multiplayer.{syncName}";
		if (_isHost)
		{
			if (Halfling.App.Preferences.ContainsKey(prefKey))
			{
				var prefValue = Halfling.App.Preferences.Get<int>(prefKey);
				if (prefValue >= 0 && prefValue < values.Count)
				{
					if (isValueEnabled == null || isValueEnabled(values[prefValue]))
					{
						defaultValue = values[prefValue];
					}
				}
			}
		}

		var box = new SimpleBox
		{
			Height = 32,
			NineSlice = { Flags = 0 },
			ToolTips = { TextProvider = tooltip }
		};
		parent.AddChild(box);

		var label = new Label { TextProvider = name };
		label.PercentileRect = new(0, 0, 50, 100);
		box.AddChild(label);

		var dropList = new DropList<ListItem>
		{
			SelfInputActive = _isHost,
			PercentileRect = new(50, 0, 50, 100)
		};
		// Copying the normal renderer keeps the text looking the same when input is disabled, as
		// it is on clients.
		dropList.StateDisabledTextRenderer.CopySettingsFrom(dropList.StateNormalTextRenderer);
		box.AddChild(dropList);

		// One ListItem per value; values rejected by isValueEnabled are input-disabled and show
		// inputDisabledText as their tooltip.
		var binder = dropList.ListBox.Children.BindToData(
			datas: values,
			widgetCreator: value =>
			{
				var item = new ListItem
				{
					TextProvider = getValueName(value),
					ToolTips =
					{
						TextProvider = getValueToolTip(value),
						InputDisabledTextProvider = inputDisabledText
					},
					SelfInputActive = isValueEnabled?.Invoke(value) ?? true
				};
				return item;
			}
		);
		// A null default leaves nothing selected.
		if (defaultValue is not null)
			((binder.GetWidgetForData(defaultValue)) as ListItem)!.IsSelected = true;
		var ret = new Wrapper<TValue>(defaultValue);
		// Receivers select the child at the sent index and read the value back from it. This
		// relies on every peer binding the same values in the same order.
		var setSelected = _rpcReflector.Manager.RegisterRpc(
			(int index) =>
			{
				(dropList.ListBox.Children[index] as ListItem)!.IsSelected = true;
				ret.Value = binder.GetDataForWidget(dropList.SelectedWidget);
			},
			name: syncName,
			accessibility: RpcAccessibility.FromHost);

		if (_isHost)
		{
			// A host selection updates ret. Its ValueChanged handler then broadcasts the index,
			// saves it as the preference read back above, and unreadies players.
			dropList.ListBox.SelectionManager.WidgetSelected += (_, _) =>
			{
				ret.Value = binder.GetDataForWidget(dropList.SelectedWidget);
			};
			ret.ValueChanged += (_, _) =>
			{
				var curSelectedIndex = dropList.ListBox.Children.IndexOf(binder.GetWidgetForData(ret.Value));
				setSelected.Invoke(curSelectedIndex, RpcReceivers.Others);
				App.Preferences.Set(prefKey, curSelectedIndex);
				_setAllPlayersNotReadyRpc.Invoke(unreadyObservers);
			};
			// When initial state is sent to a joining player, only that player receives the
			// current selection.
			_onSendingInitGameState += playerID =>
			{
				var curSelectedIndex = dropList.ListBox.Children.IndexOf(dropList.SelectedWidget!);
				setSelected.Invoke(curSelectedIndex, RpcReceivers.Single(playerID));
			};
		}
		if (onValueChanged is not null)
			ret.ValueChanged += onValueChanged;
		return ret;
	}
	/// <summary>
	/// Same host-driven pattern as the drop list. causesUnready decides whether toggling unreadies
	/// players, and unreadyObservers is passed on to that RPC.
	/// </summary>
	private void SyncToggleButton(ToggleButton toggle, string syncName, bool causesUnready, bool unreadyObservers = true)
	{
		toggle.SelfInputActive = _isHost;
		var setSelected = _rpcReflector.Manager.RegisterRpc(
			(bool selected) =>
			{
				toggle.IsSelected = selected;
			},
			name: syncName,
			accessibility: RpcAccessibility.FromHost);

		if (_isHost)
		{
			toggle.SelectionChanged += (_, _) =>
			{
				setSelected.Invoke(toggle.IsSelected, RpcReceivers.Others);
				if (causesUnready)
					_setAllPlayersNotReadyRpc.Invoke(unreadyObservers);
			};
			_onSendingInitGameState += playerID =>
			{
				setSelected.Invoke(toggle.IsSelected, RpcReceivers.Single(playerID));
			};
		}
	}

	#endregion

	/// <summary>
	/// Resets the launch flags so a screen returning after a match can launch again.
	/// </summary>
	protected override void Pushed()
	{
		_startingGame = false;
		_startedGame = false;

		_combiner.AddRange(_connections);

		_lobbyProvider.Disconnected += OnLobbyDisconnected;
		_lobbyChatBox?.RegisterEventSubscribers();
		_lobbyPlayersBox?.RegisterEventSubscribers();
		_lobbyProvider.Enable(LobbySubscriptions.Players | LobbySubscriptions.Chat, LobbyPlayerInfo.CreateLocal(_gameName.Text));
		// Runs the disconnect handling directly when the provider is not connected after enabling.
		if (!_lobbyProvider.IsConnected)
			OnLobbyDisconnected(null, null);
		SetNeedsUpdateLobbyGameInfo();

		// Remove any players that were disconnected while pushing this screen
		if (_isHost)
		{
			// Players who left while the screen was not pushed are removed now, then the queue is
			// cleared.
			foreach (var (playerID, cause) in _removePlayersWhenPushed)
			{
				_removePlayerRpc.Invoke(playerID, cause, default(bool));
			}
			_removePlayersWhenPushed.Clear();

			// Join requests are handled only while the screen is pushed; Popped unsubscribes.
			GameApp.Messenger.ConnectionRequested += OnJoinRequested;

			// Everyone, observers included, must ready again after returning to this screen.
			_setAllPlayersNotReadyRpc.Invoke(true);
		}

		_curModeConfigGui?.OnPushed();

		// Scrolling is deferred to a pre-draw callback so the chat boxes are laid out first.
		AddOneTimePreDrawCallback(_ =>
		{
			_gameChatBox.ScrollToBottom();
			_lobbyChatBox?.ScrollToBottom();
		}, int.MaxValue);
	}

	/// <summary>
	/// Marks that the push transition completed; Popped reads this to decide whether to dispose
	/// immediately.
	/// </summary>
	protected override void PushedDelayed()
	{
		_fullyPushed = true;
	}

	protected override void Popped()
	{
		_combiner.Clear();

		if (_isHost)
		{

			GameApp.Messenger.ConnectionRequested -= OnJoinRequested;
			_lobbyProvider.SetLocalLobbyGameInfo(null);
		}
		_lobbyProvider.Disconnected -= OnLobbyDisconnected;
		_lobbyProvider.DisableAndClear(true);
		_lobbyPlayersBox?.Children.Clear();

		// Unless a game started, every connection is closed with a message carrying
		// HostDisconnectReason.Canceled; the using statement frees the message afterwards.
		if (!_startedGame)
		{
			using var msg = MessageData.Alloc(0);
			App.BinarySerializer.Write(msg.GetWriter(true), HostDisconnectReason.Canceled);
			_connections.CloseAllConnections(msg);
		}

		_gameChatBox.ScrollToBottom();
		_lobbyChatBox?.ScrollToBottom();

		// If the screen is popped before its push completed and no game started, it is disposed
		// right away. The flag is then reset for a later push.
		if (!_fullyPushed && !_startedGame)
			Dispose();
		_fullyPushed = false;
	}
	/// <summary>
	/// A screen whose game started is kept alive rather than disposed here.
	/// </summary>
	protected override void PoppedDelayed()
	{
		base.PoppedDelayed();
		if (!_startedGame)
			Dispose();
	}

	/// <summary>
	/// The lobby provider is pumped only while enabled. Latency displays are refreshed once per
	/// second of clock time.
	/// </summary>
	protected override void Update(Action updateParent)
	{
		if (_lobbyProvider.IsEnabled)
			_lobbyProvider.Update();

		if (_isHost)
		{
			// Update latency displays for everyone
			if (App.Clock.Time >= _nextLatencyUpdateTime)
			{
				UpdatePlayerLatencies();
				_nextLatencyUpdateTime = App.Clock.Time + 1;
			}

			// Update host countdown
			if (_hostCountdown != null)
			{
				// The countdown is shown in whole seconds, and the RPC is sent only when the
				// ceiling changes. For example, 2.3 minus 0.5 gives 1.8: the ceiling drops from 3
				// to 2, so 2 is sent. The launch happens at zero or when everyone is ready, but
				// waits while any ship load is in progress, leaving the countdown at 0.
				var prevCountdown = (int)Mathx.Ceiling(_hostCountdown.Value);
				_hostCountdown = Mathx.Max(_hostCountdown.Value - App.Clock.DeltaTime, 0);
				if ((_hostCountdown <= 0 || _AllPlayersReady()) && _shipLoadsInProgress == 0)
				{
					_launchGameRpc.Invoke();
					_setCountdownRpc.Invoke(null);
					SetNeedsUpdateLobbyGameInfo();
					_hostCountdown = null;
				}
				else if ((int)Mathx.Ceiling(_hostCountdown.Value) != prevCountdown)
				{
					_setCountdownRpc.Invoke((int)Mathx.Ceiling(_hostCountdown.Value));
				}

				// local function
				bool _AllPlayersReady() =>
					_playersByID.Values.All(pw => pw.IsHostPlayer || pw.IsAIPlayer || (pw.CanReady && pw.IsReady));
			}

			// The flagged lobby info is published at most once per frame, and only while the
			// provider is enabled.
			if (_needsUpdateLobbyGameInfo && _lobbyProvider.IsEnabled)
			{
				_lobbyProvider.SetLocalLobbyGameInfo(CreateLobbyGameInfo());
				_needsUpdateLobbyGameInfo = false;
			}
		}
	}

	/// <summary>
	/// Clients never publish lobby info, so only the host sets the flag.
	/// </summary>
	private void SetNeedsUpdateLobbyGameInfo()
	{
		if (!_isHost)
			return;
		_needsUpdateLobbyGameInfo = true;
	}

	private void UpdatePlayerLatencies()
	{
		foreach (var pw in _playersByID.Values)
		{
			// Each remote player's latency comes from their connection; NaN readings are skipped.
			if (!pw.IsHostPlayer && !pw.IsAIPlayer) // ignore ourself, always 0ms or NaN
			{
				var conn = _connections[pw.PlayerID];
				if (!double.IsNaN(conn.Latency))
					_displayLatencyRpc.Invoke(pw.PlayerID, (Time)conn.Latency);
			}
		}
	}

	protected override bool AlwaysUpdate() => true;

	/// <summary>
	/// The host sees a start button or a countdown button. Start shows when all players are ready
	/// or the mode disallows a countdown, and is enabled only when all are ready and the host can
	/// ready. Example: countdown allowed, one client not ready gives start hidden and countdown
	/// shown and enabled. During a countdown, only the cancel button shows. A client's ready button
	/// follows its own CanReady.
	/// </summary>
	private void RefreshReadyLaunchButtons()
	{
		if (_isHost)
		{
			if (_hostCountdown == null)
			{
				var myPW = _playersByID[GameApp.Messenger.UniqueID];
				var allPlayersIsReady = _playersByID.Values.All(pw => pw.IsHostPlayer || pw.IsAIPlayer || (pw.CanReady && pw.IsReady));
				var canUseCountdown = _curModeConfigGui.CanUseCountdown;
				var showStartButton = allPlayersIsReady || !canUseCountdown;
				_startBtn.SelfActive = showStartButton;
				_startBtn.SelfInputActive = allPlayersIsReady && myPW.CanReady;
				_startBtn.ToolTips.InputDisabledTextProvider = myPW.CanReady && !canUseCountdown ?
					Localization.Strings.KeyString("GameSetupScreen/CantStartOthersNotReadyTip") :
					Localization.Strings.KeyString("GameSetupScreen/CantStartTip");
				_countdownBtn.SelfActive = !showStartButton;
				_countdownBtn.SelfInputActive = !allPlayersIsReady && myPW.CanReady;
				_cancelCountdownBtn.SelfActive = false;
			}
			else
			{
				_startBtn.SelfActive = false;
				_countdownBtn.SelfActive = false;
				_cancelCountdownBtn.SelfActive = true;
			}
		}
		else
		{
			if (_playersByID.TryGetValue(GameApp.Messenger.UniqueID, out var pw))
				_readyBtn.SelfInputActive = pw.CanReady;
			else
				_readyBtn.SelfInputActive = false;
		}
	}

	private async void OnBackClicked(object? sender, EventArgs e)
	{
		var msgText = Localization.Strings.GetText(_isHost ? "GameSetupScreen/CancelConfirm" : "GameSetupScreen/LeaveConfirm");
		// The confirmation is skipped when the SuppressConfirmation input is set. The lobby screen
		// receives the lobby chat messages.
		if ((bool)Inputs.General.SuppressConfirmation || await TwoButtonDialog.Show(msgText) == TwoButtonDialog.DialogResponse.Yes)
		{
			App.Director.PopState(this);
			App.Director.PushState(LobbyScreen.CreateDefault(Background, _lobbyChatBox?.Messages));
		}
	}
	private void OnMatchResultsClicked(object? sender, EventArgs e)
	{
		App.Director.PushState(_matchResults!);
	}
	private void OnAddAIClicked(object? sender, EventArgs e)
	{
		// Does nothing when the player limit is reached. Random IDs are redrawn until unused, then
		// non-observers are unreadied.
		if (_playersByID.Count >= _curModeConfigGui.MaxPlayers)
			return;
		MessengerID id;
		do
		{
			id = MessengerID.NewRandom();
		} while (_playersByID.ContainsKey(id));

		_addPlayerRpc.Invoke(id, "", "", _curModeConfigGui.GetNewPlayerTeam(), true);
		_setAllPlayersNotReadyRpc.Invoke(false);
	}
	private async void OnStartClicked(object? sender, EventArgs e)
	{
		await WaitForShipLoads();
		// _startingGame is checked after the await, because a launch may have begun while waiting
		// for ship loads.
		if (_startingGame)
			return;
		if (!_curModeConfigGui.ValidateGameLaunch())
			return;
		_launchGameRpc.Invoke();
		SetNeedsUpdateLobbyGameInfo();
	}
	private void OnStartCountdownClicked(object? sender, EventArgs e)
	{
		_hostCountdown = HOST_COUNTDOWN;
		// The countdown starts at HOST_COUNTDOWN; clients receive it rounded up to whole seconds.
		var countdown = (int)Mathx.Ceiling(_hostCountdown.Value);
		_setCountdownRpc.Invoke(countdown);
		SetNeedsUpdateLobbyGameInfo();
		RefreshReadyLaunchButtons();
	}
	private void OnCancelCountdownClicked(object? sender, EventArgs e)
	{
		_hostCountdown = null;
		_setCountdownRpc.Invoke(null);
		SetNeedsUpdateLobbyGameInfo();
		RefreshReadyLaunchButtons();
	}
	private async void OnReadyClicked(object? sender, EventArgs e)
	{
		await WaitForShipLoads();
		// Readiness is a request to the server, which decides; it is sent only after ship loads
		// finish.
		_requestSetReadyRpc.Invoke(true, RpcReceivers.Server);
	}
	private void OnCancelReadyClicked(object? sender, EventArgs e)
	{
		_requestSetReadyRpc.Invoke(false, RpcReceivers.Server);
	}
	private async void OnChangeGameNameClicked(object? sender, EventArgs e)
	{
		var dlg = new TwoButtonTextEntryDialog(Localization.Strings.GetText("GameSetupScreen/ChangeGameNameMsg"), _gameName.Text);
		// The name is limited to 30 characters in the dialog and sanitized before being broadcast.
		dlg.TextEditField.MaxTextLength = 30;
		await App.Director.PushState(dlg);
		if (dlg.Response == TwoButtonTextEntryDialog.DialogResponse.Yes)
		{
			string newGameName = TextUtils.SanitizeMPGameName(dlg.Text);
			_setGameNameRpc.Invoke(newGameName);
			SetNeedsUpdateLobbyGameInfo();
		}
	}
	private void OnLoadReplayClicked(object? sender, EventArgs e)
	{
		FileDialog openFileDialog = new OpenFileDialog
		{
			Filter = "Recording files (*.rec)|*.rec",
			RestoreDirectory = true
		};

		if (openFileDialog.ShowDialog() == DialogResult.OK)
		{
			var path = openFileDialog.FileName;
			// The whole .rec file is read into memory and its bytes are sent through the replay
			// RPC.
			var bytes = File.ReadAllBytes(path);
			_startReplayRpc.Invoke(bytes);
		}
	}
	private static void OnSettingsClicked(object? sender, EventArgs e)
	{
		App.Director.PushState(new SettingsDialog(null));
	}
}
