// Stands in for the missing Halfling engine: SerialState, the context of one serialization operation (custom objects, tracked references).
using System.Runtime.CompilerServices;

namespace Halfling.Serialization;

/// <summary>
/// The context of a (nested) serialization operation on this thread. Custom objects set on an
/// operation are seen by the operations begun inside it; tracked objects (shared references) are
/// kept by the outermost operation, so they are seen by the whole read or write.
/// </summary>
public sealed class SerialState : IDisposable
{
	[ThreadStatic] static SerialState? t_current;
	[ThreadStatic] static SerialState? t_ambient;

	readonly SerialState? _parent;
	readonly SerialState? _previous;
	readonly SerialState _owner;
	readonly bool _ambient;
	Dictionary<Type, object?>? _typed;
	Dictionary<string, object?>? _named;
	bool _disposed;

	// Kept by the owner (outermost operation) only; locked, since parallel reads share them.
	Dictionary<object, object>? _tracked;
	Dictionary<object, Dictionary<object, object>>? _written;

	SerialState(SerialState? parent, SerialState? previous, bool ambient)
	{
		_parent = parent;
		_previous = previous;
		_ambient = ambient;
		_owner = parent == null || parent._ambient ? this : parent._owner;
	}

	/// <summary>The innermost operation begun on this thread; null while none is open (the game tells loading by it).</summary>
	public static SerialState? CurrentOperation => t_current;

	/// <summary>The innermost operation begun on this thread (an empty one if none was begun), for the serializers' own use.</summary>
	internal static SerialState Current => t_current ?? (t_ambient ??= new SerialState(null, null, true));

	/// <summary>True while an operation begun with <see cref="BeginOperation"/> is open on this thread.</summary>
	internal static bool IsActive => t_current != null;

	/// <summary>
	/// Begins an operation inside <paramref name="parent"/> (by default the current one) and makes
	/// it current on this thread until it is disposed.
	/// </summary>
	public static SerialState BeginOperation(SerialState? parent = null)
	{
		var state = new SerialState(parent ?? Current, t_current, false);
		t_current = state;
		return state;
	}

	public void Dispose()
	{
		if (_disposed)
			return;
		_disposed = true;
		if (t_current == this)
			t_current = _previous;
	}

	/// <summary>Sets an object that readers find by its type <typeparamref name="T"/>.</summary>
	public void SetCustomObject<T>(T obj)
	{
		lock (this)
			(_typed ??= new Dictionary<Type, object?>())[typeof(T)] = obj;
	}

	/// <summary>Sets an object that readers find by <paramref name="key"/>.</summary>
	public void SetCustomObject(string key, object? obj)
	{
		lock (this)
			(_named ??= new Dictionary<string, object?>())[key] = obj;
	}

	/// <summary>
	/// The object set for <typeparamref name="T"/> on this operation or an enclosing one (an object
	/// set under a derived or implementing type also answers); default if none.
	/// </summary>
	public T GetCustomObject<T>()
	{
		for (var s = this; s != null; s = s._parent)
		{
			lock (s)
			{
				if (s._typed != null && s._typed.TryGetValue(typeof(T), out object? exact))
					return (T)exact!;
			}
		}
		for (var s = this; s != null; s = s._parent)
		{
			lock (s)
			{
				if (s._typed == null)
					continue;
				foreach (var pair in s._typed)
				{
					if (pair.Value is T match)
						return match;
				}
			}
		}
		return default!;
	}

	/// <summary>The object set for <paramref name="key"/> on this operation or an enclosing one; null if none.</summary>
	public object? GetCustomObject(string key)
	{
		for (var s = this; s != null; s = s._parent)
		{
			lock (s)
			{
				if (s._named != null && s._named.TryGetValue(key, out object? value))
					return value;
			}
		}
		return null;
	}

	/// <summary>
	/// Records <paramref name="obj"/> as the object read from the source <paramref name="key"/>
	/// (a reader's SourceKey), so references to that source give back this instance.
	/// </summary>
	public void TrackObject(object key, object obj)
	{
		var owner = _owner;
		lock (owner)
			(owner._tracked ??= new Dictionary<object, object>(ReferenceComparer.Instance))[key] = obj;
	}

	internal bool TryGetTrackedObject(object key, out object obj)
	{
		var owner = _owner;
		lock (owner)
		{
			if (owner._tracked != null && owner._tracked.TryGetValue(key, out obj!))
				return true;
		}
		obj = null!;
		return false;
	}

	/// <summary>The node (of the given format) that an object was first written to in this operation.</summary>
	internal bool TryGetWrittenNode(object format, object obj, out object node)
	{
		var owner = _owner;
		lock (owner)
		{
			if (owner._written != null && owner._written.TryGetValue(format, out var map) && map.TryGetValue(obj, out node!))
				return true;
		}
		node = null!;
		return false;
	}

	internal void SetWrittenNode(object format, object obj, object node)
	{
		var owner = _owner;
		lock (owner)
		{
			owner._written ??= new Dictionary<object, Dictionary<object, object>>(ReferenceComparer.Instance);
			if (!owner._written.TryGetValue(format, out var map))
				owner._written[format] = map = new Dictionary<object, object>(ReferenceComparer.Instance);
			map[obj] = node;
		}
	}

	/// <summary>Begins an operation for a serializer call if none is open, so one call's references don't leak into the next.</summary>
	internal static SerialState? BeginIfNone() => IsActive ? null : BeginOperation();

	internal sealed class ReferenceComparer : IEqualityComparer<object>
	{
		public static readonly ReferenceComparer Instance = new();
		public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
		public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
	}
}
