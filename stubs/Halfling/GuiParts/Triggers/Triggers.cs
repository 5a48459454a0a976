// Stands in for the missing Halfling engine: widget triggers (Halfling.Gui.Triggers): callbacks run when a widget
// they are attached to turns on or off, moves, gains focus, changes input state or shows a tooltip. One trigger may
// serve several widgets (templates hand theirs on to their copies).
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Input;

namespace Halfling.Gui.Triggers;

public interface IWidgetTrigger
{
	void Attach(Widget widget);
	void Detach(Widget widget);
}

/// <summary>A trigger that subscribes a handler per widget and unsubscribes it on detach.</summary>
public abstract class WidgetSubscriptionTrigger : IWidgetTrigger
{
	readonly Dictionary<Widget, Action> _unsubscribe = new();

	public void Attach(Widget widget)
	{
		if (widget == null)
			throw new ArgumentNullException(nameof(widget));
		if (_unsubscribe.ContainsKey(widget))
			return;
		_unsubscribe[widget] = Subscribe(widget);
	}

	public void Detach(Widget widget)
	{
		if (_unsubscribe.TryGetValue(widget, out var undo))
		{
			_unsubscribe.Remove(widget);
			undo();
		}
	}

	/// <summary>Subscribes to the widget and returns what undoes it.</summary>
	protected abstract Action Subscribe(Widget widget);
}

/// <summary>Runs when the widget becomes active (itself and everything above it).</summary>
public class WidgetActivatedTrigger : WidgetSubscriptionTrigger
{
	readonly Action<Widget> _action;
	public WidgetActivatedTrigger(Action<Widget> action) => _action = action ?? throw new ArgumentNullException(nameof(action));

	protected override Action Subscribe(Widget widget)
	{
		EventHandler h = (_, _) => _action(widget);
		widget.Activated += h;
		return () => widget.Activated -= h;
	}
}

public class WidgetDeactivatedTrigger : WidgetSubscriptionTrigger
{
	readonly Action<Widget> _action;
	public WidgetDeactivatedTrigger(Action<Widget> action) => _action = action ?? throw new ArgumentNullException(nameof(action));

	protected override Action Subscribe(Widget widget)
	{
		EventHandler h = (_, _) => _action(widget);
		widget.Deactivated += h;
		return () => widget.Deactivated -= h;
	}
}

/// <summary>Runs when the widget's own SelfActive turns on.</summary>
public class WidgetSelfActivatedTrigger : WidgetSubscriptionTrigger
{
	readonly Action<Widget> _action;
	public WidgetSelfActivatedTrigger(Action<Widget> action) => _action = action ?? throw new ArgumentNullException(nameof(action));

	protected override Action Subscribe(Widget widget)
	{
		EventHandler h = (_, _) => _action(widget);
		widget.SelfActivated += h;
		return () => widget.SelfActivated -= h;
	}
}

public class WidgetSelfDeactivatedTrigger : WidgetSubscriptionTrigger
{
	readonly Action<Widget> _action;
	public WidgetSelfDeactivatedTrigger(Action<Widget> action) => _action = action ?? throw new ArgumentNullException(nameof(action));

	protected override Action Subscribe(Widget widget)
	{
		EventHandler h = (_, _) => _action(widget);
		widget.SelfDeactivated += h;
		return () => widget.SelfDeactivated -= h;
	}
}

public class ScreenRectChangedEventArgs : EventArgs
{
	public ScreenRectChangedEventArgs(Rect oldRect, Rect newRect)
	{
		OldRect = oldRect;
		NewRect = newRect;
	}

	public Rect OldRect { get; }
	public Rect NewRect { get; }
}

/// <summary>Runs when the widget's screen rect differs from the one it had at its last frame.</summary>
public class WidgetScreenRectChangedTrigger : WidgetSubscriptionTrigger
{
	readonly Action<Widget, ScreenRectChangedEventArgs> _action;
	public WidgetScreenRectChangedTrigger(Action<Widget, ScreenRectChangedEventArgs> action) => _action = action ?? throw new ArgumentNullException(nameof(action));

