// Stand-in for the missing Halfling engine: IChannel and the channel layers ChannelSplitter8 and ChannelCombiner.
namespace Halfling.Network;

/// <summary>
/// Something messages are sent through and arrive from: a connection, a set of connections, the LAN
/// broadcaster or a sub-channel of a splitter. Receiving happens in <see cref="NetworkMessenger.ReceiveMessages"/>.
/// </summary>
public interface IChannel : IDisposable
{
	bool IsOpen { get; }

	event EventHandler<MessageReceivedEventArgs>? MessageReceived;

	/// <summary>
	/// Sends a copy of <paramref name="data"/>. <paramref name="sequenceChannel"/> picks the ordering
	/// lane; <paramref name="predicate"/>, when given, picks the connections (by their target ID) that
	/// get it. On a closed channel nothing is sent.
	/// </summary>
	void SendMessage(MessageData data, TransmitMode mode = TransmitMode.ReliableOrdered, int sequenceChannel = 0,
		Func<MessengerID, bool>? predicate = null);
}

/// <summary>
/// Splits one channel into up to 256 sub-channels by putting the sub-channel's number in front of each
/// message (one byte).
/// </summary>
public sealed class ChannelSplitter8
{
	private readonly IChannel _channel;
	private readonly int _sequenceChannel;
	private readonly SubChannel?[] _subChannels = new SubChannel?[256];
	private bool _closed;

	/// <param name="channel">The channel to split.</param>
	/// <param name="sequenceChannel">Added to the sequence channel of everything the sub-channels send.</param>
	public ChannelSplitter8(IChannel channel, int sequenceChannel = 0)
	{
		_channel = channel ?? throw new ArgumentNullException(nameof(channel));
		_sequenceChannel = sequenceChannel;
		_channel.MessageReceived += OnMessageReceived;
	}

	/// <summary>Whether a message for a sub-channel that isn't open throws (otherwise it is dropped).</summary>
	public bool ThrowIfChannelNotOpen { get; set; } = true;

	public bool IsOpen => !_closed && _channel.IsOpen;

	public IChannel OpenChannel(int channelID)
	{
		if (channelID < 0 || channelID > 255) throw new ArgumentOutOfRangeException(nameof(channelID));
		if (_closed) throw new InvalidOperationException("The splitter is closed.");
		if (_subChannels[channelID] != null) throw new InvalidOperationException($"Channel {channelID} is already open.");
		var sub = new SubChannel(this, (byte)channelID);
		_subChannels[channelID] = sub;
		return sub;
	}

	public bool IsChannelOpen(int channelID) => channelID >= 0 && channelID <= 255 && _subChannels[channelID] != null;

	/// <summary>Closes every sub-channel and stops listening to the split channel.</summary>
	public void Close()
	{
		if (_closed) return;
		_closed = true;
		_channel.MessageReceived -= OnMessageReceived;
		Array.Clear(_subChannels, 0, _subChannels.Length);
	}

	private void OnMessageReceived(object? sender, MessageReceivedEventArgs e)
	{
		if (_closed) return;
		MessageData data = e.Message.Data;
		if (data.Length < 1) return;
		byte[] bytes = data.ToArray();
		SubChannel? sub = _subChannels[bytes[0]];
		if (sub == null)
		{
			if (ThrowIfChannelNotOpen)
				throw new InvalidOperationException($"A message arrived on channel {bytes[0]}, which is not open.");
			return;
		}
		sub.Raise(new MessageReceivedEventArgs(e.Message.WithData(MessageData.FromBytes(bytes, 1, bytes.Length - 1))));
	}

	private void Send(byte channelID, MessageData data, TransmitMode mode, int sequenceChannel, Func<MessengerID, bool>? predicate)
	{
		byte[] payload = data.ToArray();
		using MessageData framed = MessageData.Alloc(payload.Length + 1);
		System.IO.BinaryWriter writer = framed.GetWriter(true);
		writer.Write(channelID);
		writer.Write(payload);
		_channel.SendMessage(framed, mode, _sequenceChannel + sequenceChannel, predicate);
	}

