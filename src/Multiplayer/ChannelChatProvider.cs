/*
 * Carries chat over one channel, serializing each message with the app's binary serializer and
 * sending it in the transmit mode given at construction. The server raises its own outgoing
 * messages locally. It also relays each incoming message back out on the channel after raising it.
 */
using System.IO;
using System.Net;
using Halfling;
using Halfling.Events;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Multiplayer;

internal class ChannelChatProvider : IChatProvider
{
	private readonly IChannel _channel;

	private readonly TransmitMode _transmitMode;

	private readonly bool _isServer;

	public bool CanSendChat => this._channel.IsOpen;

	public event System.Action<ChatMessage> ChatReceived;

	public ChannelChatProvider(IChannel channel, TransmitMode transmitMode, bool isServer)
	{
		if (channel == null)
		{
			throw new System.ArgumentNullException("channel");
		}
		this._channel = channel;
		this._transmitMode = transmitMode;
		this._isServer = isServer;
		// Subscribes through WeakEventHandler rather than a direct += on the channel's event.
		WeakEventHandler.Subscribe<IChannel, MessageReceivedEventArgs>(channel, "MessageReceived", this.OnMessageReceived, false);
	}

	public void SendChat(ChatMessage msg)
	{
		using MessageData messageData = MessageData.Alloc(0);
		App.BinarySerializer.Write(messageData.GetWriter(isMessageWriter: true), msg, WriteFlags.None, null, null);
		this._channel.SendMessage(messageData, this._transmitMode, 0, null);
		if (this._isServer)
		{
			this.ChatReceived?.Invoke(msg);
		}
	}

	private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
	{
		ChatMessage obj;
		try
		{
			BinaryReader reader = e.Message.Data.GetReader(isMessageReader: true);
			obj = App.BinarySerializer.Read<ChatMessage>(reader, ReadFlags.None, null, null);
		}
		catch
		{
			// Messages that fail to deserialize, or that read as null, are dropped without raising
			// the event.
			return;
		}
		if (obj == null)
		{
			return;
		}
		EndPoint senderEP = e.Message.SenderEP;
		obj.UniquePlayerKey = senderEP?.GetUniquePlayerKey();
		this.ChatReceived?.Invoke(obj);
		if (this._isServer)
		{
			// Relays the received bytes as they arrived, not the object with the key assigned
			// above.
			this._channel.SendMessage(e.Message.Data, this._transmitMode);
		}
	}
}
