// Stands in for the missing Halfling engine: the Director, which keeps the stack of app states and runs the frames.
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Halfling.Developer;
using Halfling.Logging;
using Halfling.Timing;
using Halfling.Windows;

namespace Halfling.Application;

/// <summary>
/// Keeps the stack of app states and runs a frame at a time: queued main-thread work, input,
/// update and draw, raising the frame events around each step. <see cref="RunFrame"/> runs one
/// frame; the app's loop (or a test) calls it until it returns false.
/// </summary>
public class Director
{
	sealed class Entry
	{
		public Entry(IAppState state, PopTaskMode mode, IAppState? parent)
		{
			State = state;
			Mode = mode;
			Parent = parent;
		}

		public IAppState State { get; }
		public PopTaskMode Mode { get; }
		public IAppState? Parent { get; }
		public TaskCompletionSource<bool> Popped { get; } = new();
	}

	// Bottom first; the top state is the last entry.
	readonly List<Entry> _stack = new();
	// Notifications delivered at the start of the next frame (the "Delayed" hooks, and pop tasks).
	readonly List<Action> _delayed = new();
	readonly List<TaskCompletionSource<bool>> _untilNewFrame = new();
	readonly Stopwatch _stopwatch = new();
	IAppState? _lastTop;
	double _lastFrameSeconds;
	bool _gcQueued;
	bool _exitRequested;

	public Director(GameLoopOrder loopOrder = GameLoopOrder.GameModeThenGuiMode)
	{
		LoopOrder = loopOrder;
		MainThread = Thread.CurrentThread;
		SynchronizationContext = new DirectorSynchronizationContext(this);
		// Mono's Windows Forms puts its own context over this one when the game makes a dialog, and runs the work
		// posted to it only in a dialog's message loop: an await after a dialog would never come back. With no
		// display, Windows Forms does not start (and no dialog can open).
		try
		{
			System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
		}
		catch (TypeInitializationException)
		{
		}
	}

	/// <summary>Whether the developer overlay runs before or after the state stack in a frame.</summary>
	public GameLoopOrder LoopOrder { get; }

	/// <summary>The thread that runs the frames.</summary>
	public Thread MainThread { get; private set; }

	/// <summary>Posts work to the start of the next frame on the frame thread.</summary>
	public DirectorSynchronizationContext SynchronizationContext { get; }

	/// <summary>The states from the top down.</summary>
	public IEnumerable<IAppState> States
	{
		get
		{
			for (int i = _stack.Count - 1; i >= 0; i--)
				yield return _stack[i].State;
		}
	}

	public int StateCount => _stack.Count;

	/// <summary>The developer overlay, run before or after the stack as <see cref="LoopOrder"/> says.</summary>
	public DeveloperTools? DevState { get; private set; }

	/// <summary>The cursor shown when the top state sets none.</summary>
	public Cursor? DefaultCursor { get; set; }

	/// <summary>The cursor of the top state, or the default one; the window shows it each frame.</summary>
	public Cursor? CurrentCursor => PeekState()?.StateCursor ?? DefaultCursor;

	public DebugMode DebugMode { get; set; }

	/// <summary>The debug text gathered in the last frame while <see cref="DebugMode"/> is not None.</summary>
	public string DebugText { get; private set; } = string.Empty;

	/// <summary>The number of frames started.</summary>
	public long FrameCount { get; private set; }

	/// <summary>Frames per second, averaged over the last frames.</summary>
	public float Fps { get; private set; }

	/// <summary>Seconds of frame time since the Director started.</summary>
	public float DurationSeconds { get; private set; }

	/// <summary>True once <see cref="Exit"/> was called: the loop ends after the current frame.</summary>
	public bool IsExiting { get; private set; }

	public event EventHandler? FrameStarting;
	public event EventHandler? FrameEnded;
	public event EventHandler? InputStarting;
	public event EventHandler? InputEnded;
	public event EventHandler? UpdateStarting;
	public event EventHandler? UpdateEnded;
	public event EventHandler? DrawStarting;
	public event EventHandler? DrawEnded;
	/// <summary>Raised when the user asks to quit (the window's close); setting Cancel keeps the app running.</summary>
	public event EventHandler<CancelEventArgs>? ExitRequested;
	/// <summary>Raised each frame while <see cref="DebugMode"/> is not None, to gather debug text.</summary>
	public event EventHandler<DebugTextEventArgs>? RetrievingDebugText;

	public IAppState? PeekState() => _stack.Count > 0 ? _stack[_stack.Count - 1].State : null;

	public bool ContainsState(IAppState state) => IndexOf(state) >= 0;

