// Stand-in for the missing Halfling engine: Clock (scaled game time advanced once a frame) and FixedUpdater (fixed-step ticking).
using System.Diagnostics;

namespace Halfling.Timing;

/// <summary>
/// Game time. Each <see cref="Advance()"/> (once a frame, by the app or the scene that owns the clock) adds the real
/// time since the last advance, times <see cref="ScaleFactor"/> (nothing while <see cref="Paused"/>).
/// </summary>
public class Clock
{
	readonly Stopwatch _real = Stopwatch.StartNew();
	double _lastRealSeconds;
	readonly List<(Time Until, TaskCompletionSource<bool> Done)> _waiting = new();

	/// <summary>The clock's current time.</summary>
	public Time Time { get; private set; }
	/// <summary>The game time that passed in the last advance, in seconds.</summary>
	public float DeltaTime { get; private set; }
	/// <summary>How fast game time runs against real time.</summary>
	public float ScaleFactor { get; set; } = 1f;
	public bool Paused { get; set; }
	/// <summary>How many times the clock has advanced.</summary>
	public long FrameCount { get; private set; }

	public Clock() { }
	public Clock(Time startTime) { Time = startTime; }

	/// <summary>Advances by the real time since the last advance (or reset), scaled.</summary>
	public void Advance()
	{
		double now = _real.Elapsed.TotalSeconds;
		double real = now - _lastRealSeconds;
		_lastRealSeconds = now;
		Advance((float)real);
	}

	/// <summary>Advances by the given real time, scaled.</summary>
	public void Advance(Time realDelta) => Advance((float)realDelta);

	/// <summary>Advances by the given real seconds, scaled.</summary>
	public void Advance(float realDeltaSeconds)
	{
		float dt = Paused ? 0f : realDeltaSeconds * ScaleFactor;
		SetTime(Time + (Time)dt, dt);
		FrameCount++;
	}

	/// <summary>Makes the time spent so far in this frame not count toward the next advance (after a long load, say).</summary>
	public void ResetThisFrameElapsedTime() => _lastRealSeconds = _real.Elapsed.TotalSeconds;

	/// <summary>Sets the time; the delta becomes the change from the previous time.</summary>
	public void SetTime(Time time) => SetTime(time, (float)(time - Time));

	public void SetTime(Time time, float deltaTime)
	{
		Time = time;
		DeltaTime = deltaTime;
		CompleteWaits();
	}

	/// <summary>Completes once this clock's time has moved the given time past now.</summary>
	public Task UntilElapsed(Time duration) => UntilTime(Time + duration);

	/// <summary>Completes once this clock's time reaches the given time.</summary>
	public Task UntilTime(Time time)
	{
		if (Time >= time)
			return Task.CompletedTask;
		var tcs = new TaskCompletionSource<bool>();
		lock (_waiting)
			_waiting.Add((time, tcs));
		return tcs.Task;
	}

	void CompleteWaits()
	{
		List<TaskCompletionSource<bool>>? done = null;
		lock (_waiting)
		{
			for (int i = _waiting.Count - 1; i >= 0; i--)
			{
				if (_waiting[i].Until <= Time)
				{
					(done ??= new()).Add(_waiting[i].Done);
					_waiting.RemoveAt(i);
				}
			}
		}
		if (done == null)
			return;
		for (int i = done.Count - 1; i >= 0; i--)
			done[i].TrySetResult(true);
	}

	public override string ToString() => "Clock " + Time;
}

/// <summary>
/// Runs fixed-length steps: <see cref="Update"/> banks elapsed time and runs one step per whole <see cref="Interval"/>;
/// <see cref="TValue"/> is how far the leftover time reaches into the next step (for interpolating drawn state).
/// </summary>
public class FixedUpdater
{
	/// <summary>The length of one step.</summary>
	public Time Interval { get; set; }
	/// <summary>How many steps have run.</summary>
	public long FixedUpdateCount { get; set; }
	/// <summary>Banked time not yet used by a step.</summary>
	public Time AccumulatedTime { get; set; }
	/// <summary>The time the steps have reached (FixedUpdateCount × Interval, kept as a sum).</summary>
	public Time LogicalTime { get; set; }
	/// <summary>The most steps one update runs; banked time beyond that is dropped.</summary>
	public int MaxUpdatesPerFrame { get; set; } = 8;
	/// <summary>The fraction of a step that the banked time reaches (0..1).</summary>
	public float TValue => Interval > Time.Zero ? Mathx.Clamp01(AccumulatedTime / Interval) : 0f;

	public FixedUpdater() : this((Time)(1.0 / 60.0)) { }
	public FixedUpdater(Time interval) { Interval = interval; }

	/// <summary>Banks the elapsed time and runs <paramref name="step"/> once per whole interval banked. Returns the number of steps.</summary>
	public int Update(Time elapsed, Action<FixedUpdater> step)
	{
		AccumulatedTime += elapsed;
		int steps = 0;
		while (Interval > Time.Zero && AccumulatedTime >= Interval)
		{
			if (steps >= MaxUpdatesPerFrame)
			{
				AccumulatedTime = Time.Zero;
				break;
			}
			AccumulatedTime -= Interval;
			FixedUpdateCount++;
			LogicalTime += Interval;
			steps++;
			step(this);
		}
		return steps;
	}

	public int Update(Time elapsed, Action step) => Update(elapsed, _ => step());

	public override string ToString() => "FixedUpdater " + FixedUpdateCount + " × " + Interval;
}
