using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Garvetix.Steamworks;
using Halfling;
using Halfling.Gui.Components.DataBinding;
using Halfling.Serialization;
using Halfling.Timing;
using Steamworks;

namespace Garvetix.Multiplayer;

/// <summary>
/// Lobby inside one joined Steam lobby. Games, players and chat travel as lobby chat messages to
/// every member; each message starts with its kind. As in BroadcastLobbyProvider, the local game
/// and player, when present, sit at index 0 of their lists, are sent again every second, and remote
/// entries, keyed by the sender's Steam endpoint, expire after five seconds without an update, so
/// members who leave the lobby drop out.
/// </summary>
internal class SteamLobbyProvider : ILobbyProvider, IChatProvider
{
	private enum MessageKind : byte
	{
		GameUpdate = 0,
		GameRemove = 1,
		PlayerUpdate = 2,
		PlayerRemove = 3,
		Chat = 4,
	}

	private static readonly Time UPDATE_INTERVAL = (Time)1f;

	private static readonly Time EXPIRE_TIME = (Time)5f;

	/// <summary>
	/// Steam's largest lobby chat message.
	/// </summary>
	private const int MAX_MESSAGE_SIZE = 4096;

	private readonly SteamLobbyConnection _connection;

	private readonly CSteamID _localSteamID;

	private readonly byte[] _receiveBuffer = new byte[MAX_MESSAGE_SIZE];

	private LobbySubscriptions _subscriptions;

	private bool _hasLocalGame;

	private Time _lastLocalGameUpdateTime;

	private bool _hasLocalPlayer;

	private Time _lastLocalPlayerUpdateTime;

	private readonly ListDataSource<LobbyGameInfo> _games = new ListDataSource<LobbyGameInfo>(allowUnsubscribedEventHandlers: true);

	private readonly Dictionary<EndPoint, Time> _lastRemoteGameUpdateTimes = new Dictionary<EndPoint, Time>();

	private readonly ListDataSource<LobbyPlayerInfo> _players = new ListDataSource<LobbyPlayerInfo>(allowUnsubscribedEventHandlers: true);

	private readonly Dictionary<EndPoint, Time> _lastRemotePlayerUpdateTimes = new Dictionary<EndPoint, Time>();

	public event EventHandler<EventArgs> Disconnected;

	public event Action<ChatMessage> ChatReceived;

	public bool IsConnected => _connection.IsJoined;

	public bool IsEnabled { get; private set; }

	public IDataSource<LobbyGameInfo> Games => _games;

	public IDataSource<LobbyPlayerInfo> Players => _players;

	public IChatProvider Chat => this;

	public string LobbyName => _connection.LobbyName;

	public LobbyType? LobbyType => _connection.LobbyType;

	public string LocalUniquePlayerKey => new SteamEndPoint(_localSteamID).GetUniquePlayerKey();

	public bool CanSendChat => IsEnabled && IsConnected;

	public SteamLobbyProvider(SteamLobbyConnection connection)
	{
		if (connection == null)
		{
			throw new ArgumentNullException(nameof(connection));
		}
		_connection = connection;
		_localSteamID = SteamUser.GetSteamID();
		_connection.Closed += OnConnectionClosed;
	}

	public void Enable(LobbySubscriptions subscriptions = LobbySubscriptions.None, LobbyPlayerInfo localPlayerInfo = null, LobbyGameInfo localGameInfo = null)
	{
		if (IsEnabled)
		{
			throw new InvalidOperationException("Already enabled.");
		}
		Steam.RegisterCallback<LobbyChatMsg_t>(OnLobbyChatMessage);
		// Must be set before the Set* calls below, since each of them throws unless enabled.
		IsEnabled = true;
		SetSubscriptions(subscriptions);
		SetLocalLobbyPlayerInfo(localPlayerInfo);
		SetLocalLobbyGameInfo(localGameInfo);
	}

	public void DisableAndClear(bool clearEventSubscribers)
	{
		if (!IsEnabled)
		{
			throw new InvalidOperationException("Not enabled.");
		}
		if (clearEventSubscribers)
		{
			ChatReceived = null;
			_games.ClearSubscribers();
			_players.ClearSubscribers();
		}
		SetSubscriptions(LobbySubscriptions.None);
		SetLocalLobbyGameInfo(null);
		SetLocalLobbyPlayerInfo(null);
		IsEnabled = false;
		Steam.UnregisterCallback<LobbyChatMsg_t>(OnLobbyChatMessage);
		_games.Clear();
		_lastRemoteGameUpdateTimes.Clear();
		_players.Clear();
		_lastRemotePlayerUpdateTimes.Clear();
	}

