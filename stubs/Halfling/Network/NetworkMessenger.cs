// Stand-in for the missing Halfling engine: NetworkMessenger, UDP messaging (connections, connection requests, pings, LAN broadcast).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Halfling.Timing;

namespace Halfling.Network;

internal enum PacketType : byte
{
	ConnectRequest = 1,
	ConnectAccept,
	ConnectDeny,
	Data,
	Ack,
	Ping,
	Pong,
	Disconnect,
	PingRequest,
	PingReply,
	Broadcast,
}

/// <summary>
/// One player's messaging over UDP. Packets arrive on a socket thread and are queued;
/// <see cref="ReceiveMessages"/> handles them (raising every event, on the caller's thread) and
/// <see cref="SendMessages"/> sends what was queued, at most <see cref="MaxSendRate"/> bytes a second.
/// Every packet starts with the app number, its type and the sender's <see cref="UniqueID"/>.
/// </summary>
public sealed class NetworkMessenger
{
	private const int HEADER_SIZE = 4 + 1 + 8, MAX_REQUEST_PAYLOAD = 60000;
	private const double CONNECT_RESEND_INTERVAL = 0.25, CONNECT_TIMEOUT = 10, PING_TIMEOUT = 2, DENIAL_MEMORY = 10;

	private sealed class PendingConnect
	{
		public EndPoint EndPoint = null!;
		public uint Token;
		public byte[] Payload = Array.Empty<byte>();
		public double FirstSent, LastSent;
		public bool Resent;
		public readonly TaskCompletionSource<ConnectionResult> Completion = new();
	}

	/// <summary>
	/// Where LAN broadcasts go (on the LAN broadcast port), read when a messenger is created. The
	/// stand-in keeps them on this machine (the loopback broadcast address, heard by every game on
	/// it); <see cref="IPAddress.Broadcast"/> reaches the whole local network.
	/// </summary>
	public static IPAddress LanBroadcastAddress { get; set; } = IPAddress.Parse("127.255.255.255");

	private readonly int _app;
	private readonly UdpVirtualSocket _udp;
	private readonly IVirtualSocket _socket;
	private readonly ConcurrentQueue<(byte[] Bytes, EndPoint From)> _inbound = new();
	private readonly Stopwatch _clock = Stopwatch.StartNew();
	private readonly Dictionary<MessengerID, RemoteConnection> _connections = new();
	private readonly List<RemoteConnection> _closing = new();
	private readonly List<PendingConnect> _pendingConnects = new();
	private readonly Dictionary<uint, (double SentAt, TaskCompletionSource<Time?> Completion)> _pendingPings = new();
	private readonly Dictionary<(MessengerID, uint), (byte[] Payload, double At)> _recentDenials = new();
	private uint _nextPingID;
	private double _sendBudget, _lastSendTime;
	private bool _shutDown;

	/// <param name="app">Packets of another app number are ignored.</param>
	/// <param name="port">The UDP port to listen on (0: any free one).</param>
	/// <param name="lanBroadcastPort">The port LAN broadcasts go to and are heard on.</param>
	/// <param name="wrapSocket">Given the UDP socket, returns the socket to use (the game wraps it for Steam).</param>
	/// <param name="allowIpV6">Listen on IPv6 and IPv4 both; otherwise IPv4 only.</param>
	/// <exception cref="SocketException">The port is taken, or IPv6 isn't available.</exception>
	public NetworkMessenger(int app, int port, int lanBroadcastPort, Func<IVirtualSocket, IVirtualSocket>? wrapSocket = null, bool allowIpV6 = true)
	{
		_app = app;
		_udp = new UdpVirtualSocket(port, lanBroadcastPort, allowIpV6);
		try
		{
			_socket = wrapSocket != null ? wrapSocket(_udp) : _udp;
		}
		catch
		{
			_udp.Close();
			throw;
		}
		_socket.PacketReceivedAsync += OnPacketReceived;
		UniqueID = MessengerID.NewRandom();
		Broadcaster = new Broadcaster(this);
		_lastSendTime = Now;
	}

	public MessengerID UniqueID { get; }

	/// <summary>The UDP port this messenger listens on.</summary>
	public int LocalPort => _udp.LocalPort;

	/// <summary>The LAN broadcast channel.</summary>
	public Broadcaster Broadcaster { get; }

	/// <summary>Bytes per second that data packets may use, over all connections; 0 or less: no limit.</summary>
	public long MaxSendRate { get; set; } = 1_000_000;

