// Stands in for the missing Halfling engine: the app states the Director stacks (IAppState, AppStateEx) and their enums.
using Halfling.Windows;

namespace Halfling.Application;

/// <summary>
/// A state on the Director's stack. The Director calls these members; a state class usually
/// derives from <see cref="AppStateEx"/>, which turns them into overridable hooks.
/// </summary>
public interface IAppState
{
	/// <summary>Right when the state is pushed.</summary>
	void OnPushed();
	/// <summary>At the start of the next frame after the push.</summary>
	void OnPushedDelayed();
	/// <summary>Right when the state is popped.</summary>
	void OnPopped();
	/// <summary>At the start of the next frame after the pop.</summary>
	void OnPoppedDelayed();
	/// <summary>At the start of the frame after the state became the top state.</summary>
	void OnActivatedDelayed();
	/// <summary>At the start of the frame after the state stopped being the top state.</summary>
	void OnDeactivatedDelayed();
	/// <summary>The input step; <paramref name="inputParent"/> runs the input of the state beneath.</summary>
	void OnInput(Action? inputParent);
	/// <summary>The update step; <paramref name="updateParent"/> runs the update of the state beneath.</summary>
	void OnUpdate(Action? updateParent);
	/// <summary>The draw step; <paramref name="drawParent"/> draws the state beneath.</summary>
	void OnDraw(Action? drawParent);
	/// <summary>True when the state is updated even while another state is above it.</summary>
	bool UpdatesWhenCovered { get; }
	/// <summary>The cursor this state wants, or null for the Director's default.</summary>
	Cursor? StateCursor { get; }
	/// <summary>The debug text of this state; <paramref name="getParentDebugText"/> gives the state beneath's.</summary>
	string? GetDebugText(Func<string?> getParentDebugText);
}

/// <summary>
/// The usual base of app states: virtual hooks for the Director's calls, and awaitable waits on
/// this state's own input and update steps.
/// </summary>
public abstract class AppStateEx : IAppState
{
	readonly List<(int Remaining, TaskCompletionSource<bool> Tcs)> _untilInput = new();
	readonly List<TaskCompletionSource<bool>> _untilAfterInput = new();
	readonly List<(int Remaining, TaskCompletionSource<bool> Tcs)> _untilUpdate = new();
	Cursor? _cursor;

	protected AppStateEx()
		: this(1f / 60f)
	{ }

	/// <param name="frameInterval">The time of one frame of this state, in seconds.</param>
	protected AppStateEx(float frameInterval)
	{
		FrameInterval = frameInterval;
	}

	/// <summary>The time of one frame of this state, in seconds, as given to the constructor.</summary>
	public float FrameInterval { get; }

	/// <summary>True while the state is on the Director's stack.</summary>
	public bool IsOnStack => App.Director?.ContainsState(this) ?? false;

	protected virtual void Pushed() { }
	protected virtual void PushedDelayed() { }
	protected virtual void Popped() { }
	protected virtual void PoppedDelayed() { }
	protected virtual void ActivatedDelayed() { }
	protected virtual void DeactivatedDelayed() { }
	protected virtual void Input(Action? inputParent) { }
	protected virtual void Update(Action? updateParent) { }
	/// <summary>Draws the state beneath by default, so a state that covers part of the screen shows it.</summary>
	protected virtual void Draw(Action? drawParent) => drawParent?.Invoke();
	protected virtual bool AlwaysUpdate() => false;
	protected virtual string GetDebugText(Func<string?> getParentDebugText) => getParentDebugText() ?? string.Empty;

	protected Cursor? GetStateCursor() => _cursor;
	protected void SetStateCursor(Cursor? cursor) => _cursor = cursor;

	/// <summary>Completes right before this state's input step, <paramref name="count"/> steps from now.</summary>
	public Task UntilInput(int count = 1)
	{
		var tcs = new TaskCompletionSource<bool>();
		_untilInput.Add((Math.Max(count, 1), tcs));
		return tcs.Task;
	}

	/// <summary>Completes right after this state's next input step.</summary>
	public Task UntilAfterInput()
	{
		var tcs = new TaskCompletionSource<bool>();
		_untilAfterInput.Add(tcs);
		return tcs.Task;
	}

	/// <summary>Completes right before this state's update step, <paramref name="count"/> steps from now.</summary>
	public Task UntilUpdate(int count = 1)
	{
		var tcs = new TaskCompletionSource<bool>();
		_untilUpdate.Add((Math.Max(count, 1), tcs));
		return tcs.Task;
	}

	static void CountDown(List<(int Remaining, TaskCompletionSource<bool> Tcs)> waits)
	{
		if (waits.Count == 0)
			return;
		var due = new List<TaskCompletionSource<bool>>();
		for (int i = waits.Count - 1; i >= 0; i--)
		{
			var (remaining, tcs) = waits[i];
			if (remaining <= 1)
			{
				waits.RemoveAt(i);
				due.Add(tcs);
			}
			else
			{
				waits[i] = (remaining - 1, tcs);
			}
		}
		for (int i = due.Count - 1; i >= 0; i--)
			due[i].TrySetResult(true);
	}

	void IAppState.OnPushed() => Pushed();

	void IAppState.OnPushedDelayed() => PushedDelayed();

	void IAppState.OnPopped() => Popped();

	void IAppState.OnPoppedDelayed() => PoppedDelayed();
	void IAppState.OnActivatedDelayed() => ActivatedDelayed();
	void IAppState.OnDeactivatedDelayed() => DeactivatedDelayed();

	void IAppState.OnInput(Action? inputParent)
	{
		CountDown(_untilInput);
		Input(inputParent);
		if (_untilAfterInput.Count > 0)
		{
			var due = _untilAfterInput.ToArray();
			_untilAfterInput.Clear();
			foreach (var tcs in due)
				tcs.TrySetResult(true);
		}
	}

	void IAppState.OnUpdate(Action? updateParent)
	{
		CountDown(_untilUpdate);
		Update(updateParent);
	}

	void IAppState.OnDraw(Action? drawParent) => Draw(drawParent);
	bool IAppState.UpdatesWhenCovered => AlwaysUpdate();
	Cursor? IAppState.StateCursor => _cursor;
	string? IAppState.GetDebugText(Func<string?> getParentDebugText) => GetDebugText(getParentDebugText);
}

/// <summary>
/// How a pushed state is tied to the state that was on top when it was pushed (its parent), and
/// when the task that PushState returned completes after the state is popped.
/// </summary>
public enum PopTaskMode
{
	/// <summary>Popped together with its parent; the task completes at the start of the frame after the pop.</summary>
	PopSelf,
	/// <summary>Stays when its parent is popped; the task completes at the start of the frame after the pop.</summary>
	KeepDependent,
	/// <summary>Popped together with its parent; the task completes right at the pop, before the frame's input step ends.</summary>
	BeforeInputEnds,
}

/// <summary>Where the Director shows its debug text (frame rate and the states' texts).</summary>
public enum DebugMode
{
	None,
	HudCorner,
	CursorCorner,
}

/// <summary>Which runs first in a frame: the developer overlay (gui) or the state stack (game).</summary>
public enum GameLoopOrder
{
	GameModeThenGuiMode,
	GuiModeThenGameMode,
}