	/// <summary>Pushes a state on top. The task completes once the state is popped (see <see cref="PopTaskMode"/>).</summary>
	public Task PushState(IAppState state, PopTaskMode mode = PopTaskMode.PopSelf)
	{
		if (state == null)
			throw new ArgumentNullException(nameof(state));
		if (ContainsState(state))
			throw new InvalidOperationException($"The state '{state}' is already on the stack.");
		var entry = new Entry(state, mode, PeekState());
		_stack.Add(entry);
		Logger.Log($"State pushed: {state.GetType().FullName}");
		state.OnPushed();
		_delayed.Add(state.OnPushedDelayed);
		return entry.Popped.Task;
	}

	/// <summary>Pops the top state and returns it.</summary>
	public IAppState PopState()
	{
		var top = PeekState() ?? throw new InvalidOperationException("There is no state to pop.");
		PopState(top);
		return top;
	}

	/// <summary>Pops the state, wherever it is on the stack, with the states that depend on it.</summary>
	public void PopState(IAppState state)
	{
		if (!TryPopState(state))
			throw new InvalidOperationException($"The state '{state}' is not on the stack.");
	}

	/// <summary>Pops the state if it is on the stack; false if it is not.</summary>
	public bool TryPopState(IAppState state)
	{
		int index = IndexOf(state);
		if (index < 0)
			return false;
		// The states pushed above it while it was their parent go with it, unless they asked to stay.
		for (int i = _stack.Count - 1; i > index; i--)
		{
			var above = _stack[i];
			if (above.Mode != PopTaskMode.KeepDependent && DependsOn(above, state))
				RemoveAt(i);
		}
		RemoveAt(IndexOf(state));
		return true;
	}

	/// <summary>Pops the states above the given one, and that one too when includeLast is true.</summary>
	public void PopStatesUntil(IAppState state, bool includeLast = false)
	{
		int index = IndexOf(state);
		if (index < 0)
			throw new InvalidOperationException($"The state '{state}' is not on the stack.");
		while (_stack.Count - 1 > index)
			RemoveAt(_stack.Count - 1);
		if (includeLast)
			RemoveAt(index);
	}

	/// <summary>
	/// Pops every state, the top one first, and runs their delayed pop work: how the states end
	/// when the app stops.
	/// </summary>
	internal void PopAllStates()
	{
		while (_stack.Count > 0)
			RemoveAt(_stack.Count - 1);
		RunDelayed();
	}

	/// <summary>Pops every state and pushes the given one.</summary>
	public Task SetState(IAppState state)
	{
		while (_stack.Count > 0)
			RemoveAt(_stack.Count - 1);
		return PushState(state);
	}

	/// <summary>Replaces the top state with the given one.</summary>
	public Task SwitchState(IAppState state)
	{
		if (_stack.Count > 0)
			RemoveAt(_stack.Count - 1);
		return PushState(state);
	}

	/// <summary>Sets the developer overlay that runs beside the stack.</summary>
	public void PushDevState(DeveloperTools devState)
	{
		DevState = devState ?? throw new ArgumentNullException(nameof(devState));
		if (devState is IAppState s)
		{
			s.OnPushed();
			_delayed.Add(s.OnPushedDelayed);
		}
	}

	/// <summary>Runs the action on the frame thread at the start of the next frame.</summary>
	public void ExecuteOnMainThread(Action action)
	{
		if (action == null)
			throw new ArgumentNullException(nameof(action));
		SynchronizationContext.Post(_ => action(), null);
	}

	/// <summary>Completes at the start of the next frame.</summary>
	public Task UntilNewFrame()
	{
		var tcs = new TaskCompletionSource<bool>();
		lock (_untilNewFrame)
			_untilNewFrame.Add(tcs);
		return tcs.Task;
	}

	/// <summary>Collects garbage at the end of the current frame.</summary>
	public void QueueGC() => _gcQueued = true;

	/// <summary>Ends the app: the loop stops after the current frame.</summary>
	public void Exit() => IsExiting = true;

	/// <summary>
	/// Asks to quit, as closing the window does: raises <see cref="ExitRequested"/> at the start of
	/// the next frame, and exits unless a handler cancels.
	/// </summary>
	public void RequestExit() => _exitRequested = true;

