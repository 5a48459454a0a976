// Stands in for the missing Halfling engine: FocusedWidgetManager (Halfling.Gui.Components.Focus), which keeps at
// most one of its focus controllers focused.
using Halfling.Gui.Components.Input;

namespace Halfling.Gui.Components.Focus;

public class FocusedWidgetManager
{
	public WidgetFocusController? FocusedController { get; private set; }

	public event EventHandler? FocusChanged;

	internal void SetFocused(WidgetFocusController controller)
	{
		if (ReferenceEquals(FocusedController, controller))
			return;
		FocusedController?.RelinquishFocus();
		FocusedController = controller;
		FocusChanged?.Invoke(this, EventArgs.Empty);
	}

	internal void ClearFocused(WidgetFocusController controller)
	{
		if (!ReferenceEquals(FocusedController, controller))
			return;
		FocusedController = null;
		FocusChanged?.Invoke(this, EventArgs.Empty);
	}

	public void ClearFocus() => FocusedController?.RelinquishFocus();
}
