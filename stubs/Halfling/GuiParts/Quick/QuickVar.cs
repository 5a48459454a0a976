// Stands in for the missing Halfling engine: Quick GUI state (Halfling.Gui.Quick.Components): a variable kept from
// one Quick GUI pass to the next, and the component that runs a Quick GUI callback over a box each frame.
using Halfling.Gui.Components;

namespace Halfling.Gui.Quick.Components;

/// <summary>A value kept between Quick GUI passes, by key.</summary>
public class QuickVar<T>
{
	public QuickVar(T value)
	{
		Value = value;
	}

	public T Value { get; set; }

	public static implicit operator T(QuickVar<T> v) => v.Value;

	public override string ToString() => Value?.ToString() ?? "";
}

/// <summary>
/// Runs Quick GUI callbacks over a box once a frame (while its widget is active): each pass rebuilds the box's
/// children from the calls, reusing the widgets of the pass before, so buttons report the clicks they received.
/// </summary>
public class QuickWidgetManager : WidgetComponent
{
	readonly QuickGui _gui;

	public QuickWidgetManager(QuickGuiCallback? callback, LayoutBox<Widget> container)
	{
		Container = container ?? throw new ArgumentNullException(nameof(container));
		_gui = new QuickGui(this);
		if (callback != null)
			Callback += callback;
	}

	public LayoutBox<Widget> Container { get; }

	public event QuickGuiCallback? Callback;

	internal Dictionary<string, object?> Variables { get; } = new();

	/// <summary>Runs one pass of the callbacks now.</summary>
	public void RunPass(QuickGuiPhase phase = QuickGuiPhase.FrameInput)
	{
		var callback = Callback;
		_gui.Begin(Container, phase);
		try
		{
			callback?.Invoke(_gui);
		}
		finally
		{
			_gui.End();
		}
	}

	public override void Input() => RunPass(QuickGuiPhase.FrameInput);
}
