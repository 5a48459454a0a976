// Stand-in for the missing Halfling engine: awaitable helpers (Until.Event, UntilValueTaskQueue<T>).
namespace Halfling.Async;

public static class Until
{
	/// <summary>Completes with the arguments of the next time the event fires.</summary>
	public static Task<TArgs> Event<TArgs>(Action<EventHandler<TArgs>> subscribe, Action<EventHandler<TArgs>> unsubscribe)
	{
		var tcs = new TaskCompletionSource<TArgs>();
		EventHandler<TArgs>? handler = null;
		handler = (sender, args) =>
		{
			unsubscribe(handler!);
			tcs.TrySetResult(args);
		};
		subscribe(handler);
		return tcs.Task;
	}
}

/// <summary>
/// A value that only grows (a tick count, a time) and tasks waiting for it: <see cref="UntilDelta"/> completes once the
/// value has grown by the given amount from where it is now. Setting <see cref="Value"/> completes the tasks it reaches.
/// </summary>
public class UntilValueTaskQueue<T> where T : IComparable<T>
{
	readonly List<(T Target, TaskCompletionSource<bool> Done)> _waiting = new();
	T _value = default!;

	public T Value
	{
		get => _value;
		set
		{
			_value = value;
			List<TaskCompletionSource<bool>>? done = null;
			lock (_waiting)
			{
				for (int i = 0; i < _waiting.Count; i++)
				{
					if (_waiting[i].Target.CompareTo(value) <= 0)
					{
						(done ??= new()).Add(_waiting[i].Done);
						_waiting.RemoveAt(i--);
					}
				}
			}
			if (done != null)
				foreach (var tcs in done)
					tcs.TrySetResult(true);
		}
	}

	/// <summary>Completes once Value reaches the target.</summary>
	public Task UntilValue(T target)
	{
		if (target.CompareTo(_value) <= 0)
			return Task.CompletedTask;
		var tcs = new TaskCompletionSource<bool>();
		lock (_waiting)
			_waiting.Add((target, tcs));
		return tcs.Task;
	}

	/// <summary>Completes once Value has grown by <paramref name="delta"/> from now.</summary>
	public Task UntilDelta(T delta) => UntilValue(RangeMath.FromDouble<T>(RangeMath.ToDouble(_value) + RangeMath.ToDouble(delta)));

}