	public event EventHandler<ConnectionRequestedEventArgs>? ConnectionRequested;
	public event EventHandler<ConnectionClosedEventArgs<RemoteConnection>>? RemoteConnectionClosed;

	internal double Now => _clock.Elapsed.TotalSeconds;
	internal bool IsShutDown => _shutDown;
	internal int MaxFragmentPayload => _socket.MaxPacketSize - HEADER_SIZE - 6;

	#region Public operations

	/// <summary>
	/// Asks the messenger at <paramref name="endPoint"/> for a connection, sending <paramref name="message"/>
	/// with the request (at most 60000 bytes: the request is one datagram). The request is repeated until
	/// answered, for 10 s.
	/// </summary>
	public Task<ConnectionResult> ConnectTo(EndPoint endPoint, MessageData? message = null)
	{
		if (endPoint == null) throw new ArgumentNullException(nameof(endPoint));
		if (_shutDown) throw new InvalidOperationException("Networking is shut down.");
		byte[] payload = message?.ToArray() ?? Array.Empty<byte>();
		if (payload.Length > MAX_REQUEST_PAYLOAD)
			throw new ArgumentException($"A connection request message holds at most {MAX_REQUEST_PAYLOAD} bytes.", nameof(message));
		var pending = new PendingConnect
		{
			EndPoint = endPoint,
			Token = NewToken(),
			Payload = payload,
			FirstSent = Now,
			LastSent = Now,
		};
		_pendingConnects.Add(pending);
		SendTokenPacket(PacketType.ConnectRequest, endPoint, pending.Token, payload);
		return pending.Completion.Task;
	}

	/// <summary>Ends every unanswered <see cref="ConnectTo"/> with <see cref="ConnectionResponse.Cancelled"/>.</summary>
	public void CancelAllConnectionRequests()
	{
		PendingConnect[] pending = _pendingConnects.ToArray();
		_pendingConnects.Clear();
		foreach (PendingConnect p in pending)
			p.Completion.TrySetResult(new ConnectionResult(ConnectionResponse.Cancelled, null, null));
	}

	/// <summary>The round trip to a messenger at <paramref name="endPoint"/>, or null if it doesn't answer within 2 s.</summary>
	public Task<Time?> Ping(EndPoint endPoint)
	{
		if (endPoint == null) throw new ArgumentNullException(nameof(endPoint));
		var completion = new TaskCompletionSource<Time?>();
		if (_shutDown)
		{
			completion.SetResult(null);
			return completion.Task;
		}
		uint id = _nextPingID++;
		_pendingPings[id] = (Now, completion);
		MessageData packet = NewPacket(PacketType.PingRequest, out BinaryWriter writer);
		writer.Write(id);
		Send(packet, endPoint);
		return completion.Task;
	}

	/// <summary>
	/// Reads "host", "host:port", "[IPv6]:port" or a bare IPv6 address; a host name is looked up.
	/// </summary>
	/// <exception cref="FormatException">The text isn't an address.</exception>
	/// <exception cref="SocketException">The host name can't be resolved.</exception>
	public IPEndPoint ParseIPEndPoint(string text, int defaultPort)
	{
		if (text == null) throw new ArgumentNullException(nameof(text));
		text = text.Trim();
		string host = text;
		int port = defaultPort;
		if (text.StartsWith("["))
		{
			int close = text.IndexOf(']');
			if (close < 0) throw new FormatException($"'{text}' has no closing ']'.");
			host = text.Substring(1, close - 1);
			string rest = text.Substring(close + 1);
			if (rest.Length > 0)
			{
				if (rest[0] != ':') throw new FormatException($"'{text}' has text after the address.");
				port = ParsePort(rest.Substring(1));
			}
		}
		else if (text.IndexOf(':') >= 0 && text.IndexOf(':') == text.LastIndexOf(':'))
		{
			int colon = text.IndexOf(':');
			host = text.Substring(0, colon);
			port = ParsePort(text.Substring(colon + 1));
		}
		if (host.Length == 0) throw new FormatException("No host was given.");

		if (!IPAddress.TryParse(host, out IPAddress? address))
		{
			IPAddress[] addresses = Dns.GetHostAddresses(host);
			address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
				?? addresses.FirstOrDefault()
				?? throw new FormatException($"'{host}' has no address.");
		}
		return new IPEndPoint(address, port);
	}

