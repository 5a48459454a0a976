// Stand-in for the missing Halfling engine: MessageData (a message's bytes), received messages and TransmitMode.
using System.IO;
using System.Net;

namespace Halfling.Network;

/// <summary>How a message travels.</summary>
public enum TransmitMode
{
	/// <summary>Resent until acknowledged and delivered in the order sent (per connection and sequence channel).</summary>
	ReliableOrdered,
	/// <summary>Same delivery as <see cref="ReliableOrdered"/>: never dropped while the connection lives.</summary>
	Persistent,
	/// <summary>Same delivery as <see cref="ReliableOrdered"/>.</summary>
	ReliableInOrder,
	/// <summary>Sent once; may be lost, and a message older than one already delivered is dropped.</summary>
	UnreliableOrdered,
}

/// <summary>
/// The bytes of one message. The sender writes them through <see cref="GetWriter"/>; every layer that
/// sends copies them, so the caller may dispose its MessageData as soon as the send call returns.
/// </summary>
public sealed class MessageData : IDisposable
{
	private MemoryStream? _stream;

	private MessageData(MemoryStream stream)
	{
		_stream = stream;
	}

	public static MessageData Alloc(int capacity = 0) => new MessageData(new MemoryStream(Math.Max(capacity, 0)));

	/// <summary>A message holding a copy of <paramref name="length"/> bytes at <paramref name="data"/>.</summary>
	public static unsafe MessageData Alloc(byte* data, int length)
	{
		if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
		var bytes = new byte[length];
		for (int i = 0; i < length; i++)
			bytes[i] = data[i];
		return FromBytes(bytes, 0, length);
	}

	internal static MessageData FromBytes(byte[] bytes, int offset, int count)
	{
		var stream = new MemoryStream(count);
		stream.Write(bytes, offset, count);
		stream.Position = 0;
		return new MessageData(stream);
	}

	private MemoryStream Stream => _stream ?? throw new ObjectDisposedException(nameof(MessageData));

	public int Length => (int)Stream.Length;

	/// <summary>
	/// A writer over the message. A message writer starts the message over (what it writes is the
	/// whole message); otherwise the writer appends to what is there.
	/// </summary>
	public BinaryWriter GetWriter(bool isMessageWriter = false)
	{
		MemoryStream stream = Stream;
		if (isMessageWriter)
			stream.SetLength(0);
		stream.Position = stream.Length;
		return new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
	}

	/// <summary>
	/// A reader from the start of the message. A message reader reads a read-only view of the bytes;
	/// otherwise it reads the message's own stream.
	/// </summary>
	public BinaryReader GetReader(bool isMessageReader = false)
	{
		MemoryStream stream = Stream;
		if (isMessageReader)
			return new BinaryReader(new MemoryStream(stream.GetBuffer(), 0, (int)stream.Length, writable: false));
		stream.Position = 0;
		return new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
	}

	/// <summary>The message's stream; its buffer holds the bytes from index 0 to <see cref="Length"/>.</summary>
	public MemoryStream GetStream(bool rewind = false)
	{
		MemoryStream stream = Stream;
		if (rewind)
			stream.Position = 0;
		return stream;
	}

	internal byte[] ToArray() => Stream.ToArray();

	public void Dispose()
	{
		_stream?.Dispose();
		_stream = null;
	}
}

/// <summary>One message as it arrived: its bytes and who sent it.</summary>
public sealed class ReceivedMessage
{
	public ReceivedMessage(MessageData data, EndPoint? senderEP, MessengerID? senderID)
	{
		Data = data;
		SenderEP = senderEP;
		SenderID = senderID;
	}

	public MessageData Data { get; }
	/// <summary>Where the message came from (for a LAN broadcast, the sender's game port).</summary>
	public EndPoint? SenderEP { get; }
	/// <summary>The messenger that sent it (the connection's <see cref="RemoteConnection.TargetID"/>).</summary>
	public MessengerID? SenderID { get; }

	/// <summary>The same sender with other bytes: how channel layers pass on what is left after their header.</summary>
	internal ReceivedMessage WithData(MessageData data) => new ReceivedMessage(data, SenderEP, SenderID);
}

public class MessageReceivedEventArgs : EventArgs
{
	public MessageReceivedEventArgs(ReceivedMessage message)
	{
		Message = message;
	}

	public ReceivedMessage Message { get; }
}
