// Stands in for the missing Halfling engine: selection (Halfling.Gui.Components.Selection): a widget's selection
// controller and the managers that keep a group's selection within its minimum and maximum.
using Halfling.Gui.Components.Toggles;

namespace Halfling.Gui.Components.Selection;

public enum MaxSelectedMode
{
	/// <summary>A new selection past the maximum is refused.</summary>
	BlockNew,
	/// <summary>A new selection past the maximum deselects the oldest selected.</summary>
	DeselectPrevious,
}

public interface ISelectionManager
{
	/// <summary>Asks whether the controller may change to the given state; may deselect others to make room.</summary>
	bool RequestChange(WidgetSelectionController controller, bool select);

	/// <summary>Told after the controller's state changed.</summary>
	void OnChanged(WidgetSelectionController controller);

	/// <summary>Told when a controller joins or leaves the group.</summary>
	void Register(WidgetSelectionController controller);
	void Unregister(WidgetSelectionController controller);
}

public interface ISelectableWidget
{
	ISelectionManager SelectionManager { set; }
}

/// <summary>The selected state of one widget (a toggle button, list item, ...).</summary>
public class WidgetSelectionController : WidgetComponent
{
	readonly Widget? _owner;
	bool _isSelected;
	ISelectionManager? _manager;

	public WidgetSelectionController() { }

	public WidgetSelectionController(Widget owner)
	{
		_owner = owner;
	}

	/// <summary>The widget selected: the one attached to (a controller can be moved to another widget), else the one given when made.</summary>
	public Widget? Owner => Widget ?? _owner;

	public bool EnableSelect { get; set; } = true;
	public bool EnableDeselect { get; set; } = true;
	public bool DeselectWhenDeactivated { get; set; }

	public event EventHandler<EventArgs>? Selected;
	public event EventHandler<EventArgs>? Deselected;
	public event EventHandler<EventArgs>? SelectionChanged;

	public ISelectionManager? SelectionManager
	{
		get => _manager;
		set
		{
			if (ReferenceEquals(_manager, value))
				return;
			_manager?.Unregister(this);
			_manager = value;
			_manager?.Register(this);
		}
	}

	public bool IsSelected
	{
		get => _isSelected;
		set => SetSelected(value, true);
	}

	/// <summary>What a click does: selects, or deselects when already selected and deselecting is allowed.</summary>
	public bool Toggle() => _isSelected ? (EnableDeselect && SetSelected(false, false)) : (EnableSelect && SetSelected(true, false));

	/// <summary>Changes the state; forced changes skip the manager's limits. Returns whether it changed.</summary>
	public bool SetSelected(bool selected, bool force)
	{
		if (_isSelected == selected)
			return false;
		if (!force && _manager != null && !_manager.RequestChange(this, selected))
			return false;
		_isSelected = selected;
		(selected ? Selected : Deselected)?.Invoke(this, EventArgs.Empty);
		SelectionChanged?.Invoke(this, EventArgs.Empty);
		_manager?.OnChanged(this);
		return true;
	}

	public override void CopySettingsFrom(WidgetComponent source)
	{
		base.CopySettingsFrom(source);
		if (source is WidgetSelectionController c)
		{
			EnableSelect = c.EnableSelect;
			EnableDeselect = c.EnableDeselect;
			DeselectWhenDeactivated = c.DeselectWhenDeactivated;
		}
	}
}

/// <summary>Keeps the number of selected widgets of a group between MinSelected and MaxSelected.</summary>
public class SelectionManager : ISelectionManager
{
	readonly List<WidgetSelectionController> _members = new();
	readonly List<WidgetSelectionController> _selected = new();

	public int MinSelected { get; set; }
	public int MaxSelected { get; set; } = 1;
	public MaxSelectedMode MaxSelectedMode { get; set; } = MaxSelectedMode.DeselectPrevious;

	public event EventHandler<WidgetEventArgs>? WidgetSelected;
	public event EventHandler<WidgetEventArgs>? WidgetDeselected;

	public int SelectedCount => _selected.Count;

	/// <summary>The selected widgets, oldest first.</summary>
	public Widget this[int index] => _selected[index].Owner!;

	public IEnumerable<Widget> SelectedWidgets => _selected.Select(c => c.Owner!);

	public void Register(WidgetSelectionController controller)
	{
		if (_members.Contains(controller))
			return;
		_members.Add(controller);
		if (controller.IsSelected)
			OnChanged(controller);
	}

	public void Unregister(WidgetSelectionController controller)
	{
		_members.Remove(controller);
		_selected.Remove(controller);
	}

	public bool RequestChange(WidgetSelectionController controller, bool select)
	{
		if (!select)
			return _selected.Count > MinSelected || !_selected.Contains(controller);
		if (MaxSelected <= 0 || _selected.Count < MaxSelected)
			return true;
		if (MaxSelectedMode != MaxSelectedMode.DeselectPrevious)
			return false;
		while (_selected.Count >= MaxSelected)
			_selected[0].SetSelected(false, true);
		return true;
	}

	public void OnChanged(WidgetSelectionController controller)
	{
		var owner = controller.Owner;
		if (controller.IsSelected)
		{
			if (_selected.Contains(controller))
				return;
			// A widget selected past the maximum (its IsSelected set, a forced change) makes room
			// as a click does: the oldest selected are deselected first.
			if (MaxSelected > 0 && MaxSelectedMode == MaxSelectedMode.DeselectPrevious)
				while (_selected.Count >= MaxSelected)
					_selected[0].SetSelected(false, true);
			_selected.Add(controller);
			if (owner != null)
				WidgetSelected?.Invoke(this, new WidgetEventArgs(owner));
		}
		else if (_selected.Remove(controller) && owner != null)
			WidgetDeselected?.Invoke(this, new WidgetEventArgs(owner));
	}

	/// <summary>Deselects every selected widget, whatever the minimum.</summary>
	public void ClearSelected()
	{
		foreach (var c in _selected.ToArray())
			c.SetSelected(false, true);
	}

	/// <summary>Makes the widget the only one selected (none when null).</summary>
	public void SetSelectedWidget(Widget? widget)
	{
		foreach (var c in _selected.ToArray())
			if (!ReferenceEquals(c.Owner, widget))
				c.SetSelected(false, true);
		if (widget == null)
			return;
		var member = _members.FirstOrDefault(c => ReferenceEquals(c.Owner, widget));
		member?.SetSelected(true, true);
	}
}
