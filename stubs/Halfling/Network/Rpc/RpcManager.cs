// Stand-in for the missing Halfling engine: RpcManager (named calls over a channel) and RpcReflector (binds [Rpc] methods and [RpcInvoker] fields).
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Halfling.Logging;
using Halfling.Serialization.Binary;

namespace Halfling.Network.Rpc;

/// <summary>
/// Calls by name over one channel. A call carries the RPC's name, the caller's ID, its receivers and
/// its arguments (written by the BinarySerializer). The server passes on a client's call to the other
/// clients it is meant for, so a star of connections behaves as if everyone were connected.
/// </summary>
public sealed class RpcManager
{
	private sealed class Rpc
	{
		public string Name = "";
		public RpcAccessibility Accessibility;
		public TransmitMode Mode;
		public Type[] ArgTypes = Type.EmptyTypes;
		public Func<BinaryReader, object?>[] ArgReaders = Array.Empty<Func<BinaryReader, object?>>();
		public Action<object?[], RpcInfo> Run = null!;
	}

	private readonly NetworkMessenger _messenger;
	private readonly IChannel _channel;
	private readonly BinarySerializer _serializer;
	private readonly bool _isServer;
	private readonly int _sequenceChannel;
	private readonly Dictionary<string, Rpc> _rpcs = new();
	private readonly Dictionary<Delegate, Rpc> _invokers = new();

	internal RpcManager(NetworkMessenger messenger, IChannel channel, BinarySerializer serializer, bool isServer, int sequenceChannel)
	{
		_messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
		_channel = channel ?? throw new ArgumentNullException(nameof(channel));
		_serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
		_isServer = isServer;
		_sequenceChannel = sequenceChannel;
		_channel.MessageReceived += OnMessageReceived;
	}

	/// <summary>Registers <paramref name="action"/> as the RPC <paramref name="name"/> and returns the invoker that calls it.</summary>
	public RpcActionInvoker<T> RegisterRpc<T>(Action<T> action, string name, RpcAccessibility accessibility = RpcAccessibility.All)
	{
		if (action == null) throw new ArgumentNullException(nameof(action));
		Rpc rpc = Add(name, accessibility, TransmitMode.ReliableOrdered, new[] { typeof(T) }, (args, _) => action((T)args[0]!));
		return (RpcActionInvoker<T>)CreateInvoker(typeof(RpcActionInvoker<T>), rpc);
	}

	/// <summary>Forgets the RPC that <paramref name="invoker"/> calls, so that its name can be registered again.</summary>
	public void UnregisterRpc(Delegate invoker)
	{
		if (invoker != null && _invokers.TryGetValue(invoker, out Rpc? rpc))
		{
			_invokers.Remove(invoker);
			_rpcs.Remove(rpc.Name);
		}
	}

	internal bool IsRegistered(string name) => _rpcs.ContainsKey(name);

