// Stand-in for the missing Halfling engine: RemoteConnection (one UDP connection with reliable, ordered messages), its close causes and events.
using System.IO;
using System.Net;

namespace Halfling.Network;

/// <summary>Why a connection closed.</summary>
public enum DisconnectionCause
{
	/// <summary>This side closed it.</summary>
	Local = 0,
	UserBooted = Local,
	/// <summary>The other side closed it; its close message is the event's Message.</summary>
	LocalAfterRemote = 1,
	UserLeft = LocalAfterRemote,
	/// <summary>The other side stopped answering or shut its networking down.</summary>
	Remote = 2,
	Disconnected = Remote,
	NotResponding = Remote,
}

public class ConnectionClosedEventArgs<T> : EventArgs where T : RemoteConnection
{
	public ConnectionClosedEventArgs(T connection, DisconnectionCause cause, ReceivedMessage? message, string? notRespondingCause)
	{
		Connection = connection;
		Cause = cause;
		Message = message;
		NotRespondingCause = notRespondingCause;
	}

	public T Connection { get; }
	public DisconnectionCause Cause { get; }
	/// <summary>The message the other side closed with (cause LocalAfterRemote), otherwise null.</summary>
	public ReceivedMessage? Message { get; }
	/// <summary>What the connection stopped answering, when it timed out; otherwise null.</summary>
	public string? NotRespondingCause { get; }
}

/// <summary>
/// A connection to one other messenger. Reliable messages are split into packets, numbered per
/// sequence channel, resent until acknowledged and delivered in order; unreliable ones are sent once.
/// Pings every half second measure the latency and the loss of unreliable packets. Messages that
/// arrive while nothing listens to <see cref="MessageReceived"/> are held until something does.
/// </summary>
public class RemoteConnection : IChannel
{
	private const byte FLAG_RELIABLE = 1, FLAG_LAST_FRAGMENT = 2, FLAG_DISCONNECT = 4;
	private const double PING_INTERVAL = 0.5, PING_TIMEOUT = 2, RESPONSE_TIMEOUT = 20, LINGER_TIME = 3;
	private const int WINDOW = 256, PING_WINDOW = 10, MAX_ACKS_PER_PACKET = 200;

	private enum State { Pending, Open, Closing, Closed }

	private sealed class Fragment
	{
		public int Lane;
		public byte Flags;
		public uint Seq;
		public byte[] Payload = Array.Empty<byte>();
		public double LastSent;
	}

	private sealed class ReceiveLane
	{
		public uint NextExpected;
		public readonly Dictionary<uint, Fragment> Pending = new();
		public readonly MemoryStream Assembly = new();
		public long LastUnreliable = -1;
		public readonly List<uint> Acks = new();
	}

	private readonly NetworkMessenger _messenger;
	private State _state;
	private readonly uint[] _nextReliableSeq = new uint[256];
	private readonly uint[] _nextUnreliableSeq = new uint[256];
	private readonly Queue<Fragment> _outgoing = new();
	private readonly Dictionary<(int Lane, uint Seq), Fragment> _inFlight = new();
	private readonly Dictionary<int, ReceiveLane> _receiveLanes = new();
	private readonly Queue<ReceivedMessage> _held = new();

	private readonly double _openedAt;
	private double _lastReceived, _closingSince, _lastPingSent;
	private uint _nextPingID;
	private readonly Dictionary<uint, double> _pingsOut = new();
	private readonly Queue<bool> _recentPingLosses = new();
	private int _pingsResolved, _pingsLost;
	private long _bytesSent, _bytesReceived, _windowSent, _windowReceived;
	private double _rateWindowStart;

	internal RemoteConnection(NetworkMessenger messenger, MessengerID targetID, EndPoint endPoint, uint token)
	{
		_messenger = messenger;
		TargetID = targetID;
		EndPoint = endPoint;
		Token = token;
		_openedAt = _lastReceived = _lastPingSent = _rateWindowStart = messenger.Now;
	}

