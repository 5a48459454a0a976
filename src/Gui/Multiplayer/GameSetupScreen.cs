/*
 * Declares the state of a multiplayer game setup screen: a host flag, networking parts (lobby
 * provider, channel combiner and splitter, RPC reflector), remote-call invoker fields, on-screen
 * controls, and bookkeeping for countdown, latency display, ships and match results. Which of its
 * optional controls exist depends on whether this side hosts, and the nullability attributes
 * record that split. Its public members pass menu rules and the game chat's message list to
 * callers.
 */
namespace Garvetix.Gui.Multiplayer {
	using Garvetix.Data;
	using Garvetix.Factions;
	using Garvetix.Modes;
	using Garvetix.Multiplayer;
	using Garvetix.Ships;
	using Garvetix.Ships.AI;
	using Garvetix.Ships.Parts;
	using System;
	using Halfling;
	using Halfling.Application;
	using Halfling.Gui;
	using Halfling.Input;
	using Halfling.Network;
	using Halfling.Network.Rpc;
	using Halfling.Timing;
	using Steamworks;
	using System.Diagnostics.CodeAnalysis;

	partial class GameSetupScreen : GuiRoot, MPModeConfigGui.IGameInfo {
		/// <summary>
		/// Interval in seconds for latency updates, meant to be paired with _nextLatencyUpdateTime.
		/// </summary>
		const float LATENCY_UPDATE_SECONDS = 1f;
		const int MAX_FAILED_PASSWORD_ATTEMPTS = 5;
		private readonly bool cip;
		/// <summary>
		/// Lets the compiler treat the host-only controls as non-null when _isHost is true, and the
		/// ready and cancel-ready buttons as non-null when it is false. Each nullable button or
		/// field below should therefore be created on exactly one side.
		/// </summary>
		[MemberNotNullWhen(true, nameof(_startBtn), nameof(_countdownBtn), nameof(_cancelCountdownBtn), nameof(_password), nameof(_addAIBtn))]
		[MemberNotNullWhen(false, nameof(_readyBtn), nameof(_cancelReadyBtn))]
		bool _isHost => cip;
		readonly ILobbyProvider _lobbyProvider;
		readonly ChannelCombiner _combiner;
		readonly ChannelSplitter8 _splitter;
		readonly RpcReflector _rpcReflector;
		
		/// <summary>
		/// Each invoker field carries the name of the handler method it targets, so renaming a
		/// handler keeps the link through nameof.
		/// </summary>
		[RpcInvoker(nameof(LaunchGameRpc))] RpcActionInvoker _launchGameRpc;
		[RpcInvoker(nameof(SetCountdownRpc))] RpcActionInvoker<int?> _setCountdownRpc;
		[RpcInvoker(nameof(StartReplayRpc))] RpcActionInvoker<byte[]> _startReplayRpc;
		[RpcInvoker(nameof(SetGameNameRpc))] RpcActionInvoker<string> _setGameNameRpc;
		/// <summary>
		/// The type arguments fix the parameter list sent for a new player; they must match the
		/// handler's signature in order and type.
		/// </summary>
		[RpcInvoker(nameof(AddPlayerRpc))] RpcActionInvoker<MessengerID, string, string, int, bool> _addPlayerRpc;
		[RpcInvoker(nameof(RemovePlayerRpc))] RpcActionInvoker<MessengerID, PlayerLeaveCause, bool> _removePlayerRpc;
		[RpcInvoker(nameof(RequestNameChangeRpc))] RpcActionInvoker<string> _requestNameChangeRpc;
		[RpcInvoker(nameof(SetPlayerNameRpc))] RpcActionInvoker<MessengerID, string> _setPlayerNameRpc;
		[RpcInvoker(nameof(RequestSetReadyRpc))] RpcActionInvoker<bool> _requestSetReadyRpc;
		[RpcInvoker(nameof(SetReadyRpc))] RpcActionInvoker<MessengerID, bool> _setReadyRpc;
		[RpcInvoker(nameof(SetAllPlayersNotReadyRpc))] RpcActionInvoker<bool> _setAllPlayersNotReadyRpc;
		[RpcInvoker(nameof(OnAfterGameModeChangedRpc))] RpcActionInvoker _onAfterGameModeChangedRpc;
		[RpcInvoker(nameof(RequestAddShipRpc))] RpcActionInvoker<MessengerID, uint?, byte[], byte[], string> _requestAddShipRpc;
		[RpcInvoker(nameof(SetShipRpc))] RpcActionInvoker<MessengerID, int, byte[], string, int, uint> _setShipRpc;
		[RpcInvoker(nameof(RequestRemoveShipRpc))] RpcActionInvoker<MessengerID, uint> _requestRemoveShipRpc;
		[RpcInvoker(nameof(RemoveShipRpc))] RpcActionInvoker<MessengerID, int> _removeShipRpc;
		[RpcInvoker(nameof(RequestJoinTeamRpc))] RpcActionInvoker<int> _requestJoinTeamRpc;
		[RpcInvoker(nameof(SetTeamRpc))] RpcActionInvoker<MessengerID, int> _setTeamRpc;
		[RpcInvoker(nameof(SetAITypeRpc))] RpcActionInvoker<MessengerID, ID<ShipAIRules>?> _setAITypeRpc;
		[RpcInvoker(nameof(DisplayLatencyRpc))] RpcActionInvoker<MessengerID, Time> _displayLatencyRpc;
		readonly Button _matchResultsBtn;
		readonly Image _modeIcon;
		readonly Label _gameName;
		readonly Label _playersLbl;
		readonly ChatBox _gameChatBox;
		readonly ChatBox _lobbyChatBox;
		readonly PlayerListBox _lobbyPlayersBox;
		readonly Button? _startBtn;
		readonly Button? _readyBtn, _cancelReadyBtn;
		readonly Button? _countdownBtn;
		readonly Button? _cancelCountdownBtn;
		readonly Label _countdownLbl;
		readonly ToggleButton _closeBtn;
		readonly ScrollBox _optionsBox;
		readonly TextEditField? _password;
		readonly Button? _addAIBtn;
		readonly Wrapper<string> _gameMode;
		MPModeConfigGui _curModeConfigGui;
		readonly ScrollBox _playersBox;
		/// <summary>
		/// Separate flags distinguish a launch still being prepared from one already made.
		/// </summary>
		bool _startingGame, _startedGame;
		event EventHandler<MPModeConfigGui.PlayerEventArgs> e_playerAdded;
		event EventHandler<MPModeConfigGui.PlayerEventArgs> e_playerRemoved;
		Time? _hostCountdown;
		Time _nextLatencyUpdateTime;
		uint _nextShipKey;
		Action<MessengerID>? _onSendingInitGameState;
		IAppState? _matchResults;
		Action? _disposeMatchResults;

		bool _needsUpdateLobbyGameInfo;
		/// <summary>
		/// Counts ship loads that have not yet finished; it goes up and down as loads start and
		/// complete.
		/// </summary>
		int _shipLoadsInProgress;
		bool _disposed;
		bool _fullyPushed;

		/// <summary>
		/// Read from GameApp.Rules on every access rather than stored.
		/// </summary>
		public MenuRules Rules => GameApp.Rules.Menus;

		public MenuBackground Background { get; }

		/// <summary>
		/// Exposes the game chat box's messages, not the lobby chat's.
		/// </summary>
		public Halfling.Gui.Components.DataBinding.ListDataSource<ChatRecord> ChatMessages => _gameChatBox.Messages;
	}
}