	/// <summary>Registers an [Rpc] method of <paramref name="target"/>.</summary>
	internal void AddMethod(object target, MethodInfo method, RpcAttribute attribute)
	{
		ParameterInfo[] parameters = method.GetParameters();
		bool takesInfo = parameters.Length > 0 && parameters[parameters.Length - 1].ParameterType == typeof(RpcInfo);
		Type[] argTypes = parameters.Take(parameters.Length - (takesInfo ? 1 : 0)).Select(p => p.ParameterType).ToArray();
		Add(method.Name, attribute.Accessibility, attribute.Mode, argTypes, (args, info) =>
		{
			object?[] callArgs = args;
			if (takesInfo)
			{
				callArgs = new object?[args.Length + 1];
				args.CopyTo(callArgs, 0);
				callArgs[args.Length] = info;
			}
			try
			{
				method.Invoke(target, callArgs);
			}
			catch (TargetInvocationException e) when (e.InnerException != null)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			}
		});
	}

	/// <summary>An invoker of type <paramref name="invokerType"/> (an RpcActionInvoker) for the RPC <paramref name="name"/>.</summary>
	internal Delegate CreateInvoker(Type invokerType, string name)
	{
		if (!_rpcs.TryGetValue(name, out Rpc? rpc))
			throw new InvalidOperationException($"No RPC named '{name}' is registered.");
		return CreateInvoker(invokerType, rpc);
	}

	private Rpc Add(string name, RpcAccessibility accessibility, TransmitMode mode, Type[] argTypes, Action<object?[], RpcInfo> run)
	{
		if (string.IsNullOrEmpty(name)) throw new ArgumentException("An RPC needs a name.", nameof(name));
		if (argTypes.Length > 6) throw new NotSupportedException($"RPC '{name}' has more than 6 arguments.");
		if (_rpcs.ContainsKey(name)) throw new InvalidOperationException($"An RPC named '{name}' is already registered.");
		var rpc = new Rpc
		{
			Name = name,
			Accessibility = accessibility,
			Mode = mode,
			ArgTypes = argTypes,
			ArgReaders = argTypes.Select(CreateArgReader).ToArray(),
			Run = run,
		};
		_rpcs.Add(name, rpc);
		return rpc;
	}

	// A nullable value type goes as a presence flag and then its value (the serializer writes no null
	// marker for value types).
	private void WriteArg(BinaryWriter writer, object? value, Type type)
	{
		Type? underlying = Nullable.GetUnderlyingType(type);
		if (underlying == null)
		{
			_serializer.Write(writer, value, type);
			return;
		}
		writer.Write(value != null);
		if (value != null)
			_serializer.Write(writer, value, underlying);
	}

	private Func<BinaryReader, object?> CreateArgReader(Type type)
	{
		Type? underlying = Nullable.GetUnderlyingType(type);
		MethodInfo readArg = typeof(RpcManager).GetMethod(nameof(ReadArg), BindingFlags.Instance | BindingFlags.NonPublic)!
			.MakeGenericMethod(underlying ?? type);
		var read = (Func<BinaryReader, object?>)Delegate.CreateDelegate(typeof(Func<BinaryReader, object?>), this, readArg);
		if (underlying == null)
			return read;
		return reader => reader.ReadBoolean() ? read(reader) : null;
	}

	private object? ReadArg<T>(BinaryReader reader) => _serializer.Read<T>(reader);

	private Delegate CreateInvoker(Type invokerType, Rpc rpc)
	{
		Type[] argTypes = invokerType.IsGenericType ? invokerType.GetGenericArguments() : Type.EmptyTypes;
		if (!argTypes.SequenceEqual(rpc.ArgTypes))
		{
			throw new InvalidOperationException($"The invoker {invokerType.Name}<{string.Join(", ", argTypes.Select(t => t.Name))}> "
				+ $"doesn't match the arguments of RPC '{rpc.Name}' ({string.Join(", ", rpc.ArgTypes.Select(t => t.Name))}).");
		}
		Action<object?[], RpcReceivers> send = (args, receivers) => Invoke(rpc, args, receivers);
		MethodInfo bind = typeof(RpcManager).GetMethod("Bind" + argTypes.Length, BindingFlags.Static | BindingFlags.NonPublic)!;
		if (argTypes.Length > 0)
			bind = bind.MakeGenericMethod(argTypes);
		var invoker = (Delegate)bind.Invoke(null, new object[] { send })!;
		_invokers[invoker] = rpc;
		return invoker;
	}

	private static Delegate Bind0(Action<object?[], RpcReceivers> send) => new RpcActionInvoker(r => send(Array.Empty<object?>(), r));
	private static Delegate Bind1<T1>(Action<object?[], RpcReceivers> send) => new RpcActionInvoker<T1>((a, r) => send(new object?[] { a }, r));
	private static Delegate Bind2<T1, T2>(Action<object?[], RpcReceivers> send) => new RpcActionInvoker<T1, T2>((a, b, r) => send(new object?[] { a, b }, r));
	private static Delegate Bind3<T1, T2, T3>(Action<object?[], RpcReceivers> send)
		=> new RpcActionInvoker<T1, T2, T3>((a, b, c, r) => send(new object?[] { a, b, c }, r));
	private static Delegate Bind4<T1, T2, T3, T4>(Action<object?[], RpcReceivers> send)
		=> new RpcActionInvoker<T1, T2, T3, T4>((a, b, c, d, r) => send(new object?[] { a, b, c, d }, r));
	private static Delegate Bind5<T1, T2, T3, T4, T5>(Action<object?[], RpcReceivers> send)
		=> new RpcActionInvoker<T1, T2, T3, T4, T5>((a, b, c, d, e, r) => send(new object?[] { a, b, c, d, e }, r));
	private static Delegate Bind6<T1, T2, T3, T4, T5, T6>(Action<object?[], RpcReceivers> send)
		=> new RpcActionInvoker<T1, T2, T3, T4, T5, T6>((a, b, c, d, e, f, r) => send(new object?[] { a, b, c, d, e, f }, r));

	/// <summary>Whether a call from the server (or not) may run on the server (or not).</summary>
	private static bool IsAllowed(RpcAccessibility accessibility, bool senderIsServer, bool receiverIsServer) => accessibility switch
	{
		RpcAccessibility.Server or RpcAccessibility.HostOnly or RpcAccessibility.FromHost => senderIsServer,
		RpcAccessibility.Client => !senderIsServer,
		RpcAccessibility.ServerOnly => senderIsServer || receiverIsServer,
		RpcAccessibility.ClientOnly => !receiverIsServer,
		_ => true,
	};

	/// <summary>A call made here: sent to the peers it concerns first, then run here if this is a receiver.</summary>
	private void Invoke(Rpc rpc, object?[] args, RpcReceivers receivers)
	{
		MessengerID self = _messenger.UniqueID;
		bool toPeers = receivers.Kind switch
		{
			RpcReceiverKind.Server => !_isServer,
			RpcReceiverKind.Single => receivers.Target != self,
			_ => true,
		};
		if (toPeers && _channel.IsOpen)
		{
			// A client reaches everyone through the server, which passes the call on.
			Func<MessengerID, bool>? predicate = _isServer && receivers.Kind == RpcReceiverKind.Single
				? id => id == receivers.Target
				: null;
			using MessageData data = MessageData.Alloc();
			BinaryWriter writer = data.GetWriter(true);
			writer.Write(rpc.Name);
			writer.Write((ulong)self);
			writer.Write((byte)receivers.Kind);
			writer.Write((ulong)receivers.Target);
			for (int i = 0; i < args.Length; i++)
				WriteArg(writer, args[i], rpc.ArgTypes[i]);
			_channel.SendMessage(data, rpc.Mode, _sequenceChannel, predicate);
		}

		if (IsReceiver(receivers, self, self) && IsAllowed(rpc.Accessibility, _isServer, _isServer))
			rpc.Run(args, new RpcInfo(self));
	}

	private bool IsReceiver(RpcReceivers receivers, MessengerID caller, MessengerID self) => receivers.Kind switch
	{
		RpcReceiverKind.All => true,
		RpcReceiverKind.Others => caller != self,
		RpcReceiverKind.Clients => !_isServer,
		RpcReceiverKind.Server => _isServer,
		_ => receivers.Target == self,
	};

	private void OnMessageReceived(object? sender, MessageReceivedEventArgs e)
	{
		BinaryReader reader = e.Message.Data.GetReader(true);
		string name = reader.ReadString();
		var caller = (MessengerID)reader.ReadUInt64();
		var receivers = RpcReceivers.FromWire((RpcReceiverKind)reader.ReadByte(), (MessengerID)reader.ReadUInt64());
		MessengerID self = _messenger.UniqueID;
		_rpcs.TryGetValue(name, out Rpc? rpc);

		if (_isServer)
		{
			// Pass a client's call on to the other clients it is meant for.
			Func<MessengerID, bool>? forwardTo = receivers.Kind switch
			{
				RpcReceiverKind.All or RpcReceiverKind.Others or RpcReceiverKind.Clients => id => id != caller,
				RpcReceiverKind.Single when receivers.Target != self => id => id == receivers.Target && id != caller,
				_ => null,
			};
			if (forwardTo != null && _channel.IsOpen)
				_channel.SendMessage(e.Message.Data, rpc?.Mode ?? TransmitMode.ReliableOrdered, _sequenceChannel, forwardTo);
		}

		if (!IsReceiver(receivers, caller, self))
			return;
		if (rpc == null)
		{
			Logger.Log($"RPC '{name}' from {caller} dropped: no RPC of that name is registered.");
			return;
		}
		// A client hears the server directly; a call passed on by the server comes from another client.
		bool callerIsServer = !_isServer && e.Message.SenderID == caller;
		if (!IsAllowed(rpc.Accessibility, callerIsServer, _isServer))
		{
			Logger.Log($"RPC '{name}' from {caller} dropped: its accessibility is {rpc.Accessibility}.");
			return;
		}
		object?[] args = new object?[rpc.ArgReaders.Length];
		for (int i = 0; i < args.Length; i++)
			args[i] = rpc.ArgReaders[i](reader);
		rpc.Run(args, new RpcInfo(caller));
	}
}

