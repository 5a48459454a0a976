/*
 * Runs a serverless lobby over a broadcaster. Each peer announces its own game and player entries
 * and collects the entries that other peers announce. Enable splits the broadcaster into
 * game-update, player-update and chat channels and hooks their receive handlers, and
 * DisableAndClear undoes this. The local entries sit at index 0 of their lists and Update re-sends
 * them every UPDATE_INTERVAL. Remote entries are keyed by sender endpoint, timestamped on arrival
 * and dropped by Update once older than EXPIRE_TIME, so Update must be called regularly while
 * enabled.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using Halfling;
using Halfling.Events;
using Halfling.Gui.Components.DataBinding;
using Halfling.Logging;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Multiplayer;

/// <summary>
/// Serves as its own chat provider: Chat returns this, and chat travels on a channel split from the
/// same broadcaster.
/// </summary>
internal class BroadcastLobbyProvider : ILobbyProvider, IChatProvider
{
	/// <summary>
	/// Resend period for the local entries. It must stay well below EXPIRE_TIME, or peers would
	/// drop a live entry between resends; with 1 and 5, a peer tolerates about four lost
	/// announcements.
	/// </summary>
	private static readonly Time UPDATE_INTERVAL = (Time)1f;

	private static readonly Time EXPIRE_TIME = (Time)5f;

	private readonly Broadcaster _broadcaster;

	/// <summary>
	/// Created anew by each Enable on channel 0 of the broadcaster and closed by DisableAndClear;
	/// the three channels below are opened through it.
	/// </summary>
	private ChannelSplitter8 _splitter;

	private IChannel _gameUpdateChannel;

	private IChannel _playerUpdateChannel;

	private IChannel _chatChannel;

	/// <summary>
	/// Flags checked by each receive handler; when no flag is set, receiving is also turned off on
	/// the broadcaster.
	/// </summary>
	private LobbySubscriptions _subscriptions;

	/// <summary>
	/// When true, _games[0] is the local game and remote games start at index 1; expiry, lookup and
	/// unsubscribe logic all rely on this.
	/// </summary>
	private bool _hasLocalGame;

	/// <summary>
	/// Time of the last local game send, whether from SetLocalLobbyGameInfo or from Update's
	/// periodic resend.
	/// </summary>
	private Time _lastLocalGameUpdateTime;

	private bool _hasLocalPlayer;

	private Time _lastLocalPlayerUpdateTime;

	/// <summary>
	/// Backing delegate for ChatReceived, emptied by DisableAndClear when it is asked to clear
	/// subscribers.
	/// </summary>
	private System.Action<ChatMessage> e_chatReceived;

	/// <summary>
	/// Both accessors ignore the handler, so this event never fires; IsConnected likewise always
	/// reports true.
	/// </summary>
	event System.EventHandler<System.EventArgs> ILobbyProvider.Disconnected
	{
		add
		{
		}
		remove
		{
		}
	}

	event System.Action<ChatMessage> IChatProvider.ChatReceived
	{
		add
		{
			this.e_chatReceived += value;
		}
		remove
		{
			this.e_chatReceived -= value;
		}
	}

	bool ILobbyProvider.IsConnected => true;

	/// <summary>
	/// Tells nullable analysis that the three channels are non-null while IsEnabled is true. Enable
	/// assigns them before setting it, and DisableAndClear clears it before nulling them.
	/// </summary>
	[System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, "_gameUpdateChannel")]
	[System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, "_playerUpdateChannel")]
	[System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, "_chatChannel")]
	public bool IsEnabled
	{
		[System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, "_gameUpdateChannel")]
		[System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, "_playerUpdateChannel")]
		[System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, "_chatChannel")]
		get;
		[System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, "_gameUpdateChannel")]
		[System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, "_playerUpdateChannel")]
		[System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, "_chatChannel")]
		private set;
	}

	/// <summary>
	/// Holds the optional local game first, then remote games in arrival order; each remote entry
	/// has a key in _lastRemoteGameUpdateTimes under its EndPoint.
	/// </summary>
	private readonly ListDataSource<LobbyGameInfo> _games = new ListDataSource<LobbyGameInfo>(allowUnsubscribedEventHandlers: true);

	/// <summary>
	/// Arrival time per remote sender. NegativeInfinity marks a sender that announced removal, so
	/// the next expiry pass drops it.
	/// </summary>
	private readonly Dictionary<EndPoint, Time> _lastRemoteGameUpdateTimes = new Dictionary<EndPoint, Time>();

	private readonly ListDataSource<LobbyPlayerInfo> _players = new ListDataSource<LobbyPlayerInfo>(allowUnsubscribedEventHandlers: true);

	private readonly Dictionary<EndPoint, Time> _lastRemotePlayerUpdateTimes = new Dictionary<EndPoint, Time>();

	public IDataSource<LobbyGameInfo> Games => this._games;

	public IDataSource<LobbyPlayerInfo> Players => this._players;

	public IChatProvider Chat => this;

	/// <summary>
	/// Returns null, as do LobbyType and LocalUniquePlayerKey below.
	/// </summary>
	string ILobbyProvider.LobbyName => null;

	LobbyType? ILobbyProvider.LobbyType => null;

	bool IChatProvider.CanSendChat => this.IsEnabled;

	string ILobbyProvider.LocalUniquePlayerKey => null;

	public BroadcastLobbyProvider(Broadcaster broadcaster)
	{
		if (broadcaster == null)
		{
			throw new System.ArgumentNullException("broadcaster");
		}
		this._broadcaster = broadcaster;
	}

	/// <summary>
	/// Opens the channels and sets IsEnabled before calling the setters, because each setter throws
	/// when not enabled and sends on the channels.
	/// </summary>
	public void Enable(LobbySubscriptions subscriptions = LobbySubscriptions.None, LobbyPlayerInfo localPlayerInfo = null, LobbyGameInfo localGameInfo = null)
	{
		if (this.IsEnabled)
		{
			throw new System.InvalidOperationException("Already enabled.");
		}
		// Peers only hear each other if they open the same channel numbers.
		this._splitter = new ChannelSplitter8(this._broadcaster, 0);
		this._gameUpdateChannel = this._splitter.OpenChannel(7);
		this._playerUpdateChannel = this._splitter.OpenChannel(8);
		this._chatChannel = this._splitter.OpenChannel(3);
		this._gameUpdateChannel.MessageReceived += OnGameUpdateReceived;
		this._playerUpdateChannel.MessageReceived += OnPlayerUpdateReceived;
		this._chatChannel.MessageReceived += OnChatMessageReceived;
		// Uses the previous subscription value; SetSubscriptions two lines down sets it again from
		// the new value.
		this._broadcaster.EnableReceiving = this._subscriptions != LobbySubscriptions.None;
		this.IsEnabled = true;
		this.SetSubscriptions(subscriptions);
		this.SetLocalLobbyPlayerInfo(localPlayerInfo);
		this.SetLocalLobbyGameInfo(localGameInfo);
	}

	/// <summary>
	/// Calls the setters while still enabled, so removal messages for the local game and player go
	/// out before the channels close.
	/// </summary>
	public void DisableAndClear(bool clearEventSubscribers)
	{
		if (!this.IsEnabled)
		{
			throw new System.InvalidOperationException("Not enabled.");
		}
		if (clearEventSubscribers)
		{
			this.e_chatReceived = null;
			this._games.ClearSubscribers();
			this._players.ClearSubscribers();
		}
		this.SetSubscriptions(LobbySubscriptions.None);
		this.SetLocalLobbyGameInfo(null);
		this.SetLocalLobbyPlayerInfo(null);
		this.IsEnabled = false;
		this._broadcaster.EnableReceiving = false;
		this._splitter.Close();
		this._splitter = null;
		this._gameUpdateChannel = null;
		this._playerUpdateChannel = null;
		this._chatChannel = null;
		// Empties what remains, the remote entries; the local ones were already removed above.
		// Subscribers kept on the lists are notified of this.
		this._games.Clear();
		this._lastRemoteGameUpdateTimes.Clear();
		this._players.Clear();
		this._lastRemotePlayerUpdateTimes.Clear();
	}

	public void Update()
	{
		if (!this.IsEnabled)
		{
			throw new System.InvalidOperationException("Not enabled.");
		}
		// If the last send was at 10, a resend happens on the first Update at or after 11. The
		// send then resets the timestamp, so the next resend waits until 12.
		if (this._hasLocalGame && App.Clock.Time >= this._lastLocalGameUpdateTime + BroadcastLobbyProvider.UPDATE_INTERVAL)
		{
			this.SendGameUpdate(this._games[0]);
		}
		if (this._hasLocalPlayer && App.Clock.Time >= this._lastLocalPlayerUpdateTime + BroadcastLobbyProvider.UPDATE_INTERVAL)
		{
			this.SendPlayerUpdate(this._players[0]);
		}
		this.ExpireRemoteGames();
		this.ExpireRemotePlayers();
	}

	/// <summary>
	/// Turning a flag off discards the remote entries of that kind and their timestamps but keeps
	/// the local entry at index 0.
	/// </summary>
	public void SetSubscriptions(LobbySubscriptions subscriptions)
	{
		if (!this.IsEnabled)
		{
			throw new System.InvalidOperationException("Not enabled.");
		}
		this._subscriptions = subscriptions;
		this._broadcaster.EnableReceiving = this._subscriptions != LobbySubscriptions.None;
		if ((this._subscriptions & LobbySubscriptions.Games) == LobbySubscriptions.None)
		{
			if (this._hasLocalGame)
			{
				// With a local game and three remote ones, Count is 4 and RemoveRange(1, 3) leaves
				// only the local entry.
				this._games.RemoveRange(1, this._games.Count - 1);
			}
			else
			{
				this._games.Clear();
			}
			this._lastRemoteGameUpdateTimes.Clear();
		}
		if ((this._subscriptions & LobbySubscriptions.Players) == LobbySubscriptions.None)
		{
			if (this._hasLocalPlayer)
			{
				this._players.RemoveRange(1, this._players.Count - 1);
			}
			else
			{
				this._players.Clear();
			}
			this._lastRemotePlayerUpdateTimes.Clear();
		}
	}

	/// <summary>
	/// A non-null value replaces or inserts the entry at index 0 and sends it at once, which also
	/// restarts the resend timer. Null removes an existing local entry and broadcasts a removal;
	/// null when there is no local entry does nothing.
	/// </summary>
	public void SetLocalLobbyGameInfo(LobbyGameInfo gameInfo)
	{
		if (!this.IsEnabled)
		{
			throw new System.InvalidOperationException("Not enabled.");
		}
		if (gameInfo != null)
		{
			if (this._hasLocalGame)
			{
				this._games[0] = gameInfo;
			}
			else
			{
				this._games.Insert(0, gameInfo);
				this._hasLocalGame = true;
			}
			this.SendGameUpdate(gameInfo);
		}
		else if (this._hasLocalGame)
		{
			this._games.RemoveAt(0);
			this._hasLocalGame = false;
			this.SendGameRemove();
		}
	}

	public void SetLocalLobbyPlayerInfo(LobbyPlayerInfo playerInfo)
	{
		if (!this.IsEnabled)
		{
			throw new System.InvalidOperationException("Not enabled.");
		}
		if (playerInfo != null)
		{
			if (this._hasLocalPlayer)
			{
				this._players[0] = playerInfo;
			}
			else
			{
				this._players.Insert(0, playerInfo);
				this._hasLocalPlayer = true;
			}
			this.SendPlayerUpdate(playerInfo);
		}
		else if (this._hasLocalPlayer)
		{
			this._players.RemoveAt(0);
			this._hasLocalPlayer = false;
			this.SendPlayerRemove();
		}
	}

	/// <summary>
	/// Sends reliably and ordered, then raises ChatReceived here with the same message so local
	/// listeners see it too.
	/// </summary>
	void IChatProvider.SendChat(ChatMessage msg)
	{
		if (!this.IsEnabled)
		{
			throw new System.InvalidOperationException("Not enabled.");
		}
		using MessageData messageData = MessageData.Alloc(0);
		App.BinarySerializer.Write(messageData.GetWriter(isMessageWriter: true), msg, WriteFlags.None, null, null);
		this._chatChannel.SendMessage(messageData, TransmitMode.ReliableOrdered, 0, null);
		this.e_chatReceived?.Invoke(msg);
	}

	/// <summary>
	/// Walks backward so RemoveAt does not shift entries still to be visited, and stops at
	/// firstRemote so the local game never expires. An entry last updated at 3 is removed on the
	/// first call after 8.
	/// </summary>
	private void ExpireRemoteGames()
	{
		int firstRemote = (this._hasLocalGame ? 1 : 0);
		for (int i = this._games.Count - 1; i >= firstRemote; i--)
		{
			EndPoint endPoint = this._games[i].EndPoint;
			Time lastUpdateTime = this._lastRemoteGameUpdateTimes[endPoint];
			if (App.Clock.Time > lastUpdateTime + BroadcastLobbyProvider.EXPIRE_TIME)
			{
				this._games.RemoveAt(i);
				this._lastRemoteGameUpdateTimes.Remove(endPoint);
			}
		}
	}

	/// <summary>
	/// The wire format is a true flag followed by the serialized info; SendGameRemove sends the
	/// false flag alone, and receivers branch on this first boolean.
	/// </summary>
	private void SendGameUpdate(LobbyGameInfo info)
	{
		using MessageData messageData = MessageData.Alloc(0);
		BinaryWriter writer = messageData.GetWriter(isMessageWriter: true);
		writer.Write(value: true);
		App.BinarySerializer.Write(writer, info, WriteFlags.None, null, null);
		this._gameUpdateChannel.SendMessage(messageData, TransmitMode.ReliableOrdered, 0, null);
		this._lastLocalGameUpdateTime = App.Clock.Time;
	}

	private void SendGameRemove()
	{
		using MessageData messageData = MessageData.Alloc(0);
		messageData.GetWriter(isMessageWriter: true).Write(value: false);
		this._gameUpdateChannel.SendMessage(messageData, TransmitMode.ReliableOrdered, 0, null);
	}

	/// <summary>
	/// Skips all work when not subscribed to games. Any exception while reading discards the
	/// message.
	/// </summary>
	private void OnGameUpdateReceived(object sender, MessageReceivedEventArgs e)
	{
		if ((this._subscriptions & LobbySubscriptions.Games) == LobbySubscriptions.None)
		{
			return;
		}
		try
		{
			BinaryReader reader = e.Message.Data.GetReader(isMessageReader: true);
			EndPoint hostEP = e.Message.SenderEP;
			if (reader.ReadBoolean())
			{
				LobbyGameInfo lobbyGameInfo = App.BinarySerializer.Read<LobbyGameInfo>(reader, ReadFlags.None, null, null);
				// Overwrites whatever endpoint the payload carried, so a remote game is identified
				// by the address the packet came from.
				lobbyGameInfo.EndPoint = hostEP;
				if (this._lastRemoteGameUpdateTimes.ContainsKey(hostEP))
				{
					int startIndex = (this._hasLocalGame ? 1 : 0);
					// Searches past the local entry, which has its own EndPoint value and must not
					// be overwritten.
					int index = this._games.FindIndex(startIndex, (LobbyGameInfo info) => object.Equals(info.EndPoint, hostEP));
					this._games[index] = lobbyGameInfo;
					this._lastRemoteGameUpdateTimes[hostEP] = App.Clock.Time;
				}
				else
				{
					this._games.Add(lobbyGameInfo);
					this._lastRemoteGameUpdateTimes.Add(hostEP, App.Clock.Time);
				}
				return;
			}
			if (this._lastRemoteGameUpdateTimes.ContainsKey(hostEP))
			{
				// A removal only marks the timestamp; Update's expiry pass removes the entry, so
				// removals happen in one place.
				this._lastRemoteGameUpdateTimes[hostEP] = Time.NegativeInfinity;
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Mirrors ExpireRemoteGames for players, keyed by PlayerEP.
	/// </summary>
	private void ExpireRemotePlayers()
	{
		int firstRemote = (this._hasLocalPlayer ? 1 : 0);
		for (int i = this._players.Count - 1; i >= firstRemote; i--)
		{
			EndPoint playerEP = this._players[i].PlayerEP;
			Time lastUpdateTime = this._lastRemotePlayerUpdateTimes[playerEP];
			if (App.Clock.Time > lastUpdateTime + BroadcastLobbyProvider.EXPIRE_TIME)
			{
				this._players.RemoveAt(i);
				this._lastRemotePlayerUpdateTimes.Remove(playerEP);
			}
		}
	}

	private void SendPlayerUpdate(LobbyPlayerInfo info)
	{
		using MessageData messageData = MessageData.Alloc(0);
		BinaryWriter writer = messageData.GetWriter(isMessageWriter: true);
		writer.Write(value: true);
		App.BinarySerializer.Write(writer, info, WriteFlags.None, null, null);
		this._playerUpdateChannel.SendMessage(messageData, TransmitMode.ReliableOrdered, 0, null);
		this._lastLocalPlayerUpdateTime = App.Clock.Time;
	}

	private void SendPlayerRemove()
	{
		using MessageData messageData = MessageData.Alloc(0);
		messageData.GetWriter(isMessageWriter: true).Write(value: false);
		this._playerUpdateChannel.SendMessage(messageData, TransmitMode.ReliableOrdered, 0, null);
	}

	/// <summary>
	/// Mirrors OnGameUpdateReceived for players: the true flag adds or replaces an entry under the
	/// sender's endpoint, and the false flag marks it for expiry.
	/// </summary>
	private void OnPlayerUpdateReceived(object sender, MessageReceivedEventArgs e)
	{
		if ((this._subscriptions & LobbySubscriptions.Players) == LobbySubscriptions.None)
		{
			return;
		}
		try
		{
			BinaryReader reader = e.Message.Data.GetReader(isMessageReader: true);
			EndPoint playerEP = e.Message.SenderEP;
			if (reader.ReadBoolean())
			{
				LobbyPlayerInfo lobbyPlayerInfo = App.BinarySerializer.Read<LobbyPlayerInfo>(reader, ReadFlags.None, null, null);
				lobbyPlayerInfo.PlayerEP = playerEP;
				if (this._lastRemotePlayerUpdateTimes.ContainsKey(playerEP))
				{
					int startIndex = (this._hasLocalPlayer ? 1 : 0);
					int index = this._players.FindIndex(startIndex, (LobbyPlayerInfo info) => object.Equals(info.PlayerEP, playerEP));
					this._players[index] = lobbyPlayerInfo;
					this._lastRemotePlayerUpdateTimes[playerEP] = App.Clock.Time;
				}
				else
				{
					this._players.Add(lobbyPlayerInfo);
					this._lastRemotePlayerUpdateTimes.Add(playerEP, App.Clock.Time);
				}
				return;
			}
			if (this._lastRemotePlayerUpdateTimes.ContainsKey(playerEP))
			{
				this._lastRemotePlayerUpdateTimes[playerEP] = Time.NegativeInfinity;
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Drops the message if chat is not subscribed, if it fails to deserialize or if it reads as
	/// null.
	/// </summary>
	private void OnChatMessageReceived(object sender, MessageReceivedEventArgs e)
	{
		if ((this._subscriptions & LobbySubscriptions.Chat) == LobbySubscriptions.None)
		{
			return;
		}
		ChatMessage obj;
		try
		{
			BinaryReader reader = e.Message.Data.GetReader(isMessageReader: true);
			obj = App.BinarySerializer.Read<ChatMessage>(reader, ReadFlags.None, null, null);
		}
		catch
		{
			return;
		}
		if (obj == null)
		{
			return;
		}
		EndPoint senderEP = e.Message.SenderEP;
		// Replaces any key the sender wrote with one derived from the sender endpoint; the key is
		// null when the endpoint is null.
		obj.UniquePlayerKey = senderEP?.GetUniquePlayerKey();
		this.e_chatReceived?.Invoke(obj);
	}
}
