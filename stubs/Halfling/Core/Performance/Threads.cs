// Stand-in for the missing Halfling engine: FastParallel (splitting a loop over worker threads) and ThreadedTaskQueue
// (a prioritized queue of work run by its own threads).
using System.Collections.Concurrent;

namespace Halfling.Performance;

/// <summary>
/// Runs a loop's range in chunks on the calling thread plus <see cref="ThreadCount"/> helper threads.
/// <see cref="Start"/>/<see cref="Stop"/> bracket a stretch of parallel work (nesting counts); outside one, For runs serially.
/// </summary>
public static class FastParallel
{
	public delegate void RangeAction(int from, int to, object? data);

	static int s_running;

	/// <summary>The number of helper threads beside the caller.</summary>
	public static int ThreadCount { get; set; } = Math.Max(0, Environment.ProcessorCount - 1);
	public static bool EnableProfiling { get; set; }
	public static bool IsRunning => Volatile.Read(ref s_running) > 0;

	public static void Start() => Interlocked.Increment(ref s_running);

	public static void Stop()
	{
		if (Interlocked.Decrement(ref s_running) < 0)
			Interlocked.Exchange(ref s_running, 0);
	}

	/// <summary>
	/// Calls <paramref name="body"/> on disjoint sub-ranges covering [from, to), in parallel while running (and
	/// <paramref name="forceSerial"/> is false). Returns when every sub-range is done; an exception in one is rethrown.
	/// </summary>
	public static void For(int from, int to, RangeAction body, object? data = null, bool forceSerial = false, string? dbg_name = null)
	{
		int count = to - from;
		if (count <= 0)
			return;
		int workers = Math.Min(count, ThreadCount + 1);
		if (forceSerial || !IsRunning || workers <= 1)
		{
			body(from, to, data);
			return;
		}
		int chunk = (count + workers - 1) / workers;
		var tasks = new Task[workers - 1];
		for (int w = 1; w < workers; w++)
		{
			int start = from + w * chunk;
			int end = Math.Min(to, start + chunk);
			tasks[w - 1] = start < end ? Task.Factory.StartNew(() => body(start, end, data), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default) : Task.CompletedTask;
		}
		body(from, Math.Min(to, from + chunk), data);
		Task.WaitAll(tasks);
	}
}

/// <summary>Runs queued work on its own threads, highest priority first (first come first within a priority).</summary>
public sealed class ThreadedTaskQueue : IDisposable
{
	readonly object _lock = new();
	readonly SortedDictionary<int, Queue<(Action Work, Action? Cancel)>> _queues = new();
	readonly Thread[] _threads;
	int _queued;
	// Work taken from the queue and not yet done: it still counts as queued (HasQueuedTasks).
	int _running;
	volatile bool _aborting;

	public ThreadedTaskQueue(int threadCount, ThreadPriority priority = ThreadPriority.Normal)
	{
		_threads = new Thread[Math.Max(1, threadCount)];
		for (int i = 0; i < _threads.Length; i++)
		{
			_threads[i] = new Thread(Work) { IsBackground = true, Priority = priority, Name = "ThreadedTaskQueue " + i };
			_threads[i].Start();
		}
	}

	/// <summary>True once the queue is disposed: long work should check it and stop.</summary>
	public bool IsAborting => _aborting;

	public bool HasQueuedTasks
	{
		get { lock (_lock) return _queued > 0 || _running > 0; }
	}

	/// <summary>Queues work without waiting for it.</summary>
	public void Post(Action<ThreadedTaskQueue> action, int priority = 0) => Enqueue(() => action(this), null, priority);

	public Task Run(Action<ThreadedTaskQueue> action, int priority = 0)
		=> Run<bool>(q =>
		{
			action(q);
			return true;
		}, priority);

	public Task<T> Run<T>(Func<ThreadedTaskQueue, T> func, int priority = 0)
	{
		var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
		Enqueue(() =>
		{
			try { tcs.TrySetResult(func(this)); }
			catch (Exception ex) { tcs.TrySetException(ex); }
		}, () => tcs.TrySetCanceled(), priority);
		return tcs.Task;
	}

	void Enqueue(Action work, Action? cancel, int priority)
	{
		lock (_lock)
		{
			if (_aborting)
				throw new ObjectDisposedException(nameof(ThreadedTaskQueue));
			// Keys are negated so that the highest priority sorts first.
			if (!_queues.TryGetValue(-priority, out var q))
				_queues.Add(-priority, q = new Queue<(Action, Action?)>());
			q.Enqueue((work, cancel));
			_queued++;
			Monitor.Pulse(_lock);
		}
	}

	void Work()
	{
		while (true)
		{
			Action work;
			lock (_lock)
			{
				while (_queued == 0 && !_aborting)
					Monitor.Wait(_lock);
				if (_aborting)
					return;
				var first = _queues.First();
				work = first.Value.Dequeue().Work;
				if (first.Value.Count == 0)
					_queues.Remove(first.Key);
				_queued--;
				_running++;
			}
			try
			{
				work();
			}
			finally
			{
				lock (_lock)
					_running--;
			}
		}
	}

	/// <summary>Stops the threads after their current work; queued work is dropped and its tasks cancelled.</summary>
	public void Dispose() => Dispose(false);

	/// <summary>As <see cref="Dispose()"/>; with <paramref name="disposing"/>, also waits for the running work to end.</summary>
	public void Dispose(bool disposing)
	{
		var cancels = new List<Action>();
		lock (_lock)
		{
			_aborting = true;
			foreach (var q in _queues.Values)
				foreach (var item in q)
					if (item.Cancel != null)
						cancels.Add(item.Cancel);
			_queues.Clear();
			_queued = 0;
			Monitor.PulseAll(_lock);
		}
		foreach (var cancel in cancels)
			cancel();
		if (disposing)
			foreach (var t in _threads)
				if (t != Thread.CurrentThread)
					t.Join();
	}
}