/// <summary>
/// Makes the RPCs of objects callable over a channel: each [Rpc] method of an object (and of its base
/// classes) is registered by its name, and each [RpcInvoker] field is set to an invoker of the method it names.
/// </summary>
public sealed class RpcReflector
{
	/// <param name="isServer">Whether this side is the game's host.</param>
	/// <param name="sequenceChannel">The ordering lane the calls travel on.</param>
	public RpcReflector(NetworkMessenger messenger, IChannel channel, BinarySerializer serializer, bool isServer, int sequenceChannel = 0)
	{
		Manager = new RpcManager(messenger, channel, serializer, isServer, sequenceChannel);
	}

	public RpcManager Manager { get; }

	public void RegisterRpcsFor(object target)
	{
		if (target == null) throw new ArgumentNullException(nameof(target));
		const BindingFlags DECLARED = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		// Most derived first, so that an override with its own [Rpc] wins over the base method; a
		// base method registered for an override still runs the override.
		var types = new List<Type>();
		for (Type? t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
			types.Add(t);
		var names = new HashSet<string>();
		foreach (Type type in types)
		{
			foreach (MethodInfo method in type.GetMethods(DECLARED))
			{
				RpcAttribute? attribute = method.GetCustomAttribute<RpcAttribute>(inherit: true);
				if (attribute != null && names.Add(method.Name))
					Manager.AddMethod(target, method, attribute);
			}
		}
		foreach (Type type in types)
		{
			foreach (FieldInfo field in type.GetFields(DECLARED))
			{
				RpcInvokerAttribute? attribute = field.GetCustomAttribute<RpcInvokerAttribute>();
				if (attribute == null) continue;
				if (!names.Contains(attribute.MethodName))
					throw new InvalidOperationException($"{type.Name}.{field.Name} names RPC method '{attribute.MethodName}', which {target.GetType().Name} doesn't have.");
				field.SetValue(target, Manager.CreateInvoker(field.FieldType, attribute.MethodName));
			}
		}
	}
}