	public void Update()
	{
		if (!IsEnabled)
		{
			throw new InvalidOperationException("Not enabled.");
		}
		if (_hasLocalGame && App.Clock.Time >= _lastLocalGameUpdateTime + UPDATE_INTERVAL)
		{
			SendGameUpdate(_games[0]);
		}
		if (_hasLocalPlayer && App.Clock.Time >= _lastLocalPlayerUpdateTime + UPDATE_INTERVAL)
		{
			SendPlayerUpdate(_players[0]);
		}
		Expire(_games, _hasLocalGame, _lastRemoteGameUpdateTimes, info => info.EndPoint);
		Expire(_players, _hasLocalPlayer, _lastRemotePlayerUpdateTimes, info => info.PlayerEP);
	}

	public void SetSubscriptions(LobbySubscriptions subscriptions)
	{
		if (!IsEnabled)
		{
			throw new InvalidOperationException("Not enabled.");
		}
		_subscriptions = subscriptions;
		// Dropping a subscription discards the remote entries but keeps the local one at index 0.
		if ((_subscriptions & LobbySubscriptions.Games) == LobbySubscriptions.None)
		{
			_games.RemoveRange(_hasLocalGame ? 1 : 0, _games.Count - (_hasLocalGame ? 1 : 0));
			_lastRemoteGameUpdateTimes.Clear();
		}
		if ((_subscriptions & LobbySubscriptions.Players) == LobbySubscriptions.None)
		{
			_players.RemoveRange(_hasLocalPlayer ? 1 : 0, _players.Count - (_hasLocalPlayer ? 1 : 0));
			_lastRemotePlayerUpdateTimes.Clear();
		}
	}

	public void SetLocalLobbyGameInfo(LobbyGameInfo gameInfo)
	{
		if (!IsEnabled)
		{
			throw new InvalidOperationException("Not enabled.");
		}
		if (gameInfo != null)
		{
			// The local game is joined through this member's Steam endpoint.
			gameInfo.EndPoint = new SteamEndPoint(_localSteamID);
			if (_hasLocalGame)
			{
				_games[0] = gameInfo;
			}
			else
			{
				_games.Insert(0, gameInfo);
				_hasLocalGame = true;
			}
			SendGameUpdate(gameInfo);
		}
		else if (_hasLocalGame)
		{
			_games.RemoveAt(0);
			_hasLocalGame = false;
			Send(MessageKind.GameRemove, null);
		}
	}

	public void SetLocalLobbyPlayerInfo(LobbyPlayerInfo playerInfo)
	{
		if (!IsEnabled)
		{
			throw new InvalidOperationException("Not enabled.");
		}
		if (playerInfo != null)
		{
			if (_hasLocalPlayer)
			{
				_players[0] = playerInfo;
			}
			else
			{
				_players.Insert(0, playerInfo);
				_hasLocalPlayer = true;
			}
			SendPlayerUpdate(playerInfo);
		}
		else if (_hasLocalPlayer)
		{
			_players.RemoveAt(0);
			_hasLocalPlayer = false;
			Send(MessageKind.PlayerRemove, null);
		}
	}

	public void SendChat(ChatMessage msg)
	{
		if (!IsEnabled)
		{
			throw new InvalidOperationException("Not enabled.");
		}
		// Steam hands the message back to its sender too, and that copy is what the sender sees,
		// with its key set like everyone else's.
		Send(MessageKind.Chat, msg);
	}

	private void SendGameUpdate(LobbyGameInfo info)
	{
		Send(MessageKind.GameUpdate, info);
		_lastLocalGameUpdateTime = App.Clock.Time;
	}

	private void SendPlayerUpdate(LobbyPlayerInfo info)
	{
		Send(MessageKind.PlayerUpdate, info);
		_lastLocalPlayerUpdateTime = App.Clock.Time;
	}

	private void Send(MessageKind kind, object content)
	{
		if (!_connection.IsJoined)
		{
			return;
		}
		using MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		writer.Write((byte)kind);
		if (content != null)
		{
			App.BinarySerializer.Write(writer, content, WriteFlags.None, null, null);
		}
		writer.Flush();
		SteamMatchmaking.SendLobbyChatMsg(_connection.LobbyID, stream.GetBuffer(), (int)stream.Length);
	}