	private static int ParsePort(string text)
	{
		if (!int.TryParse(text, out int port) || port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
			throw new FormatException($"'{text}' is not a port number.");
		return port;
	}

	/// <summary>Handles every packet that arrived since the last call: the start of a frame.</summary>
	public void ReceiveMessages()
	{
		if (_shutDown) return;
		foreach (RemoteConnection connection in _connections.Values.ToArray())
			connection.FlushHeld();
		while (!_shutDown && _inbound.TryDequeue(out var packet))
			HandlePacket(packet.Bytes, packet.From);
	}

	/// <summary>Sends what was queued, resends what wasn't acknowledged, pings, and times out: the end of a frame.</summary>
	public void SendMessages()
	{
		if (_shutDown) return;
		double now = Now;
		double elapsed = now - _lastSendTime;
		_lastSendTime = now;
		if (MaxSendRate > 0)
			_sendBudget = Math.Min(_sendBudget + MaxSendRate * elapsed, Math.Max(MaxSendRate * 0.1, _socket.MaxPacketSize));
		else
			_sendBudget = double.PositiveInfinity;

		foreach (PendingConnect pending in _pendingConnects.ToArray())
		{
			if (now - pending.FirstSent > CONNECT_TIMEOUT)
			{
				_pendingConnects.Remove(pending);
				pending.Completion.TrySetResult(new ConnectionResult(ConnectionResponse.TimedOut, null, null));
			}
			else if (now - pending.LastSent >= CONNECT_RESEND_INTERVAL)
			{
				pending.LastSent = now;
				pending.Resent = true;
				SendTokenPacket(PacketType.ConnectRequest, pending.EndPoint, pending.Token, pending.Payload);
			}
		}

		foreach (var ping in _pendingPings.Where(p => now - p.Value.SentAt > PING_TIMEOUT).ToArray())
		{
			_pendingPings.Remove(ping.Key);
			ping.Value.Completion.TrySetResult(null);
		}

		foreach (var denial in _recentDenials.Where(d => now - d.Value.At > DENIAL_MEMORY).ToArray())
			_recentDenials.Remove(denial.Key);

		foreach (RemoteConnection connection in _connections.Values.ToArray())
			connection.Update(now, ref _sendBudget);

		foreach (RemoteConnection connection in _closing.ToArray())
		{
			connection.Update(now, ref _sendBudget);
			if (connection.IsDoneClosing(now))
				_closing.Remove(connection);
		}
	}

	public string GetDebugText()
	{
		var text = new StringBuilder();
		text.Append($"Network: ID {UniqueID}, port {LocalPort}, {_connections.Count} connection(s)");
		foreach (RemoteConnection c in _connections.Values)
		{
			text.Append($"\n  {c}: latency {c.Latency * 1000:0} ms, loss {c.CurrentUnreliableMessageLossRate:P0}, "
				+ $"up {c.CurrentBytesSentPerSecond / 1000:0.0} kB/s, down {c.CurrentBytesReceivedPerSecond / 1000:0.0} kB/s");
		}
		return text.ToString();
	}

	/// <summary>
	/// Ends every connection (without events; with a packet telling each peer, if asked) and closes the
	/// socket. The messenger does nothing after this.
	/// </summary>
	public void ShutdownNetworking(bool sendShutdownPacket)
	{
		if (_shutDown) return;
		foreach (RemoteConnection connection in _connections.Values.Concat(_closing).ToArray())
		{
			if (sendShutdownPacket)
				SendDisconnect(connection.EndPoint);
			connection.Abandon();
		}
		_connections.Clear();
		_closing.Clear();
		CancelAllConnectionRequests();
		foreach (var ping in _pendingPings.Values.ToArray())
			ping.Completion.TrySetResult(null);
		_pendingPings.Clear();
		_shutDown = true;
		_socket.PacketReceivedAsync -= OnPacketReceived;
		_socket.Close();
		_udp.Close();
	}

	#endregion

	#region Receiving

	private void OnPacketReceived(MessageData data, EndPoint sender) => _inbound.Enqueue((data.ToArray(), sender));

	private void HandlePacket(byte[] bytes, EndPoint from)
	{
		if (bytes.Length < HEADER_SIZE) return;
		var reader = new BinaryReader(new MemoryStream(bytes, writable: false));
		if (reader.ReadInt32() != _app) return;
		var type = (PacketType)reader.ReadByte();
		var sender = (MessengerID)reader.ReadUInt64();
		if (sender == UniqueID) return;
		int body = bytes.Length - HEADER_SIZE;

		RemoteConnection? connection = FindConnection(sender);
		connection?.CountReceived(bytes.Length);

		switch (type)
		{
			case PacketType.ConnectRequest when body >= 4:
				OnConnectRequest(sender, from, reader.ReadUInt32(), Rest(bytes, HEADER_SIZE + 4));
				break;
			case PacketType.ConnectAccept when body >= 4:
				OnConnectAccept(sender, from, reader.ReadUInt32());
				break;
			case PacketType.ConnectDeny when body >= 4:
				OnConnectDeny(sender, from, reader.ReadUInt32(), Rest(bytes, HEADER_SIZE + 4));
				break;
			case PacketType.Data when body >= 6:
				int lane = reader.ReadByte();
				byte flags = reader.ReadByte();
				uint seq = reader.ReadUInt32();
				connection?.OnData(lane, flags, seq, Rest(bytes, HEADER_SIZE + 6));
				break;
			case PacketType.Ack when body >= 3:
				int ackLane = reader.ReadByte();
				int count = reader.ReadUInt16();
				if (connection == null || body < 3 + 4 * count) break;
				for (int i = 0; i < count; i++)
					connection.OnAck(ackLane, reader.ReadUInt32());
				break;
			case PacketType.Ping when body >= 12:
				if (connection != null && connection.IsOpen)
					SendPing(from, PacketType.Pong, reader.ReadUInt32(), reader.ReadDouble());
				break;
			case PacketType.Pong when body >= 12:
				connection?.OnPong(reader.ReadUInt32(), reader.ReadDouble());
				break;
			case PacketType.Disconnect:
				if (connection != null && connection.IsOpen)
					connection.CloseBy(DisconnectionCause.Remote, null, null);
				else if (connection != null)
					_closing.Remove(connection);
				break;
			case PacketType.PingRequest when body >= 4:
				MessageData reply = NewPacket(PacketType.PingReply, out BinaryWriter replyWriter);
				replyWriter.Write(reader.ReadUInt32());
				Send(reply, from);
				break;
			case PacketType.PingReply when body >= 4:
				uint pingID = reader.ReadUInt32();
				if (_pendingPings.TryGetValue(pingID, out var ping))
				{
					_pendingPings.Remove(pingID);
					ping.Completion.TrySetResult((Time)(float)(Now - ping.SentAt));
				}
				break;
			case PacketType.Broadcast when body >= 2:
				int port = reader.ReadUInt16();
				EndPoint senderEP = from is IPEndPoint ip ? new IPEndPoint(ip.Address, port) : from;
				byte[] payload = Rest(bytes, HEADER_SIZE + 2);
				Broadcaster.OnBroadcast(new ReceivedMessage(MessageData.FromBytes(payload, 0, payload.Length), senderEP, sender));
				break;
		}
	}

	private static byte[] Rest(byte[] bytes, int offset)
	{
		var rest = new byte[bytes.Length - offset];
		Buffer.BlockCopy(bytes, offset, rest, 0, rest.Length);
		return rest;
	}

	private RemoteConnection? FindConnection(MessengerID id)
		=> _connections.TryGetValue(id, out RemoteConnection? open) ? open : _closing.FirstOrDefault(c => c.TargetID == id);

	private void OnConnectRequest(MessengerID sender, EndPoint from, uint token, byte[] payload)
	{
		if (_connections.TryGetValue(sender, out RemoteConnection? existing))
		{
			// The same request again: our accept was lost.
			if (existing.Token == token)
			{
				SendTokenPacket(PacketType.ConnectAccept, from, token, Array.Empty<byte>());
				return;
			}
			existing.CloseBy(DisconnectionCause.Remote, null, "the remote messenger connected again");
		}
		if (_recentDenials.TryGetValue((sender, token), out var denial))
		{
			SendTokenPacket(PacketType.ConnectDeny, from, token, denial.Payload);
			return;
		}

		var connection = new RemoteConnection(this, sender, from, token);
		var args = new ConnectionRequestedEventArgs(this, connection,
			new ReceivedMessage(MessageData.FromBytes(payload, 0, payload.Length), from, sender));
		ConnectionRequested?.Invoke(this, args);
		if (!args.IsAnswered)
			args.Deny();
	}

	private void OnConnectAccept(MessengerID sender, EndPoint from, uint token)
	{
		PendingConnect? pending = _pendingConnects.FirstOrDefault(p => p.Token == token);
		if (pending == null)
		{
			// An answer to a request given up on: tell the host there is nobody here.
			if (!_connections.ContainsKey(sender))
				SendDisconnect(from);
			return;
		}
		_pendingConnects.Remove(pending);
		if (_connections.TryGetValue(sender, out RemoteConnection? existing))
			existing.CloseBy(DisconnectionCause.Remote, null, "connected again");

		var connection = new RemoteConnection(this, sender, from, token);
		connection.Open();
		if (!pending.Resent)
			connection.AddLatencySample((float)((Now - pending.FirstSent) / 2));
		_connections[sender] = connection;
		pending.Completion.TrySetResult(new ConnectionResult(ConnectionResponse.Accepted, connection, null));
	}

	private void OnConnectDeny(MessengerID sender, EndPoint from, uint token, byte[] payload)
	{
		PendingConnect? pending = _pendingConnects.FirstOrDefault(p => p.Token == token);
		if (pending == null) return;
		_pendingConnects.Remove(pending);
		var message = new ReceivedMessage(MessageData.FromBytes(payload, 0, payload.Length), from, sender);
		pending.Completion.TrySetResult(new ConnectionResult(ConnectionResponse.Rejected, null, message));
	}

	internal void AcceptConnection(RemoteConnection connection)
	{
		if (_connections.TryGetValue(connection.TargetID, out RemoteConnection? existing))
			existing.CloseBy(DisconnectionCause.Remote, null, "the remote messenger connected again");
		connection.Open();
		_connections[connection.TargetID] = connection;
		SendTokenPacket(PacketType.ConnectAccept, connection.EndPoint, connection.Token, Array.Empty<byte>());
	}

	internal void DenyConnection(RemoteConnection connection, byte[] payload)
	{
		_recentDenials[(connection.TargetID, connection.Token)] = (payload, Now);
		SendTokenPacket(PacketType.ConnectDeny, connection.EndPoint, connection.Token, payload);
	}

	/// <summary>A connection stopped being open: a closing one lingers to finish sending, others are forgotten.</summary>
	internal void OnConnectionClosed(RemoteConnection connection)
	{
		if (_connections.TryGetValue(connection.TargetID, out RemoteConnection? registered) && registered == connection)
			_connections.Remove(connection.TargetID);
		if (connection.IsClosing)
			_closing.Add(connection);
	}

	internal void RaiseRemoteConnectionClosed(ConnectionClosedEventArgs<RemoteConnection> args) => RemoteConnectionClosed?.Invoke(this, args);

	#endregion

	#region Sending

	private MessageData NewPacket(PacketType type, out BinaryWriter writer)
	{
		MessageData packet = MessageData.Alloc(64);
		writer = packet.GetWriter(true);
		writer.Write(_app);
		writer.Write((byte)type);
		writer.Write((ulong)UniqueID);
		return packet;
	}

	/// <summary>Sends and disposes a packet; returns its size.</summary>
	private int Send(MessageData packet, EndPoint to)
	{
		using (packet)
		{
			_socket.SendPacket(packet, to);
			return packet.Length;
		}
	}

	private void SendTokenPacket(PacketType type, EndPoint to, uint token, byte[] payload)
	{
		MessageData packet = NewPacket(type, out BinaryWriter writer);
		writer.Write(token);
		writer.Write(payload);
		Send(packet, to);
	}

	internal int SendData(EndPoint to, int lane, byte flags, uint seq, byte[] payload)
	{
		MessageData packet = NewPacket(PacketType.Data, out BinaryWriter writer);
		writer.Write((byte)lane);
		writer.Write(flags);
		writer.Write(seq);
		writer.Write(payload);
		return Send(packet, to);
	}

	internal int SendAcks(EndPoint to, int lane, List<uint> seqs, int start, int count)
	{
		MessageData packet = NewPacket(PacketType.Ack, out BinaryWriter writer);
		writer.Write((byte)lane);
		writer.Write((ushort)count);
		for (int i = start; i < start + count; i++)
			writer.Write(seqs[i]);
		return Send(packet, to);
	}

	internal int SendPing(EndPoint to, PacketType type, uint id, double sentAt)
	{
		MessageData packet = NewPacket(type, out BinaryWriter writer);
		writer.Write(id);
		writer.Write(sentAt);
		return Send(packet, to);
	}

	internal void SendDisconnect(EndPoint to) => Send(NewPacket(PacketType.Disconnect, out _), to);

	internal void SendBroadcast(MessageData data)
	{
		EndPoint? to = _socket.BroadcastEndPoint;
		if (to == null || _shutDown) return;
		MessageData packet = NewPacket(PacketType.Broadcast, out BinaryWriter writer);
		writer.Write((ushort)LocalPort);
		writer.Write(data.ToArray());
		Send(packet, to);
	}

	private static uint NewToken()
	{
		byte[] bytes = new byte[4];
		using var rng = RandomNumberGenerator.Create();
		rng.GetBytes(bytes);
		return BitConverter.ToUInt32(bytes, 0) | 1;
	}

	#endregion
}
