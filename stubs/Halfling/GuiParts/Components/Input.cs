// Stands in for the missing Halfling engine: input components of widgets (Halfling.Gui.Components.Input): click,
// input-state, focus, drop-down, drag and raise controllers. There is no input device; each keeps its settings and
// state, and its methods (Click, SetState, Focus, BeginDrag, Raise, ...) do what a device event would.
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Input;

namespace Halfling.Gui.Components.Input;

/// <summary>When a click (or a hotkey) counts.</summary>
public enum ClickMode
{
	/// <summary>On release over the widget, after a press on it.</summary>
	Click,
	UpOnly = Click,
	Release = Click,
	/// <summary>As soon as the button goes down.</summary>
	OnPress,
	Activate = OnPress,
}

public class InputButtonEventArgs : EventArgs
{
	public InputButtonEventArgs(IInputButton? button)
	{
		Button = button;
	}

	public IInputButton? Button { get; }
}

/// <summary>Raises Clicked when its widget is clicked or its hotkey pressed; Click() does so directly.</summary>
public class WidgetClickController : WidgetComponent
{
	public ClickMode ClickMode { get; set; } = ClickMode.Click;
	public ClickMode HotkeyMode { get; set; } = ClickMode.Click;

	public event EventHandler<EventArgs>? Clicked;

	/// <summary>Clicks: raises Clicked when the controller is on (it need not be attached).</summary>
	public bool Click()
	{
		if (!SelfActive)
			return false;
		Clicked?.Invoke(Widget ?? (object)this, EventArgs.Empty);
		return true;
	}

	/// <summary>Raises Clicked, whatever the controller's state (a hotkey the game reads itself).</summary>
	public void InvokeClicked() => Clicked?.Invoke(Widget ?? (object)this, EventArgs.Empty);

	public override void CopySettingsFrom(WidgetComponent source)
	{
		base.CopySettingsFrom(source);
		if (source is WidgetClickController c)
		{
			ClickMode = c.ClickMode;
			HotkeyMode = c.HotkeyMode;
		}
	}
}

/// <summary>The pointer state of a widget (normal, highlighted, pressed, ...), changed by SetState.</summary>
public class WidgetInputStateController : WidgetComponent
{
	InputState _state = InputState.Normal;

	public IInputButton? MouseButton { get; set; }

	/// <summary>A key that clicks the widget when pressed (a button reads it each input frame).</summary>
	public IInputButton? Hotkey { get; set; }

	public InputState State => _state;

	public event EventHandler<ValueChangedEventArgs<InputState>>? InputStateChanged;

	public void SetState(InputState state)
	{
		if (_state == state)
			return;
		var old = _state;
		_state = state;
		InputStateChanged?.Invoke(this, new ValueChangedEventArgs<InputState>(old, state));
	}

	public override void CopySettingsFrom(WidgetComponent source)
	{
		base.CopySettingsFrom(source);
		if (source is WidgetInputStateController c)
			MouseButton = c.MouseButton;
	}
}

/// <summary>
/// The focus of a widget (a text field, a drop button, a menu). Controllers sharing a FocusedWidgetManager are
/// exclusive: focusing one defocuses the others.
/// </summary>
public class WidgetFocusController : WidgetComponent
{
	FocusedWidgetManager? _manager;

	public WidgetFocusController(FocusedWidgetManager? manager = null)
	{
		_manager = manager;
	}

	public FocusedWidgetManager? Manager
	{
		get => _manager;
		set
		{
			if (IsFocused)
				RelinquishFocus();
			_manager = value;
		}
	}

	public bool IsFocused { get; private set; }

	public event EventHandler<EventArgs>? Focused;
	public event EventHandler<EventArgs>? Defocused;

	public void Focus()
	{
		if (IsFocused)
			return;
		_manager?.SetFocused(this);
		IsFocused = true;
		Focused?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Takes the focus; true once this controller has it.</summary>
	public bool RequestFocus()
	{
		Focus();
		return IsFocused;
	}

	public void RelinquishFocus()
	{
		if (!IsFocused)
			return;
		IsFocused = false;
		_manager?.ClearFocused(this);
		Defocused?.Invoke(this, EventArgs.Empty);
	}

	public void ToggleFocus()
	{
		if (IsFocused)
			RelinquishFocus();
		else
			Focus();
	}

	protected override void OnDetached(Widget widget) => RelinquishFocus();
}

/// <summary>Focus taken by clicking the widget with MouseButton (Focus() does it here).</summary>
public class WidgetMouseFocusController : WidgetFocusController
{
	public WidgetMouseFocusController(FocusedWidgetManager? manager = null) : base(manager) { }

	public IInputButton? MouseButton { get; set; }

	public override void CopySettingsFrom(WidgetComponent source)
	{
		base.CopySettingsFrom(source);
		if (source is WidgetMouseFocusController c)
			MouseButton = c.MouseButton;
	}
}

/// <summary>
/// The focus of a drop-down menu: a click of the toggle trigger focuses or defocuses it; OnClickAt tells clicks
/// inside the menu rect from clicks outside. Its manager keeps one menu of a group open at a time.
/// </summary>
public class WidgetMenuFocusController : WidgetFocusController
{
	Button? _toggleTrigger;

	public WidgetMenuFocusController(FocusedWidgetManager manager, IRectProvider menuRect) : base(manager ?? throw new ArgumentNullException(nameof(manager)))
	{
		MenuRect = menuRect ?? throw new ArgumentNullException(nameof(menuRect));
	}

	public IRectProvider MenuRect { get; }

