// Stand-in for the missing Halfling engine: connection requests and their answers (ConnectionResponse, ConnectionResult, ConnectionRequestedEventArgs).
namespace Halfling.Network;

public enum ConnectionResponse
{
	Accepted,
	Rejected,
	TimedOut,
	Cancelled,
}

/// <summary>How a <see cref="NetworkMessenger.ConnectTo"/> ended.</summary>
public sealed class ConnectionResult
{
	internal ConnectionResult(ConnectionResponse response, RemoteConnection? connection, ReceivedMessage? message)
	{
		Response = response;
		Connection = connection;
		Message = message;
	}

	public ConnectionResponse Response { get; }
	/// <summary>The new connection, when accepted.</summary>
	public RemoteConnection? Connection { get; }
	/// <summary>The host's reply, when rejected.</summary>
	public ReceivedMessage? Message { get; }
}

/// <summary>
/// Someone asks to connect. A handler accepts or denies it during the event; a request nobody
/// answers is denied with an empty message.
/// </summary>
public sealed class ConnectionRequestedEventArgs : EventArgs
{
	private readonly NetworkMessenger _messenger;

	internal ConnectionRequestedEventArgs(NetworkMessenger messenger, RemoteConnection connection, ReceivedMessage message)
	{
		_messenger = messenger;
		Connection = connection;
		Message = message;
	}

	public RemoteConnection Connection { get; }
	/// <summary>The message the requester sent with its request.</summary>
	public ReceivedMessage Message { get; }
	internal bool IsAnswered { get; private set; }

	public void Accept()
	{
		if (IsAnswered) throw new InvalidOperationException("The request was already answered.");
		IsAnswered = true;
		_messenger.AcceptConnection(Connection);
	}

	public void Deny(MessageData? message = null)
	{
		if (IsAnswered) throw new InvalidOperationException("The request was already answered.");
		IsAnswered = true;
		_messenger.DenyConnection(Connection, message?.ToArray() ?? Array.Empty<byte>());
	}
}
