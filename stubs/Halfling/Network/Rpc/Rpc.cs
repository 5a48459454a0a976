// Stand-in for the missing Halfling engine: the RPC attributes, receivers, accessibility, RpcInfo and the RpcActionInvoker delegates.
namespace Halfling.Network.Rpc;

/// <summary>
/// Who may call an RPC and where it runs. "Server" is the host of the game (the RpcReflector made with
/// isServer true); a call runs where its receivers say, if its accessibility allows the sender/receiver pair.
/// </summary>
public enum RpcAccessibility
{
	/// <summary>Anyone to anyone.</summary>
	All,
	/// <summary>Anyone to anyone.</summary>
	Anyone,
	/// <summary>Anyone to anyone: runs on clients and on the host.</summary>
	ClientAndHost,
	/// <summary>Only the server may call it.</summary>
	Server,
	/// <summary>Only the host may call it.</summary>
	HostOnly,
	/// <summary>Only the host may call it.</summary>
	FromHost,
	/// <summary>Only a client may call it.</summary>
	Client,
	/// <summary>The server takes part: it calls it, or it runs on the server.</summary>
	ServerOnly,
	/// <summary>It runs only on clients.</summary>
	ClientOnly,
}

internal enum RpcReceiverKind : byte
{
	All,
	Others,
	Clients,
	Server,
	Single,
}

/// <summary>Where an RPC call runs. The default is <see cref="All"/>.</summary>
public readonly struct RpcReceivers
{
	private RpcReceivers(RpcReceiverKind kind, MessengerID target)
	{
		Kind = kind;
		Target = target;
	}

	internal RpcReceiverKind Kind { get; }
	internal MessengerID Target { get; }

	/// <summary>Everyone, the caller included.</summary>
	public static RpcReceivers All => default;
	/// <summary>Everyone but the caller.</summary>
	public static RpcReceivers Others => new RpcReceivers(RpcReceiverKind.Others, MessengerID.Zero);
	/// <summary>Every client (the caller too, if it is one).</summary>
	public static RpcReceivers Clients => new RpcReceivers(RpcReceiverKind.Clients, MessengerID.Zero);
	/// <summary>The server (the caller itself, if it is the server).</summary>
	public static RpcReceivers Server => new RpcReceivers(RpcReceiverKind.Server, MessengerID.Zero);
	public static RpcReceivers Single(MessengerID id) => new RpcReceivers(RpcReceiverKind.Single, id);

	internal static RpcReceivers FromWire(RpcReceiverKind kind, MessengerID target) => new RpcReceivers(kind, target);
}

/// <summary>Marks a method that can be called over the network (it may take an <see cref="RpcInfo"/> last).</summary>
[AttributeUsage(AttributeTargets.Method, Inherited = true)]
public sealed class RpcAttribute : Attribute
{
	public RpcAccessibility Accessibility { get; set; } = RpcAccessibility.All;
	public TransmitMode Mode { get; set; } = TransmitMode.ReliableOrdered;
}

/// <summary>Marks an RpcActionInvoker field that RpcReflector binds to the named RPC method.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class RpcInvokerAttribute : Attribute
{
	public RpcInvokerAttribute(string methodName)
	{
		MethodName = methodName;
	}

	public string MethodName { get; }
}

/// <summary>About the call being run.</summary>
public sealed class RpcInfo
{
	public RpcInfo(MessengerID senderID)
	{
		SenderID = senderID;
	}

	/// <summary>Who called it.</summary>
	public MessengerID SenderID { get; }
}

/// <summary>Calls an RPC on <paramref name="receivers"/>.</summary>
public delegate void RpcActionInvoker(RpcReceivers receivers = default);
public delegate void RpcActionInvoker<T1>(T1 arg1, RpcReceivers receivers = default);
public delegate void RpcActionInvoker<T1, T2>(T1 arg1, T2 arg2, RpcReceivers receivers = default);
public delegate void RpcActionInvoker<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3, RpcReceivers receivers = default);
public delegate void RpcActionInvoker<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, RpcReceivers receivers = default);
public delegate void RpcActionInvoker<T1, T2, T3, T4, T5>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, RpcReceivers receivers = default);
public delegate void RpcActionInvoker<T1, T2, T3, T4, T5, T6>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, RpcReceivers receivers = default);
