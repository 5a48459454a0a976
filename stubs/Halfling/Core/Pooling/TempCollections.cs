// Stand-in for the missing Halfling engine: pooled temporary collections (TempList, TempHashSet, TempDictionary, TempQueue,
// TempReversibleDictionary, TempMinQueue), each allocated with Alloc and returned to its pool by Dispose.
using Halfling.Collections;

namespace Halfling.Pooling;

/// <summary>A pooled List: <c>using var list = TempList&lt;T&gt;.Alloc();</c>. Disposing clears it and gives it back.</summary>
public sealed class TempList<T> : List<T>, IDisposable
{
	static readonly Pool<TempList<T>> s_pool = new(() => new TempList<T>());

	TempList() { }

	public static TempList<T> Alloc() => s_pool.Take();

	public static TempList<T> Alloc(IEnumerable<T> items)
	{
		var list = s_pool.Take();
		list.AddRange(items);
		return list;
	}

	public static TempList<T> Alloc(out TempList<T> list) => list = s_pool.Take();

	public void Dispose()
	{
		Clear();
		s_pool.Return(this);
	}
}

public sealed class TempHashSet<T> : HashSet<T>, IDisposable
{
	static readonly Pool<TempHashSet<T>> s_pool = new(() => new TempHashSet<T>());

	TempHashSet() { }

	public static TempHashSet<T> Alloc() => s_pool.Take();

	public static TempHashSet<T> Alloc(IEnumerable<T> items)
	{
		var set = s_pool.Take();
		set.UnionWith(items);
		return set;
	}

	public static TempHashSet<T> Alloc(out TempHashSet<T> set) => set = s_pool.Take();

	public void Dispose()
	{
		Clear();
		s_pool.Return(this);
	}
}

public sealed class TempDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IDisposable
{
	static readonly Pool<TempDictionary<TKey, TValue>> s_pool = new(() => new TempDictionary<TKey, TValue>());

	TempDictionary() { }

	public static TempDictionary<TKey, TValue> Alloc() => s_pool.Take();

	public static TempDictionary<TKey, TValue> Alloc(IEnumerable<KeyValuePair<TKey, TValue>> items)
	{
		var dict = s_pool.Take();
		foreach (var kv in items)
			dict[kv.Key] = kv.Value;
		return dict;
	}

	public static TempDictionary<TKey, TValue> Alloc(out TempDictionary<TKey, TValue> dict) => dict = s_pool.Take();

	public void Dispose()
	{
		Clear();
		s_pool.Return(this);
	}
}

public sealed class TempQueue<T> : Queue<T>, IDisposable
{
	static readonly Pool<TempQueue<T>> s_pool = new(() => new TempQueue<T>());

	TempQueue() { }

	public static TempQueue<T> Alloc() => s_pool.Take();

	public static TempQueue<T> Alloc(IEnumerable<T> items)
	{
		var queue = s_pool.Take();
		foreach (var item in items)
			queue.Enqueue(item);
		return queue;
	}

	public void Dispose()
	{
		Clear();
		s_pool.Return(this);
	}
}

public sealed class TempReversibleDictionary<TKey, TValue> : ReversibleDictionary<TKey, TValue>, IDisposable
{
	static readonly Pool<TempReversibleDictionary<TKey, TValue>> s_pool = new(() => new TempReversibleDictionary<TKey, TValue>());

	TempReversibleDictionary() { }

	public static TempReversibleDictionary<TKey, TValue> Alloc() => s_pool.Take();

	public void Dispose()
	{
		Clear();
		s_pool.Return(this);
	}
}

/// <summary>A pooled MinQueue; each Alloc sets the comparer that orders it.</summary>
public sealed class TempMinQueue<T> : MinQueue<T>, IDisposable
{
	static readonly Pool<TempMinQueue<T>> s_pool = new(() => new TempMinQueue<T>());

	TempMinQueue() : base(Comparer<T>.Default) { }

	public static TempMinQueue<T> Alloc(IComparer<T> comparer)
	{
		var queue = s_pool.Take();
		queue.Comparer = comparer;
		return queue;
	}

	public static TempMinQueue<T> Alloc() => Alloc(Comparer<T>.Default);

	public void Dispose()
	{
		Clear();
		s_pool.Return(this);
	}
}
