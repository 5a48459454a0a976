// Stands in for the missing Halfling engine: toggles (Halfling.Gui.Components.Toggles): on/off states computed
// from other state, and the table that switches components or widgets on and off by them.
using Halfling.Gui.Components.DragAndDrop;
using Halfling.Gui.Components.Selection;

namespace Halfling.Gui.Components.Toggles;

/// <summary>Something a toggle can switch on and off: a widget or a component.</summary>
public interface IActiveStateToggled
{
	bool SelfActive { get; set; }
}

public interface IToggle
{
	bool IsOn { get; }
}

/// <summary>A toggle set by hand.</summary>
public class SimpleToggle : IToggle
{
	public SimpleToggle(bool isOn = false) => IsOn = isOn;
	public bool IsOn { get; set; }
}

/// <summary>On while every one of its toggles is on.</summary>
public class AndToggle : IToggle
{
	public AndToggle(params IToggle[] toggles) => Toggles = toggles.ToList();
	public List<IToggle> Toggles { get; }
	public bool IsOn => Toggles.All(t => t.IsOn);
}

/// <summary>On while the selection controller's selected state equals the given one.</summary>
public class SelectionStateToggle : IToggle
{
	public SelectionStateToggle(WidgetSelectionController controller, bool onWhenSelected = true)
	{
		Controller = controller ?? throw new ArgumentNullException(nameof(controller));
		OnWhenSelected = onWhenSelected;
	}

	public WidgetSelectionController Controller { get; }
	public bool OnWhenSelected { get; }
	public bool IsOn => Controller.IsSelected == OnWhenSelected;
}

/// <summary>On while the widget's SelfInputActive equals the given state.</summary>
public class SelfInputActiveStateToggle : IToggle
{
	public SelfInputActiveStateToggle(Widget widget, bool onWhenInputActive = true)
	{
		Widget = widget ?? throw new ArgumentNullException(nameof(widget));
		OnWhenInputActive = onWhenInputActive;
	}

	public Widget Widget { get; }
	public bool OnWhenInputActive { get; }
	public bool IsOn => Widget.SelfInputActive == OnWhenInputActive;
}

/// <summary>On while the drop target is in any of the given drag-and-drop states.</summary>
public class DragAndDropStateToggle : IToggle
{
	public DragAndDropStateToggle(WidgetDragAndDropTarget target, DragAndDropState states)
	{
		Target = target ?? throw new ArgumentNullException(nameof(target));
		States = states;
	}

	public WidgetDragAndDropTarget Target { get; }
	public DragAndDropState States { get; }
	public bool IsOn => (Target.State & States) != 0;
}

/// <summary>
/// Switches components or widgets on and off by toggles: setting an entry applies it at once, and Apply, called
/// each frame by the owner, applies every entry again.
/// </summary>
public class ComponentToggleCollection
{
	readonly Dictionary<IActiveStateToggled, IToggle> _toggles = new();

	public IToggle? this[IActiveStateToggled target]
	{
		get => _toggles.TryGetValue(target, out var t) ? t : null;
		set
		{
			if (value == null)
			{
				_toggles.Remove(target);
				return;
			}
			_toggles[target] = value;
			target.SelfActive = value.IsOn;
		}
	}

	public int Count => _toggles.Count;

	public bool Remove(IActiveStateToggled target) => _toggles.Remove(target);

	public void Apply()
	{
		foreach (var pair in _toggles)
			pair.Key.SelfActive = pair.Value.IsOn;
	}
}