	public Button? ToggleTrigger
	{
		get => _toggleTrigger;
		set
		{
			if (_toggleTrigger != null)
				_toggleTrigger.Clicked -= OnTriggerClicked;
			_toggleTrigger = value;
			if (_toggleTrigger != null)
				_toggleTrigger.Clicked += OnTriggerClicked;
		}
	}

	public bool EnableClickInsideToFocus { get; set; } = true;
	public bool EnableClickOutsideToDefocus { get; set; } = true;
	public bool EnableClickInsideToDefocus { get; set; }
	public bool EnableChainedWidgetChecking { get; set; }

	void OnTriggerClicked(object? sender, EventArgs e) => ToggleFocus();

	/// <summary>What a click at a screen point does to the focus.</summary>
	public void OnClickAt(Vector2 screenPoint)
	{
		var r = MenuRect.ScreenRect;
		bool inside = screenPoint.X >= r.X && screenPoint.Y >= r.Y && screenPoint.X < r.X + r.Width && screenPoint.Y < r.Y + r.Height;
		if (inside && !IsFocused && EnableClickInsideToFocus)
			RequestFocus();
		else if (inside && IsFocused && EnableClickInsideToDefocus)
			RelinquishFocus();
		else if (!inside && IsFocused && EnableClickOutsideToDefocus)
			RelinquishFocus();
	}
}

/// <summary>Shows DropTarget (a drop-down) while its focus controller is focused, and hides it otherwise.</summary>
public class WidgetDropTargetController : WidgetComponent
{
	Widget? _dropTarget;

	public WidgetDropTargetController(WidgetFocusController? focusController)
	{
		FocusController = focusController;
		if (focusController != null)
		{
			focusController.Focused += (_, _) => ShowTarget();
			focusController.Defocused += (_, _) => HideTarget();
		}
	}

	public WidgetFocusController? FocusController { get; }

	public Widget? DropTarget
	{
		get => _dropTarget;
		set
		{
			_dropTarget = value;
			if (_dropTarget != null)
				_dropTarget.SelfActive = IsShowingTarget;
		}
	}

	public bool IsShowingTarget { get; private set; }

	public event EventHandler<EventArgs>? TargetShown;
	public event EventHandler<EventArgs>? TargetHidden;

	public void ShowTarget()
	{
		if (IsShowingTarget)
			return;
		IsShowingTarget = true;
		if (_dropTarget != null)
		{
			// A target that belongs to no widget is dropped into the root's drop-target layer.
			if (_dropTarget.Parent == null)
				Widget?.Root?.AddDropTarget(_dropTarget);
			_dropTarget.SelfActive = true;
		}
		TargetShown?.Invoke(this, EventArgs.Empty);
	}

	public void HideTarget()
	{
		if (!IsShowingTarget)
			return;
		IsShowingTarget = false;
		if (_dropTarget != null)
			_dropTarget.SelfActive = false;
		TargetHidden?.Invoke(this, EventArgs.Empty);
	}
}

/// <summary>The base of controllers that drag by their widget: BeginDrag, Drag and EndDrag do what a pointer drag would.</summary>
public abstract class BaseWidgetDragController : WidgetComponent
{
	public IGuiRoot? Root => Widget?.Root;

	public bool IsDragging { get; private set; }
	public Vector2 DragStart { get; private set; }
	public Vector2 DragLocation { get; private set; }

	public event EventHandler? DragStarted;
	public event EventHandler? Dragged;
	public event EventHandler? DragEnded;

	public void BeginDrag(Vector2 uiLocation)
	{
		if (!SelfActive)
			return;
		IsDragging = true;
		DragStart = DragLocation = uiLocation;
		OnDragStarted(uiLocation);
		DragStarted?.Invoke(this, EventArgs.Empty);
	}

	public void Drag(Vector2 uiLocation)
	{
		if (!IsDragging)
			return;
		DragLocation = uiLocation;
		OnDragged(uiLocation);
		Dragged?.Invoke(this, EventArgs.Empty);
	}

	public void EndDrag()
	{
		if (!IsDragging)
			return;
		IsDragging = false;
		OnDragEnded();
		DragEnded?.Invoke(this, EventArgs.Empty);
	}

	protected virtual void OnDragStarted(Vector2 uiLocation) { }
	protected virtual void OnDragged(Vector2 uiLocation) { }
	protected virtual void OnDragEnded() { }
}

/// <summary>Drags its widget (a window by its title bar): the widget moves by the drag's offset.</summary>
public class WidgetDragController : BaseWidgetDragController
{
	Vector2 _last;

	/// <summary>The widget moved: DragTarget, else the widget attached to.</summary>
	public Widget? DragTarget { get; set; }

	/// <summary>Moves the target by an offset, as a drag would.</summary>
	public void DragBy(Vector2 offset)
	{
		var widget = DragTarget ?? Widget;
		if (widget == null || !SelfActive)
			return;
		var r = widget.Rect;
		widget.Rect = new Rect(r.X + offset.X, r.Y + offset.Y, r.Width, r.Height);
	}

	protected override void OnDragStarted(Vector2 uiLocation) => _last = uiLocation;

	protected override void OnDragged(Vector2 uiLocation)
	{
		DragBy(uiLocation - _last);
		_last = uiLocation;
	}
}

/// <summary>Raises its widget over its siblings when clicked; Raise() does so directly.</summary>
public class RaiseController : WidgetComponent
{
	public void Raise()
	{
		if (SelfActive && Widget is { Parent: IWidgetParent parent } widget)
			parent.RaiseChildToFront(widget);
	}
}
