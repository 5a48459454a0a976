// Stand-in for the missing Halfling engine: Broadcaster, the LAN broadcast channel of a NetworkMessenger.
namespace Halfling.Network;

/// <summary>
/// Sends each message as one UDP broadcast on the LAN broadcast port and, while
/// <see cref="EnableReceiving"/> is on, raises the broadcasts of other messengers (never its own).
/// A broadcast is sent once whatever the transmit mode; its sender endpoint is the sender's game port.
/// </summary>
public sealed class Broadcaster : IChannel
{
	private readonly NetworkMessenger _messenger;

	internal Broadcaster(NetworkMessenger messenger)
	{
		_messenger = messenger;
	}

	public bool EnableReceiving { get; set; }

	public bool IsOpen => !_messenger.IsShutDown;

	public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

	/// <summary>Broadcasts <paramref name="data"/>; the mode, sequence channel and predicate don't apply to a broadcast.</summary>
	public void SendMessage(MessageData data, TransmitMode mode = TransmitMode.ReliableOrdered, int sequenceChannel = 0,
		Func<MessengerID, bool>? predicate = null)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		_messenger.SendBroadcast(data);
	}

	internal void OnBroadcast(ReceivedMessage message)
	{
		if (EnableReceiving)
			MessageReceived?.Invoke(this, new MessageReceivedEventArgs(message));
	}

	/// <summary>Stops receiving; the broadcaster belongs to its messenger and keeps working for sending.</summary>
	public void Dispose() => EnableReceiving = false;
}
