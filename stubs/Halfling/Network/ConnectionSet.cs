// Stand-in for the missing Halfling engine: ConnectionSet<T>, a group of open connections keyed by their target ID.
using System.Collections;

namespace Halfling.Network;

/// <summary>
/// The open connections of a game, by target ID. A connection that closes (for any cause) leaves the
/// set and <see cref="ConnectionRemoved"/> is raised. <see cref="Multicaster"/> is a channel over all of them.
/// </summary>
public sealed class ConnectionSet<T> : IEnumerable<T> where T : RemoteConnection
{
	private readonly Dictionary<MessengerID, T> _connections = new();
	private readonly ChannelCombiner _multicaster = new();

	public int ConnectionCount => _connections.Count;

	/// <summary>Sends to, and receives from, every connection of the set.</summary>
	public IChannel Multicaster => _multicaster;

	public T this[MessengerID id] => _connections[id];

	public event EventHandler<ConnectionClosedEventArgs<T>>? ConnectionRemoved;

	public void Add(T connection)
	{
		if (connection == null) throw new ArgumentNullException(nameof(connection));
		if (!connection.IsOpen) throw new InvalidOperationException("The connection is not open.");
		_connections.Add(connection.TargetID, connection);
		_multicaster.Add(connection);
		connection.Closed += OnConnectionClosed;
	}

	public bool Contains(MessengerID id) => _connections.ContainsKey(id);

	/// <summary>Closes the connection to <paramref name="id"/>, which gets <paramref name="message"/>.</summary>
	public void CloseConnection(MessengerID id, MessageData? message = null)
	{
		if (_connections.TryGetValue(id, out T? connection))
			connection.Close(message);
	}

	/// <summary>Closes every connection; each gets <paramref name="message"/>.</summary>
	public void CloseAllConnections(MessageData? message = null)
	{
		foreach (T connection in _connections.Values.ToArray())
			connection.Close(message);
	}

	private void OnConnectionClosed(object? sender, ConnectionClosedEventArgs<RemoteConnection> e)
	{
		var connection = (T)e.Connection;
		if (!_connections.TryGetValue(connection.TargetID, out T? registered) || registered != connection)
			return;
		_connections.Remove(connection.TargetID);
		_multicaster.Remove(connection);
		connection.Closed -= OnConnectionClosed;
		ConnectionRemoved?.Invoke(this, new ConnectionClosedEventArgs<T>(connection, e.Cause, e.Message, e.NotRespondingCause));
	}

	public IEnumerator<T> GetEnumerator() => _connections.Values.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
