// Stand-in for the missing Halfling engine: SerializedChannel<T>, a channel of objects written by the BinarySerializer.
using System.Net;
using Halfling.Serialization.Binary;

namespace Halfling.Network.Rpc;

/// <summary>An object that arrived on a <see cref="SerializedChannel{T}"/>, and who sent it.</summary>
public sealed class DeserializedMessage<T>
{
	public DeserializedMessage(T obj, EndPoint? senderEP, MessengerID? senderID)
	{
		Object = obj;
		SenderEP = senderEP;
		SenderID = senderID;
	}

	public T Object { get; }
	public EndPoint? SenderEP { get; }
	public MessengerID? SenderID { get; }
}

public class DeserializedMessageReceivedEventArgs<T> : EventArgs
{
	public DeserializedMessageReceivedEventArgs(DeserializedMessage<T> message)
	{
		Message = message;
	}

	public DeserializedMessage<T> Message { get; }
}

/// <summary>Sends objects of type <typeparamref name="T"/> through a channel; each message holds one.</summary>
public sealed class SerializedChannel<T>
{
	private readonly IChannel _channel;
	private readonly BinarySerializer _serializer;

	public SerializedChannel(IChannel channel, BinarySerializer serializer)
	{
		_channel = channel ?? throw new ArgumentNullException(nameof(channel));
		_serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
		_channel.MessageReceived += OnMessageReceived;
	}

	public event EventHandler<DeserializedMessageReceivedEventArgs<T>>? MessageReceived;

	public void SendMessage(T obj, TransmitMode mode = TransmitMode.ReliableOrdered, int sequenceChannel = 0,
		Func<MessengerID, bool>? predicate = null)
	{
		using MessageData data = MessageData.Alloc();
		_serializer.Write(data.GetWriter(true), obj, typeof(T));
		_channel.SendMessage(data, mode, sequenceChannel, predicate);
	}

	private void OnMessageReceived(object? sender, MessageReceivedEventArgs e)
	{
		T obj = _serializer.Read<T>(e.Message.Data.GetReader(true));
		MessageReceived?.Invoke(this, new DeserializedMessageReceivedEventArgs<T>(
			new DeserializedMessage<T>(obj, e.Message.SenderEP, e.Message.SenderID)));
	}
}