	protected override Action Subscribe(Widget widget)
	{
		var last = widget.ScreenRect;
		EventHandler<EventArgs> h = (_, _) =>
		{
			var now = widget.ScreenRect;
			if (now.X == last.X && now.Y == last.Y && now.Width == last.Width && now.Height == last.Height)
				return;
			var old = last;
			last = now;
			_action(widget, new ScreenRectChangedEventArgs(old, now));
		};
		widget.BeforeFrameDraw += h;
		return () => widget.BeforeFrameDraw -= h;
	}
}

/// <summary>Triggers on focus: ForTextEditBox runs when a text field takes the focus.</summary>
public static class WidgetFocusedTrigger
{
	public static IWidgetTrigger ForTextEditBox(Action<TextEditField> action) => new FocusTrigger(action);

	sealed class FocusTrigger : WidgetSubscriptionTrigger
	{
		readonly Action<TextEditField> _action;
		public FocusTrigger(Action<TextEditField> action) => _action = action ?? throw new ArgumentNullException(nameof(action));

		protected override Action Subscribe(Widget widget)
		{
			if (widget is not TextEditField field)
				return () => { };
			EventHandler<EventArgs> h = (_, _) => _action(field);
			field.FocusController.Focused += h;
			return () => field.FocusController.Focused -= h;
		}
	}
}

/// <summary>Triggers on input state: ForDynamicWidget runs when a dynamic widget goes from a "from" state to a "to" state.</summary>
public static class WidgetInputStateTrigger
{
	public static IWidgetTrigger ForDynamicWidget(InputState to, Action<DynamicWidget, InputState> action, InputState from)
		=> new StateTrigger(to, action, from);

	sealed class StateTrigger : WidgetSubscriptionTrigger
	{
		readonly InputState _to, _from;
		readonly Action<DynamicWidget, InputState> _action;

		public StateTrigger(InputState to, Action<DynamicWidget, InputState> action, InputState from)
		{
			_to = to;
			_from = from;
			_action = action ?? throw new ArgumentNullException(nameof(action));
		}

		protected override Action Subscribe(Widget widget)
		{
			if (widget is not DynamicWidget dw)
				return () => { };
			EventHandler<ValueChangedEventArgs<InputState>> h = (_, e) =>
			{
				if (Matches(e.OldValue, _from) && Matches(e.NewValue, _to))
					_action(dw, e.NewValue);
			};
			dw.InputStateController.InputStateChanged += h;
			return () => dw.InputStateController.InputStateChanged -= h;
		}

		static bool Matches(InputState state, InputState mask) => state == mask || (state & mask) != 0;
	}
}

/// <summary>Triggers on a tooltip label showing a tooltip.</summary>
public static class WidgetToolTipDisplayedTrigger
{
	public static IWidgetTrigger ForToolTipLabel(Action<ToolTipLabel> action) => new ToolTipTrigger(action, true);
}

/// <summary>Triggers on a tooltip label clearing its tooltip.</summary>
public static class WidgetToolTipClearedTrigger
{
	public static IWidgetTrigger ForToolTipLabel(Action<ToolTipLabel> action) => new ToolTipTrigger(action, false);
}

sealed class ToolTipTrigger : WidgetSubscriptionTrigger
{
	readonly Action<ToolTipLabel> _action;
	readonly bool _displayed;

	public ToolTipTrigger(Action<ToolTipLabel> action, bool displayed)
	{
		_action = action ?? throw new ArgumentNullException(nameof(action));
		_displayed = displayed;
	}

	protected override Action Subscribe(Widget widget)
	{
		if (widget is not ToolTipLabel label)
			return () => { };
		EventHandler h = (_, _) => _action(label);
		var controller = label.ToolTipDisplayController;
		if (_displayed)
		{
			controller.Displayed += h;
			return () => controller.Displayed -= h;
		}
		controller.Cleared += h;
		return () => controller.Cleared -= h;
	}
}