	/// <summary>
	/// Runs one frame. The frame's time is the real time since the last frame, or
	/// <paramref name="elapsedSeconds"/> when given. Returns false once the app should stop
	/// (after <see cref="Exit"/>, or when the last state was popped).
	/// </summary>
	public bool RunFrame(float? elapsedSeconds = null)
	{
		MainThread = Thread.CurrentThread;
		var prevContext = System.Threading.SynchronizationContext.Current;
		System.Threading.SynchronizationContext.SetSynchronizationContext(SynchronizationContext);
		try
		{
			float dt = elapsedSeconds ?? MeasureElapsed();
			FrameCount++;
			DurationSeconds += dt;
			Fps = dt > 0 ? (Fps <= 0 ? 1f / dt : Fps * 0.9f + 0.1f / dt) : Fps;
			if (elapsedSeconds is float given)
				App.Clock?.Advance(given);
			else
				App.Clock?.Advance();
			App.Audio?.Update(dt);

			FrameStarting?.Invoke(this, EventArgs.Empty);
			if (_exitRequested)
			{
				_exitRequested = false;
				var args = new CancelEventArgs();
				ExitRequested?.Invoke(this, args);
				if (!args.Cancel)
					Exit();
			}
			CompleteNewFrameWaits();
			SynchronizationContext.HandleQueue();
			RunDelayed();
			NotifyTopChange();
			RunDelayed();

			App.Input?.Update();
			InputStarting?.Invoke(this, EventArgs.Empty);
			DevState?.UpdateMenus();
			DevState?.InputChildren();
			RunPhase(Phase.Input);
			InputEnded?.Invoke(this, EventArgs.Empty);

			UpdateStarting?.Invoke(this, EventArgs.Empty);
			RunPhase(Phase.Update);
			UpdateEnded?.Invoke(this, EventArgs.Empty);

			if (DebugMode != DebugMode.None)
				GatherDebugText();

			DrawStarting?.Invoke(this, EventArgs.Empty);
			RunPhase(Phase.Draw);
			if (App.Window != null)
				App.Window.Cursors.Current = CurrentCursor;
			DrawEnded?.Invoke(this, EventArgs.Empty);

			FrameEnded?.Invoke(this, EventArgs.Empty);
			if (_gcQueued)
			{
				_gcQueued = false;
				GC.Collect();
			}
		}
		finally
		{
			System.Threading.SynchronizationContext.SetSynchronizationContext(prevContext);
		}
		return !IsExiting && _stack.Count > 0;
	}

	enum Phase
	{
		Input,
		Update,
		Draw,
	}

	void RunPhase(Phase phase)
	{
		var dev = DevState as IAppState;
		if (dev != null && LoopOrder == GameLoopOrder.GuiModeThenGameMode)
			RunStatePhase(dev, null, phase);

		var snapshot = _stack.Select(e => e.State).ToArray();
		if (snapshot.Length > 0)
		{
			var ran = new HashSet<IAppState>(StateIdentity.Instance);
			RunStatePhase(snapshot[snapshot.Length - 1], ParentAction(snapshot, snapshot.Length - 1, phase, ran), phase);
			ran.Add(snapshot[snapshot.Length - 1]);
			if (phase == Phase.Update)
			{
				// Covered states that ask to always update run too, unless the states above already ran them.
				for (int i = snapshot.Length - 2; i >= 0; i--)
				{
					if (!ran.Contains(snapshot[i]) && snapshot[i].UpdatesWhenCovered && ContainsState(snapshot[i]))
					{
						ran.Add(snapshot[i]);
						RunStatePhase(snapshot[i], ParentAction(snapshot, i, phase, ran), phase);
					}
				}
			}
		}

		if (dev != null && LoopOrder == GameLoopOrder.GameModeThenGuiMode)
			RunStatePhase(dev, null, phase);
	}

	Action? ParentAction(IAppState[] snapshot, int index, Phase phase, HashSet<IAppState> ran)
	{
		if (index == 0)
			return null;
		return () =>
		{
			var parent = snapshot[index - 1];
			if (!ran.Add(parent))
				return;
			RunStatePhase(parent, ParentAction(snapshot, index - 1, phase, ran), phase);
		};
	}

	static void RunStatePhase(IAppState state, Action? parent, Phase phase)
	{
		switch (phase)
		{
		case Phase.Input:
			state.OnInput(parent);
			break;
		case Phase.Update:
			state.OnUpdate(parent);
			break;
		default:
			state.OnDraw(parent);
			break;
		}
	}

	void GatherDebugText()
	{
		var sb = new StringBuilder();
		sb.AppendLine($"FPS: {Fps:0.0}");
		var snapshot = _stack.Select(e => e.State).ToArray();
		if (snapshot.Length > 0)
		{
			string? StateText(int i) => i < 0 ? null : snapshot[i].GetDebugText(() => StateText(i - 1));
			var text = StateText(snapshot.Length - 1);
			if (!string.IsNullOrEmpty(text))
				sb.AppendLine(text);
		}
		var args = new DebugTextEventArgs(sb);
		RetrievingDebugText?.Invoke(this, args);
		DebugText = sb.ToString();
	}

	float MeasureElapsed()
	{
		if (!_stopwatch.IsRunning)
		{
			_stopwatch.Start();
			_lastFrameSeconds = 0;
			return 0f;
		}
		double now = _stopwatch.Elapsed.TotalSeconds;
		float dt = (float)(now - _lastFrameSeconds);
		_lastFrameSeconds = now;
		// A stall (a debugger, a slow load) counts as a tenth of a second at most.
		return Math.Min(dt, 0.1f);
	}

