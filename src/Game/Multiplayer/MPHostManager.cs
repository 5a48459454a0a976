/*
 * Runs the host side of a lockstep multiplayer game. Each tick it computes an input delay from
 * client latencies and bundles that delay, the queued integrity hashes and per-player latencies
 * into a HostUpdate. It broadcasts that update and then applies it locally. Input ticks from
 * clients are accepted only for the sender's own player and are relayed to everyone else. While a
 * game is on the stack, a lobby entry is published and kept current by a polling loop that stops
 * once the game is popped. Loading a save and resyncing both run a launch flow over fresh
 * channels, then end the current game and push the new one.
 */
using Garvetix.Data;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Modes.Pvp.BuildBattle;
using Garvetix.Multiplayer;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Application;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.IO;
using static Garvetix.Game.Multiplayer.MPHostManager;

namespace Garvetix.Game.Multiplayer;

class MPHostManager : BaseMPManager
{
	/// <summary>
	/// Send-only on the host: the constructor makes any incoming HostUpdate throw, since only the
	/// host produces them.
	/// </summary>
	private readonly SerializedChannel<HostUpdate> _hostUpdateChannel;
	/// <summary>
	/// Recomputed at the start of every tick and returned by GetInputTickDelay; it holds the rules
	/// minimum until the first tick runs.
	/// </summary>
	private int _inputTickDelay;
	private int _lastIntegrityHash;
	private readonly ILobbyProvider? _lobbyProvider;
	private LobbyGameInfo? _lobbyGameInfo;

	#region Local members


	public override bool AllowAbortGame => true;
	public override string QuitGameText => Strings.GetText("GameMenu/ConfirmQuitHost");
	public override bool IsHost => true;
	public override int LastIntegrityHash => _lastIntegrityHash;


	public override bool AllowLoadGame => true;


	/// <summary>
	/// Filled by CheckGameSyncImpl between ticks, sent in the next HostUpdate and cleared right
	/// after.
	/// </summary>
	private readonly List<IntegrityHash> _queuedIntegrityHashes = new();

	public MPHostManager(GameSetupScreen gameSetupScreen, ILobbyProvider? lobbyProvider, GameRoot game, ConnectionSet<RemoteConnection> connections, MPNetworkSetupInfo setupInfo, bool isResync, bool recordInputs)
		: base(gameSetupScreen, game, connections, setupInfo, true, isResync, recordInputs)
	{
		_inputTickDelay = Rules.MinInputTickDelay;

		_hostUpdateChannel = new SerializedChannel<HostUpdate>(_splitter.OpenChannel(BaseMPManager.ChannelID.HostUpdate), _serializer);
		_hostUpdateChannel.MessageReceived += static (_, _) => throw new InvalidOperationException("Received HostUpdate message from a client!");

		_lobbyProvider = lobbyProvider;
	}

	public void ReturnToGameSetupScreen(bool showMessageOnHost = false, bool showMessageOnClient = false)
	{
		// Clients receive their own flag first; the host then runs the same RPC on itself with its
		// own flag.
		_returnToGameSetupRpc.Invoke(showMessageOnClient, RpcReceivers.Clients);
		_returnToGameSetupRpc.Invoke(showMessageOnHost, RpcReceivers.Server);
	}

	public override void Update()
	{
		base.Update();

		if (_lobbyProvider?.IsEnabled == true)
		{
			_lobbyProvider.Update();
		}
	}

	public void KickPlayer(MessengerID playerID)
	{
		// Unknown IDs are ignored, so kicking a player who has already gone does nothing.
		if (!_connections.Contains(playerID))
		{
			return;
		}

		using var buffer = MessageData.Alloc(0);
		// The close payload carries the Kicked reason, serialized with the manager's serializer.
		_serializer.Write(buffer.GetWriter(true), GameEndReason.Kicked);

		_connections.CloseConnection(playerID, buffer);
	}

