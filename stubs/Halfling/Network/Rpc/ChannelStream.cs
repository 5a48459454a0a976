// Stand-in for the missing Halfling engine: ChannelStream, a byte stream over a channel with delivery confirmation.
using System.IO;

namespace Halfling.Network.Rpc;

/// <summary>
/// A one-way byte stream over a channel. The sending side is made for one target; what it writes goes
/// out in reliable chunks, and the receiving side confirms each chunk, which <see cref="BytesSentConfirmed"/>
/// counts. The receiving side takes the chunks of whoever sends on the channel; <see cref="Read"/>
/// gives what has arrived so far and 0 when nothing is waiting.
/// </summary>
public sealed class ChannelStream : Stream
{
	private const byte KIND_DATA = 0, KIND_CONFIRM = 1;
	private const int CHUNK_SIZE = 16 * 1024;

	private readonly IChannel _channel;
	private readonly MessengerID? _target;
	private readonly bool _leaveOpen;
	private readonly int _sequenceChannel;
	private readonly MemoryStream _pending = new();
	private readonly Queue<byte[]> _received = new();
	private int _readOffset;
	private long _bytesSent;
	private bool _disposed;

	/// <summary>The sending side: writes go to <paramref name="target"/>.</summary>
	/// <param name="leaveOpen">Whether the channel stays open when the stream is disposed.</param>
	public ChannelStream(IChannel channel, MessengerID target, bool leaveOpen, int sequenceChannel = 0)
		: this(channel, (MessengerID?)target, leaveOpen, sequenceChannel)
	{
	}

	/// <summary>The receiving side.</summary>
	/// <param name="leaveOpen">Whether the channel stays open when the stream is disposed.</param>
	public ChannelStream(IChannel channel, bool leaveOpen)
		: this(channel, null, leaveOpen, 0)
	{
	}

	private ChannelStream(IChannel channel, MessengerID? target, bool leaveOpen, int sequenceChannel)
	{
		_channel = channel ?? throw new ArgumentNullException(nameof(channel));
		_target = target;
		_leaveOpen = leaveOpen;
		_sequenceChannel = sequenceChannel;
		_channel.MessageReceived += OnMessageReceived;
	}

	/// <summary>Bytes that arrived (receiving side).</summary>
	public long BytesReceived { get; private set; }

	/// <summary>Bytes the target confirmed it received (sending side).</summary>
	public long BytesSentConfirmed { get; private set; }

	public override bool CanRead => _target == null && !_disposed;
	public override bool CanWrite => _target != null && !_disposed;
	public override bool CanSeek => false;
	public override long Length => throw new NotSupportedException("A channel stream has no length.");
	public override long Position
	{
		get => throw new NotSupportedException("A channel stream can't seek.");
		set => throw new NotSupportedException("A channel stream can't seek.");
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (!CanWrite) throw new NotSupportedException("This side of the channel stream doesn't write.");
		_pending.Write(buffer, offset, count);
		if (_pending.Length >= CHUNK_SIZE)
			Flush();
	}

	/// <summary>Sends what was written and not sent yet.</summary>
	public override void Flush()
	{
		if (_target == null || _pending.Length == 0) return;
		byte[] bytes = _pending.ToArray();
		_pending.SetLength(0);
		for (int offset = 0; offset < bytes.Length; offset += CHUNK_SIZE)
		{
			int count = Math.Min(CHUNK_SIZE, bytes.Length - offset);
			using MessageData data = MessageData.Alloc(count + 1);
			BinaryWriter writer = data.GetWriter(true);
			writer.Write(KIND_DATA);
			writer.Write(bytes, offset, count);
			MessengerID target = _target.Value;
			_channel.SendMessage(data, TransmitMode.ReliableOrdered, _sequenceChannel, id => id == target);
			_bytesSent += count;
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (!CanRead) throw new NotSupportedException("This side of the channel stream doesn't read.");
		int total = 0;
		while (count > 0 && _received.Count > 0)
		{
			byte[] chunk = _received.Peek();
			int n = Math.Min(count, chunk.Length - _readOffset);
			Buffer.BlockCopy(chunk, _readOffset, buffer, offset, n);
			_readOffset += n;
			offset += n;
			count -= n;
			total += n;
			if (_readOffset == chunk.Length)
			{
				_received.Dequeue();
				_readOffset = 0;
			}
		}
		return total;
	}

	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException("A channel stream can't seek.");
	public override void SetLength(long value) => throw new NotSupportedException("A channel stream has no length.");

	private void OnMessageReceived(object? sender, MessageReceivedEventArgs e)
	{
		BinaryReader reader = e.Message.Data.GetReader(true);
		if (e.Message.Data.Length < 1) return;
		byte kind = reader.ReadByte();
		if (kind == KIND_DATA && _target == null)
		{
			byte[] chunk = reader.ReadBytes(e.Message.Data.Length - 1);
			_received.Enqueue(chunk);
			BytesReceived += chunk.Length;
			if (e.Message.SenderID is MessengerID from)
			{
				using MessageData confirm = MessageData.Alloc(9);
				BinaryWriter writer = confirm.GetWriter(true);
				writer.Write(KIND_CONFIRM);
				writer.Write(BytesReceived);
				_channel.SendMessage(confirm, TransmitMode.ReliableOrdered, _sequenceChannel, id => id == from);
			}
		}
		else if (kind == KIND_CONFIRM && _target != null && e.Message.SenderID == _target)
		{
			BytesSentConfirmed = Math.Max(BytesSentConfirmed, Math.Min(reader.ReadInt64(), _bytesSent));
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (!_disposed && disposing)
		{
			_disposed = true;
			_channel.MessageReceived -= OnMessageReceived;
			if (!_leaveOpen)
				_channel.Dispose();
		}
		base.Dispose(disposing);
	}
}