	void CompleteNewFrameWaits()
	{
		TaskCompletionSource<bool>[] due;
		lock (_untilNewFrame)
		{
			if (_untilNewFrame.Count == 0)
				return;
			due = _untilNewFrame.ToArray();
			_untilNewFrame.Clear();
		}
		foreach (var tcs in due)
			tcs.TrySetResult(true);
	}

	void RunDelayed()
	{
		while (_delayed.Count > 0)
		{
			var actions = _delayed.ToArray();
			_delayed.Clear();
			foreach (var action in actions)
				action();
		}
	}

	void NotifyTopChange()
	{
		var top = PeekState();
		if (ReferenceEquals(top, _lastTop))
			return;
		var old = _lastTop;
		_lastTop = top;
		if (old != null && !ReferenceEquals(old, top))
			old.OnDeactivatedDelayed();
		top?.OnActivatedDelayed();
	}

	int IndexOf(IAppState state)
	{
		for (int i = 0; i < _stack.Count; i++)
		{
			if (ReferenceEquals(_stack[i].State, state))
				return i;
		}
		return -1;
	}

	bool DependsOn(Entry entry, IAppState ancestor)
	{
		var parent = entry.Parent;
		while (parent != null)
		{
			if (ReferenceEquals(parent, ancestor))
				return true;
			int index = IndexOf(parent);
			parent = index >= 0 ? _stack[index].Parent : null;
		}
		return false;
	}

	void RemoveAt(int index)
	{
		var entry = _stack[index];
		_stack.RemoveAt(index);
		var state = entry.State;
		// A state that stops being the top gets its deactivation before its pop.
		if (ReferenceEquals(_lastTop, state))
		{
			_lastTop = null;
			_delayed.Add(state.OnDeactivatedDelayed);
		}
		state.OnPopped();
		_delayed.Add(state.OnPoppedDelayed);
		if (entry.Mode == PopTaskMode.BeforeInputEnds)
			entry.Popped.TrySetResult(true);
		else
			_delayed.Add(() => entry.Popped.TrySetResult(true));
	}
}

sealed class StateIdentity : IEqualityComparer<IAppState>
{
	public static readonly StateIdentity Instance = new();

	public bool Equals(IAppState? x, IAppState? y) => ReferenceEquals(x, y);
	public int GetHashCode(IAppState obj) => RuntimeHelpers.GetHashCode(obj);
}

/// <summary>The debug text a frame gathers; handlers of RetrievingDebugText append to it.</summary>
public class DebugTextEventArgs : EventArgs
{
	readonly StringBuilder _text;

	public DebugTextEventArgs(StringBuilder text)
	{
		_text = text;
	}

	public string Text => _text.ToString();

	public void AppendDebugText(string? text)
	{
		if (!string.IsNullOrEmpty(text))
			_text.AppendLine(text);
	}
}

/// <summary>
/// The frame thread's synchronization context: posted work runs at the start of the next frame
/// (or when the owner calls <see cref="HandleQueue"/>), on the thread that handles the queue.
/// </summary>
public sealed class DirectorSynchronizationContext : SynchronizationContext
{
	readonly Director _director;
	readonly Queue<(SendOrPostCallback Callback, object? State)> _queue = new();

	public DirectorSynchronizationContext(Director director)
	{
		_director = director;
	}

	public int QueuedCount
	{
		get
		{
			lock (_queue)
				return _queue.Count;
		}
	}

	public override void Post(SendOrPostCallback d, object? state)
	{
		lock (_queue)
			_queue.Enqueue((d, state));
	}

	public override void Send(SendOrPostCallback d, object? state)
	{
		if (Thread.CurrentThread == _director.MainThread)
		{
			d(state);
			return;
		}
		using var done = new ManualResetEventSlim();
		Exception? error = null;
		Post(_ =>
		{
			try
			{
				d(state);
			}
			catch (Exception ex)
			{
				error = ex;
			}
			finally
			{
				done.Set();
			}
		}, null);
		done.Wait();
		if (error != null)
			throw new TargetInvocationException(error);
	}

	public override SynchronizationContext CreateCopy() => this;

	/// <summary>Runs the work queued so far; work queued while it runs waits for the next call.</summary>
	public void HandleQueue()
	{
		int count;
		lock (_queue)
			count = _queue.Count;
		var prev = Current;
		SetSynchronizationContext(this);
		try
		{
			for (int i = 0; i < count; i++)
			{
				(SendOrPostCallback Callback, object? State) item;
				lock (_queue)
				{
					if (_queue.Count == 0)
						break;
					item = _queue.Dequeue();
				}
				item.Callback(item.State);
			}
		}
		finally
		{
			SetSynchronizationContext(prev);
		}
	}
}