	public override void Abort()
	{
		ReturnToGameSetupScreen(showMessageOnHost: false, showMessageOnClient: true);
	}
	public override async void LoadGame(string filepath)
	{
		// Only ask for a vote if there is another human player in the game
		if (Game.HumanPlayerCount > 1)
		{
			CommandID voteID = AllocLocalVoteID();

			string saveName = GameRoot.GetNameFromFilename(filepath);

			_onLoadGameVoteRpc.Invoke(voteID, saveName, RpcReceivers.Clients);
			// Awaits the host's own vote window; clients were told about the same vote ID just
			// before.
			bool passed = await ShowLoadGameVoteGui(voteID, saveName);

			if (!passed)
			{
				return;
			}
		}

		// Reached directly when there is a single human, or otherwise only after the vote passes.
		var stateData = File.ReadAllBytes(filepath);
		var init = new LoadGameInit(Game.Mode.Init.MPPlayers, stateData);

		// Send an RPC to cancel all outstanding clients' network listeners,
		// so that they can then connect to the new host properly
		_onLoadGameStartRpc.Invoke(RpcReceivers.Clients);

		using var rpcChannel = _splitter.OpenChannel(BaseMPManager.ChannelID.GameLaunchSeterMessage);
		using var streamChannel = _splitter.OpenChannel(BaseMPManager.ChannelID.StreamMessage);

		var newGame = await GameLaunchFlow.StartHostLaunchFlow(
			_connections, _lobbyProvider, rpcChannel, streamChannel, init, _gameSetupScreen, _recordInputs);

		// A null result from the flow leaves the current game running untouched.
		if (newGame is null)
		{
			return;
		}

		// The old game ends only once the new one exists, and is then replaced on the director's
		// stack.
		EndGame(GameEndReason.Resyncing, false);

		App.Director.PushState(newGame);
	}

	protected override void OnGamePushed(object? sender, EventArgs? e)
	{
		base.OnGamePushed(sender, e);
		_lobbyGameInfo = _gameSetupScreen.CreateLobbyGameInfo();
		if (Game.Mode is BuildBattleGameModeManager)
		{
			BuildBattleInit buildBattleInit = (BuildBattleInit)Game.Mode.Init;
			_lobbyGameInfo.CurrentRound = 1;
			_lobbyGameInfo.MaxTotalRounds = buildBattleInit.GetMaxRoundsThisGame;
		}
		// Simulated time is divided by the confirmed clock scale, e.g. 600 remaining at scale 2 is
		// published as 300; a null TimeRemaining stays null.
		_lobbyGameInfo.TimeRemaining = Sim.Mode.TimeRemaining is { } timeRemaining ? (TimeSpan)(timeRemaining / Sim.ClockScale.Confirmed) : null;

		_lobbyProvider?.Enable(LobbySubscriptions.None, null, _lobbyGameInfo);
		// Started without awaiting; it keeps running until OnGamePopped clears _lobbyGameInfo.
		LobbyInfoRefreshLoop();
	}

	protected override void OnGamePopped(object? sender, EventArgs? e)
	{
		_lobbyProvider?.DisableAndClear(true);
		// Clearing this is what ends LobbyInfoRefreshLoop at its next check.
		_lobbyGameInfo = null;
		base.OnGamePopped(sender, e);
	}

	private async void LobbyInfoRefreshLoop()
	{
		await App.Clock.UntilElapsed(10);
		while (_lobbyGameInfo != null)
		{
			var needsUpdateInLobby = false;
			// OnGamePushed sets a round for build-battle games; when a round is present, only the
			// round is tracked, not the remaining time.
			if (_lobbyGameInfo.CurrentRound != null)
			{
				BuildBattleGameModeManager buildBattle = (BuildBattleGameModeManager)Game.Mode;
				// Published rounds are one higher than the mode's CurrentRoundNumber, e.g. 2
				// becomes 3, matching the starting value of 1 set in OnGamePushed.
				int curRound = buildBattle.CurrentRoundNumber + 1;
				if (_lobbyGameInfo.CurrentRound != curRound)
				{
					_lobbyGameInfo.CurrentRound = curRound;
					needsUpdateInLobby = true;
				}
			}
			else
			{
				TimeSpan? iVal = Sim.Mode.TimeRemaining is { } timeRemaining ? (TimeSpan)(timeRemaining / Sim.ClockScale.Confirmed) : null;
				if (iVal != _lobbyGameInfo.TimeRemaining)
				{
					_lobbyGameInfo.TimeRemaining = iVal;
					needsUpdateInLobby = true;
				}
			}

			// The lobby provider is only called when a tracked value actually changed.
			if (needsUpdateInLobby)
			{
				_lobbyProvider?.SetLocalLobbyGameInfo(_lobbyGameInfo);
			}

			await App.Clock.UntilElapsed(10);
		}
	}

	#endregion

