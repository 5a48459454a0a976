// Stand-in for the missing Halfling engine: SparseEventKey and SparseEventStore, the events of an object that has many of
// them, each seldom subscribed, kept in one small table rather than in a field each.
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Halfling.Events;

/// <summary>Names one event of a <see cref="SparseEventStore"/>; compared by reference.</summary>
public sealed class SparseEventKey
{
}

/// <summary>
/// The handlers of an object's sparse events, by key. An event with no handlers takes no room. The
/// combine function of Add and Remove does the delegate arithmetic, so each event keeps its own
/// delegate type.
/// </summary>
public struct SparseEventStore
{
	Dictionary<SparseEventKey, Delegate>? _handlers;

	public void Add<T>(SparseEventKey key, T? handler, Func<T?, T, T?> combine) where T : Delegate
	{
		if (handler is null)
			return;
		_handlers ??= new Dictionary<SparseEventKey, Delegate>();
		_handlers.TryGetValue(key, out var current);
		Set(key, combine((T?)current, handler));
	}

	public void Remove<T>(SparseEventKey key, T? handler, Func<T?, T, T?> combine) where T : Delegate
	{
		if (handler is null || _handlers is null || !_handlers.TryGetValue(key, out var current))
			return;
		Set(key, combine((T)current, handler));
	}

	/// <summary>The handlers of the event, or null while it has none.</summary>
	public readonly SparseEvent? Get(SparseEventKey key)
		=> _handlers is not null && _handlers.TryGetValue(key, out var handler) ? new SparseEvent(handler) : null;

	void Set(SparseEventKey key, Delegate? handler)
	{
		if (handler is null)
			_handlers!.Remove(key);
		else
			_handlers![key] = handler;
	}
}

/// <summary>The handlers of one sparse event, ready to be raised.</summary>
public readonly struct SparseEvent
{
	readonly Delegate _handler;

	public SparseEvent(Delegate handler) => _handler = handler;

	/// <summary>Calls every handler with the arguments; an exception a handler throws comes out as it was thrown.</summary>
	public void Invoke(params object?[] args)
	{
		try
		{
			_handler.DynamicInvoke(args);
		}
		catch (TargetInvocationException e) when (e.InnerException is not null)
		{
			ExceptionDispatchInfo.Capture(e.InnerException).Throw();
		}
	}
}
