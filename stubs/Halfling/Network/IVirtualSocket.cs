// Stand-in for the missing Halfling engine: IVirtualSocket (what NetworkMessenger sends packets through) and its UDP implementation.
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Halfling.Network;

/// <summary>Raised for each packet that arrives, possibly on another thread; the data is only valid during the call.</summary>
public delegate void PacketReceiveHandler(MessageData data, EndPoint sender);

/// <summary>Sends and receives single packets. The game wraps the messenger's UDP socket in a Steam socket.</summary>
public interface IVirtualSocket
{
	event PacketReceiveHandler PacketReceivedAsync;

	/// <summary>The largest packet the messenger should send (larger messages are split).</summary>
	int MaxPacketSize { get; }

	/// <summary>Where LAN broadcasts go, or null if this socket can't broadcast.</summary>
	EndPoint? BroadcastEndPoint { get; }

	/// <summary>Sends one packet; false if it could not be handed to the network.</summary>
	bool SendPacket(MessageData data, EndPoint destination);

	void Close();
}

/// <summary>
/// Real UDP: one socket on the game port (IPv6 dual-mode when allowed) and one shared IPv4 socket on
/// the LAN broadcast port. Each has a thread that raises <see cref="PacketReceivedAsync"/>.
/// </summary>
internal sealed class UdpVirtualSocket : IVirtualSocket
{
	private const int MAX_DATAGRAM = 65507;

	private readonly Socket _socket;
	private readonly Socket? _broadcastSocket;
	private readonly IPEndPoint? _broadcastEndPoint;
	private volatile bool _closed;

	public UdpVirtualSocket(int port, int lanBroadcastPort, bool allowIpV6)
	{
		Socket socket = allowIpV6
			? new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp)
			: new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		try
		{
			if (allowIpV6)
				socket.DualMode = true;
			// Mono turns address reuse on by default; the game port must be exclusive so that a second
			// instance gets AddressAlreadyInUse and falls back to another port.
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
			socket.ReceiveBufferSize = 1 << 20;
			socket.Bind(new IPEndPoint(allowIpV6 ? IPAddress.IPv6Any : IPAddress.Any, port));
		}
		catch
		{
			socket.Close();
			throw;
		}
		_socket = socket;
		LocalPort = ((IPEndPoint)socket.LocalEndPoint!).Port;

		// Every game on the machine listens on the broadcast port, so it is shared. Without it the game
		// still works, only without LAN discovery.
		if (lanBroadcastPort > 0)
		{
			var broadcastSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			try
			{
				broadcastSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				broadcastSocket.EnableBroadcast = true;
				broadcastSocket.Bind(new IPEndPoint(IPAddress.Any, lanBroadcastPort));
				_broadcastSocket = broadcastSocket;
				_broadcastEndPoint = new IPEndPoint(NetworkMessenger.LanBroadcastAddress, lanBroadcastPort);
			}
			catch (SocketException)
			{
				broadcastSocket.Close();
			}
		}

		StartReceiving(_socket, "game port");
		if (_broadcastSocket != null)
			StartReceiving(_broadcastSocket, "LAN broadcast port");
	}

	public event PacketReceiveHandler? PacketReceivedAsync;

	public int MaxPacketSize => 1200;

	public EndPoint? BroadcastEndPoint => _broadcastEndPoint;

	public int LocalPort { get; }

	public bool SendPacket(MessageData data, EndPoint destination)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		if (destination is not IPEndPoint ipDest) throw new ArgumentException("Destination must be an IPEndPoint.", nameof(destination));
		if (_closed) return false;
		byte[] buffer = data.GetStream().GetBuffer();
		try
		{
			if (_broadcastSocket != null && ipDest.Equals(_broadcastEndPoint))
			{
				_broadcastSocket.SendTo(buffer, 0, data.Length, SocketFlags.None, ipDest);
			}
			else
			{
				if (_socket.AddressFamily == AddressFamily.InterNetworkV6 && ipDest.AddressFamily == AddressFamily.InterNetwork)
					ipDest = new IPEndPoint(ipDest.Address.MapToIPv6(), ipDest.Port);
				_socket.SendTo(buffer, 0, data.Length, SocketFlags.None, ipDest);
			}
			return true;
		}
		catch (SocketException)
		{
			return false;
		}
		catch (ObjectDisposedException)
		{
			return false;
		}
	}

	public void Close()
	{
		_closed = true;
		_socket.Close();
		_broadcastSocket?.Close();
	}

	private void StartReceiving(Socket socket, string name)
	{
		var thread = new Thread(() => ReceiveLoop(socket))
		{
			IsBackground = true,
			Name = "UDP receive (" + name + ")",
		};
		thread.Start();
	}

	private void ReceiveLoop(Socket socket)
	{
		byte[] buffer = new byte[MAX_DATAGRAM];
		while (!_closed)
		{
			EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
			int count;
			try
			{
				count = socket.ReceiveFrom(buffer, ref from);
			}
			catch (SocketException)
			{
				// A peer's ICMP error (reported as a reset on some systems) ends nothing but one receive.
				continue;
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			using MessageData data = MessageData.FromBytes(buffer, 0, count);
			PacketReceivedAsync?.Invoke(data, Normalize((IPEndPoint)from));
		}
	}

	/// <summary>IPv4 peers seen through the dual-mode socket arrive as IPv4-mapped IPv6; they are given back as IPv4.</summary>
	private static IPEndPoint Normalize(IPEndPoint ep)
		=> ep.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(ep.Address.MapToIPv4(), ep.Port) : ep;
}
