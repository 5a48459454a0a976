// Stands in for the missing Halfling engine: the parent side of the widget tree (Halfling.Gui.Components.Hierarchy).
// A widget's Parent is the component holding it (a WidgetChildren<T> or a WidgetSingleChild<T>).
namespace Halfling.Gui.Components.Hierarchy;

public interface IWidgetParent
{
	/// <summary>The widget that owns the holding component.</summary>
	Widget? Widget { get; }

	/// <summary>The activity of the owning widget.</summary>
	WidgetStatus WidgetStatus { get; }

	/// <summary>The widgets held, in order.</summary>
	IReadOnlyList<Widget> Children { get; }

	/// <summary>Removes the child from this parent; false if it was not here.</summary>
	bool RemoveChild(Widget child);

	/// <summary>Moves the child over its siblings.</summary>
	void RaiseChildToFront(Widget child);
}

public class ParentEventArgs : EventArgs
{
	public ParentEventArgs(IWidgetParent? oldParent, IWidgetParent? newParent)
	{
		OldParent = oldParent;
		NewParent = newParent;
	}

	public IWidgetParent? OldParent { get; }
	public IWidgetParent? NewParent { get; }
}
