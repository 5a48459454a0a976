// Stand-in for the missing Halfling engine: the object pools (Pool<T> used by the Temp* types, ObjectPool<T>, ReferenceCounted).
using System.Collections.Concurrent;

namespace Halfling.Pooling;

/// <summary>A thread-safe free list of reusable objects.</summary>
public sealed class Pool<T> where T : class
{
	readonly ConcurrentBag<T> _free = new();
	readonly Func<T> _create;

	public Pool(Func<T> create) { _create = create; }


	public T Take() => _free.TryTake(out var item) ? item : _create();

	public void Return(T item) => _free.Add(item);
}

/// <summary>Makes a new object for a pool.</summary>
public delegate T Allocator<out T>();

/// <summary>
/// A per-type pool that game classes configure: <see cref="Allocator"/> makes a new object, <see cref="Initializer"/>
/// readies every object handed out, <see cref="Deinitializer"/> clears every object given back.
/// </summary>
public static class ObjectPool<T> where T : class
{
	public delegate void InitializerFunc(ref T obj);

	static readonly ConcurrentBag<T> s_free = new();

	public static Allocator<T>? Allocator { get; set; }
	public static InitializerFunc? Initializer { get; set; }
	public static Action<T>? Deinitializer { get; set; }

	public static T Alloc()
	{
		if (!s_free.TryTake(out var obj))
		{
			var allocator = Allocator ?? throw new InvalidOperationException("ObjectPool<" + typeof(T).Name + ">.Allocator is not set.");
			obj = allocator();
		}
		Initializer?.Invoke(ref obj);
		return obj;
	}

	public static void Recycle(T obj)
	{
		Deinitializer?.Invoke(obj);
		s_free.Add(obj);
	}
}

/// <summary>
/// An object shared by several owners: each <see cref="Retain"/> adds an owner, each <see cref="Release"/> drops one, and
/// the last release calls <see cref="Destroy"/> (which pooled subclasses use to go back to their pool).
/// Subclasses set <see cref="_refCount"/> to 1 when they hand a fresh object out.
/// </summary>
public abstract class ReferenceCounted : IDisposable
{
	protected int _refCount = 1;

	public int RefCount => Volatile.Read(ref _refCount);

	/// <summary>Adds an ownership; the object is returned so that the new owner can release it with a using.</summary>
	public ReferenceCounted Retain()
	{
		if (Interlocked.Increment(ref _refCount) <= 1)
			throw new InvalidOperationException(GetType().Name + " was retained after it was destroyed.");
		return this;
	}

	public void Release()
	{
		int count = Interlocked.Decrement(ref _refCount);
		if (count == 0)
			Destroy();
		else if (count < 0)
			throw new InvalidOperationException(GetType().Name + " was released more times than it was retained.");
	}

	/// <summary>Releases one ownership, as <see cref="Release"/> does, so that an owner can hold it in a using.</summary>
	public void Dispose() => Release();

	/// <summary>Called when the last owner releases the object.</summary>
	protected abstract void Destroy();

	public override string ToString() => GetType().Name + " (refs " + RefCount + ")";
}