	private void OnLobbyChatMessage(LobbyChatMsg_t msg)
	{
		if (msg.m_ulSteamIDLobby != _connection.LobbyID.m_SteamID)
		{
			return;
		}
		int length = SteamMatchmaking.GetLobbyChatEntry(_connection.LobbyID, (int)msg.m_iChatID, out CSteamID sender, _receiveBuffer, _receiveBuffer.Length, out _);
		if (length <= 0)
		{
			return;
		}
		EndPoint senderEP = new SteamEndPoint(sender);
		bool fromSelf = sender == _localSteamID;
		try
		{
			BinaryReader reader = new BinaryReader(new MemoryStream(_receiveBuffer, 0, length));
			var kind = (MessageKind)reader.ReadByte();
			switch (kind)
			{
				case MessageKind.GameUpdate when !fromSelf && (_subscriptions & LobbySubscriptions.Games) != LobbySubscriptions.None:
					var gameInfo = App.BinarySerializer.Read<LobbyGameInfo>(reader, ReadFlags.None, null, null);
					// The sender overrides any endpoint in the payload.
					gameInfo.EndPoint = senderEP;
					OnRemoteUpdate(_games, _hasLocalGame, _lastRemoteGameUpdateTimes, senderEP, gameInfo, info => info.EndPoint);
					break;
				case MessageKind.PlayerUpdate when !fromSelf && (_subscriptions & LobbySubscriptions.Players) != LobbySubscriptions.None:
					var playerInfo = App.BinarySerializer.Read<LobbyPlayerInfo>(reader, ReadFlags.None, null, null);
					playerInfo.PlayerEP = senderEP;
					OnRemoteUpdate(_players, _hasLocalPlayer, _lastRemotePlayerUpdateTimes, senderEP, playerInfo, info => info.PlayerEP);
					break;
				case MessageKind.GameRemove when !fromSelf:
					// A removal marks the entry expired; the next Update drops it.
					if (_lastRemoteGameUpdateTimes.ContainsKey(senderEP))
					{
						_lastRemoteGameUpdateTimes[senderEP] = Time.NegativeInfinity;
					}
					break;
				case MessageKind.PlayerRemove when !fromSelf:
					if (_lastRemotePlayerUpdateTimes.ContainsKey(senderEP))
					{
						_lastRemotePlayerUpdateTimes[senderEP] = Time.NegativeInfinity;
					}
					break;
				case MessageKind.Chat when (_subscriptions & LobbySubscriptions.Chat) != LobbySubscriptions.None:
					var chatMessage = App.BinarySerializer.Read<ChatMessage>(reader, ReadFlags.None, null, null);
					if (chatMessage != null)
					{
						// The sender key is set from the Steam sender, replacing any key in the
						// payload.
						chatMessage.UniquePlayerKey = senderEP.GetUniquePlayerKey();
						ChatReceived?.Invoke(chatMessage);
					}
					break;
			}
		}
		catch
		{
			// A message that does not read is ignored, as a broadcast one is.
		}
	}

	private static void OnRemoteUpdate<T>(ListDataSource<T> list, bool hasLocal, Dictionary<EndPoint, Time> updateTimes,
		EndPoint senderEP, T info, Func<T, EndPoint> getEndPoint)
	{
		if (updateTimes.ContainsKey(senderEP))
		{
			// The search starts past the local entry, which has no remote endpoint.
			int index = list.FindIndex(hasLocal ? 1 : 0, entry => Equals(getEndPoint(entry), senderEP));
			list[index] = info;
		}
		else
		{
			list.Add(info);
		}
		updateTimes[senderEP] = App.Clock.Time;
	}

	private static void Expire<T>(ListDataSource<T> list, bool hasLocal, Dictionary<EndPoint, Time> updateTimes, Func<T, EndPoint> getEndPoint)
	{
		// Backwards, so removals do not shift entries still to be checked; the local entry at
		// index 0 is never expired.
		for (int i = list.Count - 1; i >= (hasLocal ? 1 : 0); i--)
		{
			EndPoint endPoint = getEndPoint(list[i]);
			if (App.Clock.Time > updateTimes[endPoint] + EXPIRE_TIME)
			{
				list.RemoveAt(i);
				updateTimes.Remove(endPoint);
			}
		}
	}

	private void OnConnectionClosed(object sender, EventArgs e)
	{
		_connection.Closed -= OnConnectionClosed;
		Disconnected?.Invoke(this, EventArgs.Empty);
	}
}