	public MessengerID TargetID { get; }
	public EndPoint EndPoint { get; }
	internal uint Token { get; }

	public bool IsOpen => _state == State.Open;

	/// <summary>One-way latency in seconds (half the smoothed ping round trip), NaN until measured.</summary>
	public float Latency { get; private set; } = float.NaN;
	/// <summary>Share of unreliable pings that got no answer, over the connection's life.</summary>
	public float AverageUnreliableMessageLossRate => _pingsResolved == 0 ? 0f : (float)_pingsLost / _pingsResolved;
	/// <summary>Share of the last ten unreliable pings that got no answer.</summary>
	public float CurrentUnreliableMessageLossRate => _recentPingLosses.Count == 0 ? 0f : (float)_recentPingLosses.Count(lost => lost) / _recentPingLosses.Count;
	public float AverageBytesSentPerSecond => Average(_bytesSent);
	public float AverageBytesReceivedPerSecond => Average(_bytesReceived);
	public float CurrentBytesSentPerSecond { get; private set; }
	public float CurrentBytesReceivedPerSecond { get; private set; }

	public event EventHandler<MessageReceivedEventArgs>? MessageReceived;
	public event EventHandler<ConnectionClosedEventArgs<RemoteConnection>>? Closed;

	private float Average(long bytes)
	{
		double age = _messenger.Now - _openedAt;
		return age > 0 ? (float)(bytes / age) : 0f;
	}

