// Stand-in for the missing Halfling engine: pooled temporary objects (TempStringBuilder, TempArray, TempWrapper, TempMemoryStream).
using System.Collections.Concurrent;
using System.Text;

namespace Halfling.Pooling;

/// <summary>A pooled StringBuilder: <c>using var t = TempStringBuilder.Alloc(out var sb);</c>.</summary>
public sealed class TempStringBuilder : IDisposable
{
	static readonly Pool<TempStringBuilder> s_pool = new(() => new TempStringBuilder());

	public StringBuilder StringBuilder { get; } = new StringBuilder();

	TempStringBuilder() { }

	public static TempStringBuilder Alloc() => s_pool.Take();

	public static TempStringBuilder Alloc(out StringBuilder builder)
	{
		var t = s_pool.Take();
		builder = t.StringBuilder;
		return t;
	}

	public static implicit operator StringBuilder(TempStringBuilder t) => t.StringBuilder;

	public override string ToString() => StringBuilder.ToString();

	public void Dispose()
	{
		StringBuilder.Clear();
		s_pool.Return(this);
	}
}

/// <summary>A pooled, zeroed array: AllocExact gives exactly the length asked for, AllocMin at least that many.</summary>
public readonly struct TempArray<T> : IDisposable
{
	static readonly ConcurrentDictionary<int, ConcurrentBag<T[]>> s_pools = new();

	public readonly T[] Array;

	TempArray(T[] array) { Array = array; }

	public int Length => Array.Length;
	public ref T this[int index] => ref Array[index];

	public static TempArray<T> AllocExact(int length)
	{
		var bag = s_pools.GetOrAdd(length, _ => new ConcurrentBag<T[]>());
		return new TempArray<T>(bag.TryTake(out var array) ? array : new T[length]);
	}

	public static TempArray<T> AllocExact(int length, out T[] array)
	{
		var t = AllocExact(length);
		array = t.Array;
		return t;
	}

	public static TempArray<T> AllocMin(int minLength) => AllocExact(minLength);

	public static TempArray<T> AllocMin(int minLength, out T[] array) => AllocExact(minLength, out array);

	public static implicit operator T[](TempArray<T> t) => t.Array;

	public void Dispose()
	{
		if (Array == null)
			return;
		System.Array.Clear(Array, 0, Array.Length);
		s_pools.GetOrAdd(Array.Length, _ => new ConcurrentBag<T[]>()).Add(Array);
	}
}

/// <summary>A pooled box around a value, for passing state through an object parameter without a closure.</summary>
public sealed class TempWrapper<T> : IDisposable
{
	static readonly Pool<TempWrapper<T>> s_pool = new(() => new TempWrapper<T>());

	public T Value;

	TempWrapper() { Value = default!; }

	public static TempWrapper<T> Alloc(T value)
	{
		var w = s_pool.Take();
		w.Value = value;
		return w;
	}

	public void Dispose()
	{
		Value = default!;
		s_pool.Return(this);
	}
}

/// <summary>A pooled MemoryStream with a BinaryWriter and BinaryReader over it.</summary>
public sealed class TempMemoryStream : MemoryStream
{
	static readonly Pool<TempMemoryStream> s_pool = new(() => new TempMemoryStream());

	public BinaryWriter Writer { get; }
	public BinaryReader Reader { get; }

	TempMemoryStream()
	{
		Writer = new BinaryWriter(this, Encoding.UTF8, leaveOpen: true);
		Reader = new BinaryReader(this, Encoding.UTF8, leaveOpen: true);
	}

	public static TempMemoryStream Alloc() => s_pool.Take();

	protected override void Dispose(bool disposing)
	{
		// The stream is not closed: it is emptied and goes back to the pool.
		Writer.Flush();
		SetLength(0);
		Position = 0;
		s_pool.Return(this);
	}
}
