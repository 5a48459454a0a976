// Stand-in for the missing Halfling engine: Rand (random draws over a 64-bit source), FastRand (seeded xorshift128+),
// TempFastRand (a pooled FastRand) and CryptoRand (from the system's secure generator).
using System.Security.Cryptography;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Timing;

namespace Halfling.Random;

/// <summary>Random draws of every kind the game uses, built on <see cref="UInt64"/>.</summary>
public abstract class Rand
{
	/// <summary>64 random bits.</summary>
	public abstract ulong UInt64();

	public uint UInt32() => (uint)(UInt64() >> 32);
	/// <summary>A non-negative int.</summary>
	public int Int32() => (int)(UInt64() >> 33);
	/// <summary>An int from min to max, both inclusive.</summary>
	public int Int32(int min, int max)
	{
		if (max <= min)
			return min;
		ulong span = (ulong)((long)max - min) + 1;
		return (int)(min + (long)(UInt64() % span));
	}
	/// <summary>An int from the range's Min to Max, both inclusive.</summary>
	public int Int32(Range<int> range) => Int32(range.Min, range.Max);
	public bool Boolean() => (UInt64() >> 63) != 0;
	/// <summary>True with the given probability.</summary>
	public bool Chance(float probability) => Single() < probability;
	/// <summary>A float in [0, 1).</summary>
	public float Single() => (UInt64() >> 40) * (1f / (1 << 24));
	/// <summary>A float in [min, max).</summary>
	public float Single(float min, float max) => min + (max - min) * Single();
	public float Single(Range<float> range) => Single(range.Min, range.Max);
	/// <summary>A double in [0, 1).</summary>
	public double Double() => (UInt64() >> 11) * (1.0 / (1UL << 53));
	public double Double(double min, double max) => min + (max - min) * Double();
	public Time Time(Time min, Time max) => min + (max - min) * Double();
	public Time Time(Range<Time> range) => Time(range.Min, range.Max);
	/// <summary>An angle in [0, 2π).</summary>
	public Angle Angle() => new Angle(Single() * MathF.PI * 2f);
	public Angle Angle(Angle min, Angle max) => new Angle(Single(min.Radians, max.Radians));
	public Angle Angle(Range<Angle> range) => Angle(range.Min, range.Max);
	public Direction Direction() => new Direction(Single() * MathF.PI * 2f);
	/// <summary>A unit vector in a random direction.</summary>

	/// <summary>A point spread evenly over the shape.</summary>
	public Vector2 PointInside(Rect rect) => new Vector2(rect.X + Single() * rect.Width, rect.Y + Single() * rect.Height);
	public Vector2 PointInside(RotRect rect)
	{
		var p = new Vector2(rect.Location.X + Single() * rect.Size.X, rect.Location.Y + Single() * rect.Size.Y);
		return rect.Rotation.Radians == 0f ? p : p.RotateAround(rect.Center, rect.Rotation.Radians);
	}
	public Vector2 PointInside(Circle circle)
	{
		float r = circle.Radius * MathF.Sqrt(Single());
		return circle.Center + Vector2.FromAngle(Single() * MathF.PI * 2f) * r;
	}
	public Vector2 PointInside(IntRect rect) => PointInside((Rect)rect);

	public T SelectElement<T>(IReadOnlyList<T> list) => list[Int32(0, list.Count - 1)];
	public T SelectElement<T>(IList<T> list) => list[Int32(0, list.Count - 1)];
	public T SelectElement<T>(List<T> list) => list[Int32(0, list.Count - 1)];
	public T SelectElement<T>(T[] array) => array[Int32(0, array.Length - 1)];
	public T SelectElement<T>(IEnumerable<T> items)
	{
		var list = items as IReadOnlyList<T> ?? items.ToList();
		return list[Int32(0, list.Count - 1)];
	}

	/// <summary>Removes a random element from the list and returns it.</summary>
	public T RemoveElement<T>(IList<T> list)
	{
		int i = Int32(0, list.Count - 1);
		T item = list[i];
		list.RemoveAt(i);
		return item;
	}
	public T RemoveElement<T>(List<T> list) => RemoveElement((IList<T>)list);

	/// <summary>Shuffles the list in place (Fisher–Yates).</summary>
	public void RandomizeOrder<T>(IList<T> list)
	{
		for (int i = list.Count - 1; i > 0; i--)
		{
			int j = Int32(0, i);
			(list[i], list[j]) = (list[j], list[i]);
		}
	}
	public void RandomizeOrder<T>(List<T> list) => RandomizeOrder((IList<T>)list);
	public void RandomizeOrder<T>(T[] array) => RandomizeOrder((IList<T>)array);
}

/// <summary>A fast seeded generator (xorshift128+); the same seed always gives the same draws.</summary>
public class FastRand : Rand
{
	ulong _s0, _s1;

	public FastRand(ulong seed) { Reseed(seed); }
	public FastRand(long seed) : this((ulong)seed) { }
	public FastRand(uint seed) : this((ulong)seed) { }
	public FastRand(int seed) : this((ulong)(long)seed) { }
	public FastRand() : this(0UL) { }

	/// <summary>Restarts the sequence from a seed (spread over the state with splitmix64).</summary>
	public void Reseed(ulong seed)
	{
		ulong x = seed;
		_s0 = SplitMix(ref x);
		_s1 = SplitMix(ref x);
		if (_s0 == 0 && _s1 == 0)
			_s1 = 1;
	}
	public void Reseed(long seed) => Reseed((ulong)seed);
	public void Reseed(int seed) => Reseed((ulong)(long)seed);

	static ulong SplitMix(ref ulong x)
	{
		ulong z = x += 0x9E3779B97F4A7C15UL;
		z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
		z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
		return z ^ (z >> 31);
	}

	public void GetState(out ulong s0, out ulong s1)
	{
		s0 = _s0;
		s1 = _s1;
	}

	public void SetState(ulong s0, ulong s1)
	{
		_s0 = s0;
		_s1 = s1;
		if (_s0 == 0 && _s1 == 0)
			_s1 = 1;
	}

	public override ulong UInt64()
	{
		ulong s1 = _s0;
		ulong s0 = _s1;
		_s0 = s0;
		s1 ^= s1 << 23;
		_s1 = s1 ^ s0 ^ (s1 >> 17) ^ (s0 >> 26);
		return _s1 + s0;
	}
}

/// <summary>A pooled FastRand: <see cref="Alloc"/> it with a seed inside a using block.</summary>
public sealed class TempFastRand : FastRand, IDisposable
{
	static readonly Pool<TempFastRand> s_pool = new(() => new TempFastRand());

	TempFastRand() { }

	public static TempFastRand Alloc(ulong seed)
	{
		var r = s_pool.Take();
		r.Reseed(seed);
		return r;
	}

	public void Dispose() => s_pool.Return(this);
}

/// <summary>Draws from the system's cryptographic generator (not reproducible).</summary>
public sealed class CryptoRand : Rand
{
	public static readonly CryptoRand Instance = new();

	readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();
	readonly byte[] _buffer = new byte[8];

	public override ulong UInt64()
	{
		lock (_buffer)
		{
			_rng.GetBytes(_buffer);
			return BitConverter.ToUInt64(_buffer, 0);
		}
	}
}