	public void SendMessage(MessageData data, TransmitMode mode = TransmitMode.ReliableOrdered, int sequenceChannel = 0,
		Func<MessengerID, bool>? predicate = null)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		if (sequenceChannel < 0 || sequenceChannel > 255) throw new ArgumentOutOfRangeException(nameof(sequenceChannel));
		if (_state != State.Open || (predicate != null && !predicate(TargetID)))
			return;
		byte[] payload = data.ToArray();
		// An unreliable message too big for one packet goes reliably rather than in pieces that could be lost.
		if (mode == TransmitMode.UnreliableOrdered && payload.Length <= _messenger.MaxFragmentPayload)
			_outgoing.Enqueue(new Fragment { Lane = sequenceChannel, Flags = FLAG_LAST_FRAGMENT, Seq = _nextUnreliableSeq[sequenceChannel]++, Payload = payload });
		else
			EnqueueReliable(sequenceChannel, payload, 0);
	}

	private void EnqueueReliable(int lane, byte[] payload, byte extraFlags)
	{
		int max = _messenger.MaxFragmentPayload;
		int offset = 0;
		do
		{
			int count = Math.Min(max, payload.Length - offset);
			byte[] piece = new byte[count];
			Buffer.BlockCopy(payload, offset, piece, 0, count);
			offset += count;
			byte flags = (byte)(FLAG_RELIABLE | extraFlags | (offset == payload.Length ? FLAG_LAST_FRAGMENT : 0));
			_outgoing.Enqueue(new Fragment { Lane = lane, Flags = flags, Seq = _nextReliableSeq[lane]++, Payload = piece });
		} while (offset < payload.Length);
	}

	/// <summary>
	/// Closes the connection: the other side gets <paramref name="message"/> after everything sent
	/// before it, and sees cause LocalAfterRemote; this side sees cause Local.
	/// </summary>
	public void Close(MessageData? message = null)
	{
		if (_state != State.Open) return;
		EnqueueReliable(0, message?.ToArray() ?? Array.Empty<byte>(), FLAG_DISCONNECT);
		_state = State.Closing;
		_closingSince = _messenger.Now;
		_held.Clear();
		RaiseClosed(DisconnectionCause.Local, null, null);
	}

	public void Dispose() => Close();

	#region Called by NetworkMessenger

	internal void Open()
	{
		_state = State.Open;
		_lastReceived = _messenger.Now;
	}

	internal bool IsClosing => _state == State.Closing;

	/// <summary>Done lingering: everything (the close message included) was acknowledged, or it waited long enough.</summary>
	internal bool IsDoneClosing(double now) => _state != State.Closing || (_outgoing.Count == 0 && _inFlight.Count == 0) || now - _closingSince > LINGER_TIME;

	/// <summary>Ends the connection because of the other side or the network.</summary>
	internal void CloseBy(DisconnectionCause cause, ReceivedMessage? message, string? notRespondingCause)
	{
		if (_state != State.Open) return;
		_state = State.Closed;
		_held.Clear();
		_outgoing.Clear();
		_inFlight.Clear();
		RaiseClosed(cause, message, notRespondingCause);
	}

	/// <summary>Ends the connection without events (the messenger is shutting down).</summary>
	internal void Abandon()
	{
		_state = State.Closed;
		_held.Clear();
		_outgoing.Clear();
		_inFlight.Clear();
	}

	private void RaiseClosed(DisconnectionCause cause, ReceivedMessage? message, string? notRespondingCause)
	{
		var args = new ConnectionClosedEventArgs<RemoteConnection>(this, cause, message, notRespondingCause);
		_messenger.OnConnectionClosed(this);
		Closed?.Invoke(this, args);
		_messenger.RaiseRemoteConnectionClosed(args);
	}

	internal void CountReceived(int bytes)
	{
		_lastReceived = _messenger.Now;
		_bytesReceived += bytes;
		_windowReceived += bytes;
	}

	internal void OnData(int lane, byte flags, uint seq, byte[] payload)
	{
		if (_state != State.Open) return;
		if (!_receiveLanes.TryGetValue(lane, out ReceiveLane? rl))
			_receiveLanes.Add(lane, rl = new ReceiveLane());

		if ((flags & FLAG_RELIABLE) == 0)
		{
			if (seq <= rl.LastUnreliable) return;
			rl.LastUnreliable = seq;
			Deliver(new ReceivedMessage(MessageData.FromBytes(payload, 0, payload.Length), EndPoint, TargetID));
			return;
		}

		rl.Acks.Add(seq);
		if (seq < rl.NextExpected || seq - rl.NextExpected >= 16 * WINDOW || rl.Pending.ContainsKey(seq))
			return;
		rl.Pending.Add(seq, new Fragment { Lane = lane, Flags = flags, Seq = seq, Payload = payload });

		while (_state == State.Open && rl.Pending.TryGetValue(rl.NextExpected, out Fragment? next))
		{
			rl.Pending.Remove(rl.NextExpected);
			rl.NextExpected++;
			rl.Assembly.Write(next.Payload, 0, next.Payload.Length);
			if ((next.Flags & FLAG_LAST_FRAGMENT) == 0)
				continue;
			var data = MessageData.FromBytes(rl.Assembly.GetBuffer(), 0, (int)rl.Assembly.Length);
			rl.Assembly.SetLength(0);
			var message = new ReceivedMessage(data, EndPoint, TargetID);
			if ((next.Flags & FLAG_DISCONNECT) != 0)
			{
				// The ack goes out now: there is no later frame for this connection.
				SendAcks();
				CloseBy(DisconnectionCause.LocalAfterRemote, message, null);
				return;
			}
			Deliver(message);
		}
	}

	private void Deliver(ReceivedMessage message)
	{
		FlushHeld();
		if (_state != State.Open) return;
		if (MessageReceived == null)
			_held.Enqueue(message);
		else
			MessageReceived.Invoke(this, new MessageReceivedEventArgs(message));
	}

	/// <summary>Hands held messages to listeners, if there are some now.</summary>
	internal void FlushHeld()
	{
		while (_state == State.Open && _held.Count > 0 && MessageReceived != null)
			MessageReceived.Invoke(this, new MessageReceivedEventArgs(_held.Dequeue()));
	}

	internal void OnAck(int lane, uint seq) => _inFlight.Remove((lane, seq));

	internal void OnPong(uint id, double sentAt)
	{
		if (!_pingsOut.Remove(id)) return;
		float oneWay = (float)((_messenger.Now - sentAt) / 2);
		AddLatencySample(oneWay);
		RecordPing(lost: false);
	}

	internal void AddLatencySample(float oneWay) => Latency = float.IsNaN(Latency) ? oneWay : Latency + 0.25f * (oneWay - Latency);

	private void RecordPing(bool lost)
	{
		_pingsResolved++;
		if (lost) _pingsLost++;
		_recentPingLosses.Enqueue(lost);
		while (_recentPingLosses.Count > PING_WINDOW)
			_recentPingLosses.Dequeue();
	}

	/// <summary>One frame of sending: acks, resends, new packets (while <paramref name="budget"/> bytes last), pings and timeouts.</summary>
	internal void Update(double now, ref double budget)
	{
		if (_state != State.Open && _state != State.Closing) return;

		SendAcks();

		double resendAfter = float.IsNaN(Latency) ? 0.25 : Math.Min(1.0, Math.Max(0.05, 4 * Latency + 0.03));
		foreach (Fragment fragment in _inFlight.Values)
		{
			if (budget <= 0) break;
			if (now - fragment.LastSent < resendAfter) continue;
			budget -= SendFragment(fragment, now);
		}

		while (_outgoing.Count > 0 && budget > 0)
		{
			Fragment fragment = _outgoing.Peek();
			bool reliable = (fragment.Flags & FLAG_RELIABLE) != 0;
			if (reliable && _inFlight.Count >= WINDOW) break;
			_outgoing.Dequeue();
			budget -= SendFragment(fragment, now);
			if (reliable)
				_inFlight[(fragment.Lane, fragment.Seq)] = fragment;
		}

		if (now - _rateWindowStart >= 1)
		{
			CurrentBytesSentPerSecond = (float)(_windowSent / (now - _rateWindowStart));
			CurrentBytesReceivedPerSecond = (float)(_windowReceived / (now - _rateWindowStart));
			_windowSent = _windowReceived = 0;
			_rateWindowStart = now;
		}

		if (_state != State.Open) return;

		foreach (uint id in _pingsOut.Where(p => now - p.Value > PING_TIMEOUT).Select(p => p.Key).ToArray())
		{
			_pingsOut.Remove(id);
			RecordPing(lost: true);
		}
		if (now - _lastPingSent >= PING_INTERVAL)
		{
			_lastPingSent = now;
			uint id = _nextPingID++;
			_pingsOut[id] = now;
			CountSent(_messenger.SendPing(EndPoint, PacketType.Ping, id, now));
		}

		if (now - _lastReceived > RESPONSE_TIMEOUT)
		{
			_messenger.SendDisconnect(EndPoint);
			CloseBy(DisconnectionCause.NotResponding, null, $"no packet received for {RESPONSE_TIMEOUT:0} s");
		}
	}

	private int SendFragment(Fragment fragment, double now)
	{
		fragment.LastSent = now;
		int size = _messenger.SendData(EndPoint, fragment.Lane, fragment.Flags, fragment.Seq, fragment.Payload);
		CountSent(size);
		return size;
	}

	private void SendAcks()
	{
		foreach (KeyValuePair<int, ReceiveLane> lane in _receiveLanes)
		{
			List<uint> acks = lane.Value.Acks;
			for (int start = 0; start < acks.Count; start += MAX_ACKS_PER_PACKET)
				CountSent(_messenger.SendAcks(EndPoint, lane.Key, acks, start, Math.Min(MAX_ACKS_PER_PACKET, acks.Count - start)));
			acks.Clear();
		}
	}

	private void CountSent(int bytes)
	{
		_bytesSent += bytes;
		_windowSent += bytes;
	}

	#endregion

	public override string ToString() => $"{TargetID} at {EndPoint}";
}
