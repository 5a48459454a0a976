// Stand-in for the missing Halfling engine: particle data (ParticleDataID, ParticleDataType and ParticleSystemState, which keeps each data item of every particle in unmanaged arrays).
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Halfling.Particles;

/// <summary>The kind of value a particle data item holds.</summary>
public enum ParticleDataType
{
	Float = 0,
	Angle,
	Int32,
	Int = Int32,
	Vector2,
	Vector3,
	Vector4,
	IntVector2,
	IntVector3,
	IntVector4,
	Color,
	Rect,
}

/// <summary>How particles are taken out of the arrays.</summary>
public enum ParticleDeleteMode
{
	/// <summary>The last particles move into the freed places.</summary>
	SwapWithLast = 0,
	/// <summary>The particles after the freed places move down, keeping their order.</summary>
	Shift,
}

/// <summary>Whether an effect draws its particles in a system of its own or in one shared by every effect of the same kind.</summary>
public enum ParticleEffectSharing
{
	None = 0,
	Global,
}

/// <summary>The name of a particle data item ("location", "velocity", ...); equal names give equal IDs. In data it is its name.</summary>
public readonly struct ParticleDataID : IEquatable<ParticleDataID>, IGenericSerializable
{
	private static readonly ConcurrentDictionary<string, int> s_ids = new(StringComparer.Ordinal);
	private static int s_next;

	private ParticleDataID(string name, int id)
	{
		Name = name;
		ID = id;
	}

	[GenericConstructor]
	public ParticleDataID(GenericSerialReader reader)
		: this(Allocate(reader.Read<string>()))
	{
	}

	private ParticleDataID(ParticleDataID other)
		: this(other.Name, other.ID)
	{
	}

	public string Name { get; }
	public int ID { get; }

	public static ParticleDataID Allocate(string name)
	{
		if (name == null)
			throw new ArgumentNullException(nameof(name));
		return new ParticleDataID(name, s_ids.GetOrAdd(name, _ => Interlocked.Increment(ref s_next)));
	}

	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member) => writer.Write(Name);

	public bool Equals(ParticleDataID other) => ID == other.ID;
	public override bool Equals(object? obj) => obj is ParticleDataID o && Equals(o);
	public override int GetHashCode() => ID;
	public static bool operator ==(ParticleDataID a, ParticleDataID b) => a.ID == b.ID;
	public static bool operator !=(ParticleDataID a, ParticleDataID b) => a.ID != b.ID;
	public override string ToString() => Name ?? "(none)";
}

/// <summary>
/// The particles of a system: for each data item, one unmanaged array with a value per particle,
/// so updaters can work on pointers. Every system has "age" and "lifetime" (floats, seconds).
/// </summary>
public sealed unsafe class ParticleSystemState : IDisposable
{
	public static readonly ParticleDataID Age = ParticleDataID.Allocate("age");
	public static readonly ParticleDataID Lifetime = ParticleDataID.Allocate("lifetime");

	private sealed class Channel
	{
		public ParticleDataType Type;
		public int Size;
		public byte* Data;
	}

	private readonly Dictionary<int, Channel> _channels = new();
	private readonly List<Channel> _channelList = new();

	public ParticleSystemState(ParticleSystemDef def)
	{
		Def = def ?? throw new ArgumentNullException(nameof(def));
		Capacity = 16;
		GetChannel(Age, ParticleDataType.Float);
		GetChannel(Lifetime, ParticleDataType.Float);
		foreach (var pair in def.Data)
			GetChannel(ParticleDataID.Allocate(pair.Key), pair.Value);
	}

	public ParticleSystemDef Def { get; }
	public int ParticleCount { get; private set; }
	public int Capacity { get; private set; }
	public bool IsDisposed { get; private set; }