	protected override void OnTick(int tick)
	{
		_inputTickDelay = CalculateInputTickDelay();

		using (var hostUpdate = HostUpdate.Alloc(_inputTickDelay))
		{
			hostUpdate.IntegrityHashes.AddRange(_queuedIntegrityHashes);

			foreach (var conn in _connections)
			{
				hostUpdate.PlayerLatencies.Add(conn.TargetID, conn.Latency);
			}

			// Assume there is a zero latency loopback connection to self
			hostUpdate.PlayerLatencies.Add(LocalPlayerID, Time.Zero);

			_hostUpdateChannel.SendMessage(hostUpdate);
			// OnHostUpdate applies the freshly sent update on the host too.
			OnHostUpdate(hostUpdate);
		}

		// Cleared only after sending, so each queued hash goes out in exactly one update.
		_queuedIntegrityHashes.Clear();
	}

	private int CalculateInputTickDelay()
	{
		using var latencies = TempList<Time>.Alloc();

		foreach (var conn in _connections)
		{
			// Latency is inflated by packet loss, e.g. 50 ms at a 0.2 loss rate counts as 62.5 ms.
			var latency = conn.Latency / (1.0f - conn.CurrentUnreliableMessageLossRate);

			// Binary insert to keep the list sorted
			int index = latencies.BinarySearch(latency);
			if (index < 0)
			{
				// A negative result is the bitwise complement of the insertion point; when an
				// equal value is found, inserting at its index also keeps the list sorted.
				index = ~index;
			}

			latencies.Insert(index, latency);
		}

		// Add the latency of the two best connections
		var combinedLatency = Time.Zero;
		// With no connections the sum stays zero, and with one connection only its latency counts.
		for (int i = 0; i < 2 && i < latencies.Count; i++)
		{
			combinedLatency += latencies[i];
		}

		var finalLatency = combinedLatency * Rules.InputTickDelayLatencyFactor;
		// Example with assumed values: if finalLatency converts to 0.195 and InputTicksPerSecond
		// is 60, the delay is ceil(11.7) = 12 ticks before clamping.
		var delay = (int)Mathx.Ceiling((float)finalLatency * Rules.InputTicksPerSecond);
		// A zero combined latency, as with no connections, still yields MinInputTickDelay.
		return Mathx.Clamp(delay, Rules.MinInputTickDelay, Rules.MaxInputTickDelay);
	}

	protected override void CheckGameSyncImpl(IntegrityHashPhase phase, int bucket, bool isDebug)
	{
		var hash = IntegrityHash.Alloc(
			Sim.Tick, NetworkInputTick, phase, bucket, false,
			GetHashValidator(Sim.Tick, NetworkInputTick, phase, bucket)
		);

		Game.GetIntegrityHash(hash);

		// Debug hashes are still queued and sent, but they don't replace the value reported by
		// LastIntegrityHash.
		if (!isDebug)
		{
			_lastIntegrityHash = hash.Hash;
		}
		_queuedIntegrityHashes.Add(hash);
	}

	/// <summary>
	/// A sender may only submit inputs for its own player ID.
	/// </summary>
	protected override bool ValidateSendingPlayer(MessengerID fromID, MessengerID playerID) => fromID == playerID;

	protected override int GetInputTickDelay() => _inputTickDelay;

	/// <summary>
	/// Relays a client's input tick to every other connection; the sender already has it.
	/// </summary>
	protected override void ForwardInputTick(InputTick it, MessengerID senderID, SerializedChannel<InputTick> channel)
	{
		// Forward the message to all players except the source of the input tick
		channel.SendMessage(it, predicate: cid => cid != senderID);
	}

	protected override void OnConnectionClosed(GameEndReason reason, MessengerID connectionID)
	{
		// Only these three reasons are mapped; any other value throws ArgumentOutOfRangeException.
		PlayerLeaveCause cause = reason switch
		{
			GameEndReason.Deliberate => PlayerLeaveCause.Left,
			GameEndReason.Kicked => PlayerLeaveCause.Kicked,
			GameEndReason.ConnectionLost => PlayerLeaveCause.Disconnected,
			_ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
		};

		_onPlayerLeftRpc.Invoke(connectionID, cause);
	}

	protected override async void ResyncGame()
	{
		GameRoot? newGame;
		// Both channels are disposed when the flow completes, before the old game is ended.
		using (var rpcChannel = _splitter.OpenChannel(ChannelID.GameLaunchSeterMessage))
		{
			using var streamChannel = _splitter.OpenChannel(ChannelID.StreamMessage);

			newGame = await GameResyncFlow.StartHostResyncFlow(
			_connections, _lobbyProvider, rpcChannel, streamChannel, Game, _gameSetupScreen);
		}

		// A null result keeps the current game running.
		if (newGame == null)
		{
			return;
		}

		EndGame(GameEndReason.Resyncing, false);

		App.Director.PushState(newGame);
	}
}
