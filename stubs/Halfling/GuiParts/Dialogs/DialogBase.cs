// Stands in for the missing Halfling engine: DialogBase (Halfling.Gui.Dialogs), the base of dialogs: GUI roots
// (app states) pushed on the Director over the current state, which pop themselves when answered.
using Halfling.Graphics;

namespace Halfling.Gui.Dialogs;

public abstract class DialogBase : GuiRoot
{
	/// <summary>The colour scale the states under an open dialog are drawn with (white: unchanged, zero: hidden).</summary>
	public static Color GlobalBackgroundColorScale { get; set; } = Color.White;

	/// <summary>Whether the dialog is on the Director's stack.</summary>
	public bool IsOpen => App.Director != null && App.Director.ContainsState(this);

	/// <summary>Pops the dialog if it is on the Director's stack.</summary>
	public void Close()
	{
		if (IsOpen)
			App.Director.PopState(this);
	}

	/// <summary>Pushes the dialog on the Director, on the frame thread (at the next frame when called from another thread).</summary>
	public static void Open(DialogBase dialog)
	{
		var director = App.Director ?? throw new InvalidOperationException("There is no Director to show the dialog on.");
		if (Thread.CurrentThread == director.MainThread)
			director.PushState(dialog);
		else
			director.ExecuteOnMainThread(() => director.PushState(dialog));
	}
}

/// <summary>Completes a dialog's answer once, when a button is pressed.</summary>
sealed class DialogAnswer<T>
{
	readonly TaskCompletionSource<T> _tcs = new();

	public Task<T> Task => _tcs.Task;
	public bool IsAnswered => _tcs.Task.IsCompleted;

	public void Answer(DialogBase dialog, T value)
	{
		if (IsAnswered)
			return;
		dialog.Close();
		_tcs.TrySetResult(value);
	}
}