	public static int SizeOf(ParticleDataType type) => type switch
	{
		ParticleDataType.Float or ParticleDataType.Angle or ParticleDataType.Int32 => 4,
		ParticleDataType.Vector2 or ParticleDataType.IntVector2 => 8,
		ParticleDataType.Vector3 or ParticleDataType.IntVector3 => 12,
		_ => 16,
	};

	/// <summary>
	/// The array of a data item (one value per particle, particle 0 first), made zeroed if the
	/// system has no such item yet. It stays valid until particles are next added.
	/// </summary>
	public void* GetParticleData(ParticleDataID id, ParticleDataType type = ParticleDataType.Float) => GetChannel(id, type).Data;

	public bool HasParticleData(ParticleDataID id) => _channels.ContainsKey(id.ID);

	private Channel GetChannel(ParticleDataID id, ParticleDataType type)
	{
		if (IsDisposed)
			throw new ObjectDisposedException(nameof(ParticleSystemState));
		if (_channels.TryGetValue(id.ID, out var channel))
		{
			if (channel.Size != SizeOf(type))
				throw new InvalidOperationException($"Particle data '{id}' is {channel.Type}, not {type}.");
			return channel;
		}
		channel = new Channel { Type = type, Size = SizeOf(type) };
		channel.Data = (byte*)Marshal.AllocHGlobal(channel.Size * Capacity);
		new Span<byte>(channel.Data, channel.Size * Capacity).Clear();
		_channels.Add(id.ID, channel);
		_channelList.Add(channel);
		return channel;
	}

	/// <summary>Adds up to <paramref name="count"/> zeroed particles (fewer at the def's maximum); returns the index of the first.</summary>
	public int AddParticles(int count, out int added)
	{
		added = Math.Max(0, Math.Min(count, Def.MaxParticles - ParticleCount));
		int start = ParticleCount;
		if (ParticleCount + added > Capacity)
		{
			int capacity = Capacity;
			while (capacity < ParticleCount + added)
				capacity *= 2;
			foreach (Channel c in _channelList)
			{
				var data = (byte*)Marshal.AllocHGlobal(c.Size * capacity);
				Buffer.MemoryCopy(c.Data, data, c.Size * capacity, c.Size * ParticleCount);
				Marshal.FreeHGlobal((IntPtr)c.Data);
				c.Data = data;
			}
			Capacity = capacity;
		}
		foreach (Channel c in _channelList)
			new Span<byte>(c.Data + c.Size * start, c.Size * added).Clear();
		ParticleCount += added;
		return start;
	}

	/// <summary>Takes out <paramref name="count"/> particles from <paramref name="index"/>.</summary>
	public void RemoveParticles(int index, int count, ParticleDeleteMode mode)
	{
		if (index < 0 || count < 0 || index + count > ParticleCount)
			throw new ArgumentOutOfRangeException(nameof(count));
		foreach (Channel c in _channelList)
		{
			if (mode == ParticleDeleteMode.Shift)
			{
				Buffer.MemoryCopy(c.Data + c.Size * (index + count), c.Data + c.Size * index, c.Size * (Capacity - index), c.Size * (ParticleCount - index - count));
			}
			else
			{
				// The last 'count' particles (those not themselves removed) fill the gap.
				int moveFrom = Math.Max(index + count, ParticleCount - count);
				int moved = ParticleCount - moveFrom;
				Buffer.MemoryCopy(c.Data + c.Size * moveFrom, c.Data + c.Size * index, c.Size * count, c.Size * moved);
			}
		}
		ParticleCount -= count;
	}

	public void Clear() => ParticleCount = 0;

	public void Dispose()
	{
		if (IsDisposed)
			return;
		IsDisposed = true;
		foreach (Channel c in _channelList)
			Marshal.FreeHGlobal((IntPtr)c.Data);
		_channelList.Clear();
		_channels.Clear();
		ParticleCount = 0;
		GC.SuppressFinalize(this);
	}

	~ParticleSystemState()
	{
		foreach (Channel c in _channelList)
			Marshal.FreeHGlobal((IntPtr)c.Data);
	}
}