	private void CloseChannel(SubChannel sub)
	{
		if (_subChannels[sub.ID] == sub)
			_subChannels[sub.ID] = null;
	}

	private sealed class SubChannel : IChannel
	{
		private readonly ChannelSplitter8 _splitter;

		public SubChannel(ChannelSplitter8 splitter, byte id)
		{
			_splitter = splitter;
			ID = id;
		}

		public byte ID { get; }

		public bool IsOpen => _splitter._subChannels[ID] == this && _splitter.IsOpen;

		public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

		public void Raise(MessageReceivedEventArgs e) => MessageReceived?.Invoke(this, e);

		public void SendMessage(MessageData data, TransmitMode mode = TransmitMode.ReliableOrdered, int sequenceChannel = 0,
			Func<MessengerID, bool>? predicate = null)
		{
			if (data == null) throw new ArgumentNullException(nameof(data));
			if (IsOpen)
				_splitter.Send(ID, data, mode, sequenceChannel, predicate);
		}

		public void Dispose() => _splitter.CloseChannel(this);
	}
}

/// <summary>
/// One channel over a changing group of connections: a message sent goes to every connection of the
/// group (that the predicate picks), and messages from any of them arrive here. It listens to its
/// connections only while something listens to it, so a connection holds its messages meanwhile.
/// </summary>
public sealed class ChannelCombiner : IChannel
{
	private readonly List<RemoteConnection> _connections = new();
	private EventHandler<MessageReceivedEventArgs>? _messageReceived;
	private bool _disposed;

	public bool IsOpen => !_disposed;

	public event EventHandler<MessageReceivedEventArgs>? MessageReceived
	{
		add
		{
			bool wasListening = _messageReceived != null;
			_messageReceived += value;
			if (!wasListening && _messageReceived != null)
			{
				foreach (RemoteConnection connection in _connections)
					connection.MessageReceived += OnMessageReceived;
			}
		}
		remove
		{
			bool wasListening = _messageReceived != null;
			_messageReceived -= value;
			if (wasListening && _messageReceived == null)
			{
				foreach (RemoteConnection connection in _connections)
					connection.MessageReceived -= OnMessageReceived;
			}
		}
	}

	public void Add(RemoteConnection connection)
	{
		if (connection == null) throw new ArgumentNullException(nameof(connection));
		if (_disposed) throw new ObjectDisposedException(nameof(ChannelCombiner));
		if (_connections.Contains(connection)) return;
		_connections.Add(connection);
		if (_messageReceived != null)
			connection.MessageReceived += OnMessageReceived;
	}

	public void AddRange(IEnumerable<RemoteConnection> connections)
	{
		foreach (RemoteConnection connection in connections)
			Add(connection);
	}

	public bool Remove(RemoteConnection connection)
	{
		if (!_connections.Remove(connection)) return false;
		if (_messageReceived != null)
			connection.MessageReceived -= OnMessageReceived;
		return true;
	}

	public void Clear()
	{
		foreach (RemoteConnection connection in _connections.ToArray())
			Remove(connection);
	}

	public void SendMessage(MessageData data, TransmitMode mode = TransmitMode.ReliableOrdered, int sequenceChannel = 0,
		Func<MessengerID, bool>? predicate = null)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		if (_disposed) return;
		foreach (RemoteConnection connection in _connections.ToArray())
		{
			if (predicate == null || predicate(connection.TargetID))
				connection.SendMessage(data, mode, sequenceChannel);
		}
	}

	private void OnMessageReceived(object? sender, MessageReceivedEventArgs e) => _messageReceived?.Invoke(this, e);

	public void Dispose()
	{
		Clear();
		_disposed = true;
	}
}
