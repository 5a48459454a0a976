// Stands in for the missing Halfling engine: the Quick GUI (Halfling.Gui.Quick) of the developer tools, an
// immediate-mode front over the widget tree. Each pass walks the calls in order: the n-th call in a box reuses
// that box's n-th child when it has the widget type asked for (else makes one), applies the modifiers, and boxes
// lose the children no call reached. A button call returns whether the button was clicked since the pass before;
// a value call (toggle, edit field, drop list) returns the value the user set, else shows the value given.
using System.Globalization;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Quick.Components;

namespace Halfling.Gui.Quick;

public delegate void QuickGuiCallback(QuickGui gui);

public enum QuickGuiPhase
{
	FrameInput,
	FrameDraw,
}

/// <summary>A context menu made by QuickGui.ContextMenu; as a modifier it ties the menu to a widget.</summary>
public class ContextMenuRef : QuickWidgetModifier
{
	internal ContextMenuRef(ContextMenu menu)
	{
		Menu = menu;
	}

	public ContextMenu Menu { get; }

	/// <summary>The widget the menu was last tied to.</summary>
	public Widget? Owner { get; private set; }

	/// <summary>Ties the menu to the widget: an alternate click (the right button) on it shows the menu.</summary>
	public override void Apply(Widget widget)
	{
		if (!ReferenceEquals(Owner, widget))
			widget.ConfigureAltClick(App.Input.GetButton(Halfling.Input.InputButtonID.MouseClickDrag), (_, _) => Show());
		Owner = widget;
	}

	/// <summary>Shows the menu under its widget, as an alternate click on it would.</summary>
	public void Show()
	{
		var owner = Owner;
		var root = owner?.Root;
		if (owner == null || root == null)
			return;
		Menu.ShowNear(root, owner.ScreenRect, Halfling.Gui.Components.Rects.Corner.BottomLeft, Halfling.Gui.Components.Rects.Corner.TopLeft);
	}
}

public class QuickGui
{
	sealed class Frame
	{
		public LayoutBox<Widget> Box = null!;
		public int Index;
	}

	sealed class WidgetState
	{
		public bool Clicked;
		public object? Shown;
		public string? ShownText;
	}

	readonly QuickWidgetManager _manager;
	readonly Stack<Frame> _frames = new();
	readonly List<QuickWidgetModifier> _pushed = new();
	readonly System.Runtime.CompilerServices.ConditionalWeakTable<Widget, WidgetState> _states = new();

	internal QuickGui(QuickWidgetManager manager)
	{
		_manager = manager;
	}

	public QuickGuiPhase Phase { get; private set; }

	/// <summary>The box the calls now add to.</summary>
	public LayoutBox<Widget> CurrentBox => _frames.Peek().Box;

	/// <summary>How the current box lays out its children.</summary>
	public ILayoutAlgorithm? LayoutAlgorithm
	{
		get => CurrentBox.Children.LayoutAlgorithm;
		set => CurrentBox.Children.LayoutAlgorithm = value;
	}

	internal void Begin(LayoutBox<Widget> root, QuickGuiPhase phase)
	{
		Phase = phase;
		_frames.Clear();
		_pushed.Clear();
		_frames.Push(new Frame { Box = root });
	}

	internal void End()
	{
		while (_frames.Count > 0)
			PopFrame();
		_pushed.Clear();
	}

	void PopFrame()
	{
		var f = _frames.Pop();
		var children = f.Box.Children;
		while (children.Count > f.Index)
			children.RemoveAt(children.Count - 1);
	}

	WidgetState StateOf(Widget w) => _states.GetValue(w, _ => new WidgetState());

	/// <summary>The next child of the current box, of the given type, reused or made.</summary>
	T Next<T>(Func<T> create, QuickWidgetModifier?[]? modifiers) where T : Widget
	{
		var f = _frames.Peek();
		var children = f.Box.Children;
		T widget;
		if (f.Index < children.Count && children[f.Index] is T existing && existing.GetType() == typeof(T))
			widget = existing;
		else
		{
			if (f.Index < children.Count)
				children.RemoveAt(f.Index);
			widget = create();
			children.Insert(f.Index, widget);
		}
		f.Index++;
		// A pass describes the widget anew: it takes input unless a modifier of this pass disables it.
		widget.SelfInputActive = true;
		foreach (var m in _pushed)
			m.Apply(widget);
		if (modifiers != null)
			foreach (var m in modifiers)
				m?.Apply(widget);
		return widget;
	}

	IDisposable PushBox(LayoutBox<Widget> box)
	{
		_frames.Push(new Frame { Box = box });
		return new Popper(this);
	}

	sealed class Popper : IDisposable
	{
		readonly QuickGui _gui;
		bool _done;
		public Popper(QuickGui gui) => _gui = gui;

		public void Dispose()
		{
			if (_done)
				return;
			_done = true;
			_gui.PopFrame();
		}
	}

	sealed class ModifierPopper : IDisposable
	{
		readonly QuickGui _gui;
		readonly int _count;
		public ModifierPopper(QuickGui gui, int count)
		{
			_gui = gui;
			_count = count;
		}

		public void Dispose() => _gui._pushed.RemoveRange(_gui._pushed.Count - _count, _count);
	}

	/// <summary>Applies the modifiers to every widget made until the returned object is disposed.</summary>
	public IDisposable PushModifiers(params QuickWidgetModifier?[] modifiers)
	{
		var list = modifiers.Where(m => m != null).Cast<QuickWidgetModifier>().ToList();
		_pushed.AddRange(list);
		return new ModifierPopper(this, list.Count);
	}

	// --- Modifiers, as on QuickWidgetModifiers ---
	public QuickWidgetModifier Height(float height) => QuickWidgetModifiers.Height(height);
	public QuickWidgetModifier MinAutoWidth(float width) => QuickWidgetModifiers.MinAutoWidth(width);
	public QuickWidgetModifier FontStyle(FontStyle style) => QuickWidgetModifiers.FontStyle(style);
	public QuickWidgetModifier TextAlignLeft => QuickWidgetModifiers.TextAlignLeft;

	// --- Variables ---
	public QuickVar<T> GetVariable<T>(string key, T defaultValue = default!)
	{
		if (_manager.Variables.TryGetValue(key, out var v) && v is QuickVar<T> existing)
			return existing;
		var created = new QuickVar<T>(defaultValue);
		_manager.Variables[key] = created;
		return created;
	}

	// --- Plain widgets ---
	public Label Label(string text, params QuickWidgetModifier?[] modifiers)
	{
		var label = Next(() => new Label(), modifiers);
		label.Text = text ?? "";
		return label;
	}

	public void EmptySpace(float height)
	{
		var w = Next(() => new Widget(), null);
		w.Height = height;
	}

	public void HorizontalDivider(params QuickWidgetModifier?[] modifiers) => Next(() => new MenuSeparator(), modifiers);

	public void MenuSeparator(params QuickWidgetModifier?[] modifiers) => Next(() => new MenuSeparator(), modifiers);

	/// <summary>A button; true when it was clicked since the pass before.</summary>
	public bool Button(string text, params QuickWidgetModifier?[] modifiers)
	{
		var button = Next(() =>
		{
			var b = new Button();
			b.Clicked += (_, _) => StateOf(b).Clicked = true;
			return b;
		}, modifiers);
		button.Text = text ?? "";
		return TakeClick(button);
	}

	public bool MenuItem(string text, params QuickWidgetModifier?[] modifiers)
	{
		var item = Next(() =>
		{
			var i = new MenuItem();
			i.Clicked += (_, _) => StateOf(i).Clicked = true;
			PassAfterClosing(i);
			return i;
		}, modifiers);
		item.Text = text ?? "";
		return TakeClick(item);
	}

	/// <summary>
	/// A menu entry closes its menu when clicked, which stops the passes of a box inside it: the pass that reports
	/// the click runs at the start of the next frame all the same.
	/// </summary>
	T PassAfterClosing<T>(T item) where T : MenuItem
	{
		item.Clicked += (_, _) =>
		{
			if (item.CloseWhenClicked)
				item.Root?.AddOneTimePreInputCallback(_ => _manager.RunPass());
		};
		return item;
	}

	bool TakeClick(Widget w)
	{
		var s = StateOf(w);
		bool clicked = s.Clicked;
		s.Clicked = false;
		return clicked;
	}

	/// <summary>Shows a selected state; returns the state the user set, else the one given.</summary>
	bool SyncSelected(Widget w, Func<bool> get, Action<bool> set, bool value)
	{
		var s = StateOf(w);
		if (s.Shown is bool shown && get() != shown)
		{
			s.Shown = get();
			return get();
		}
		set(value);
		s.Shown = value;
		return value;
	}

	public bool MenuToggleItem(string text, bool value, params QuickWidgetModifier?[] modifiers)
		=> MenuToggleItem(Halfling.Gui.ToggleButton.Style.CheckBox, text, value, modifiers);

	public bool MenuToggleItem(string text, ref bool value, params QuickWidgetModifier?[] modifiers)
	{
		value = MenuToggleItem(text, value, modifiers);
		return value;
	}

	public bool MenuToggleItem(ToggleButton.Style style, string text, bool value, params QuickWidgetModifier?[] modifiers)
	{
		var menuStyle = MenuItems.ToMenuStyle(style);
		var item = Next(() => PassAfterClosing(new MenuToggleItem(menuStyle)), modifiers);
		item.Text = text ?? "";
		return SyncSelected(item, () => item.IsSelected, v => item.IsSelected = v, value);
	}

	public bool MenuToggleItem(ToggleButton.Style style, string text, ref bool value, params QuickWidgetModifier?[] modifiers)
	{
		value = MenuToggleItem(style, text, value, modifiers);
		return value;
	}

	public bool ToggleButton(ToggleButton.Style style, string text, bool value, params QuickWidgetModifier?[] modifiers)
	{
		var button = Next(() => new ToggleButton(style), modifiers);
		button.Text = text ?? "";
		return SyncSelected(button, () => button.IsSelected, v => button.IsSelected = v, value);
	}

	public bool ToggleButton(ToggleButton.Style style, string text, ref bool value, params QuickWidgetModifier?[] modifiers)
	{
		value = ToggleButton(style, text, value, modifiers);
		return value;
	}

	// --- Edit fields ---
	/// <summary>A text field; returns the text the user typed, else shows the text given.</summary>
	public string TextField(string value, params QuickWidgetModifier?[] modifiers)
	{
		var field = Next(() => new TextEditField(), modifiers);
		var s = StateOf(field);
		if (s.ShownText != null && field.Text != s.ShownText)
		{
			s.ShownText = field.Text;
			return field.Text;
		}
		field.Text = value ?? "";
		s.ShownText = field.Text;
		return value ?? "";
	}

	T EditField<T>(T value, Func<string, (bool ok, T value)> parse, Func<T, string> format, QuickWidgetModifier?[] modifiers)
	{
		var field = Next(() => new TextEditField(), modifiers);
		var s = StateOf(field);
		if (s.ShownText != null && field.Text != s.ShownText)
		{
			s.ShownText = field.Text;
			var (ok, parsed) = parse(field.Text);
			if (ok)
				return parsed;
			return value;
		}
		field.Text = format(value);
		s.ShownText = field.Text;
		return value;
	}

	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	public float SingleEditField(float value, params QuickWidgetModifier?[] modifiers)
		=> EditField(value, t => (float.TryParse(t, NumberStyles.Float, Inv, out var v), v), v => v.ToString("R", Inv), modifiers);

	public bool SingleEditField(ref float value, params QuickWidgetModifier?[] modifiers)
	{
		var old = value;
		value = SingleEditField(value, modifiers);
		return value != old;
	}

	public double DoubleEditField(double value, params QuickWidgetModifier?[] modifiers)
		=> EditField(value, t => (double.TryParse(t, NumberStyles.Float, Inv, out var v), v), v => v.ToString("R", Inv), modifiers);

	public int Int32EditField(int value, params QuickWidgetModifier?[] modifiers)
		=> EditField(value, t => (int.TryParse(t, NumberStyles.Integer, Inv, out var v), v), v => v.ToString(Inv), modifiers);

	public bool UInt32EditField(ref uint value, params QuickWidgetModifier?[] modifiers)
	{
		var old = value;
		value = EditField(value, t => (uint.TryParse(t, NumberStyles.Integer, Inv, out var v), v), v => v.ToString(Inv), modifiers);
		return value != old;
	}

	public bool UInt64EditField(ref ulong value, params QuickWidgetModifier?[] modifiers)
	{
		var old = value;
		value = EditField(value, t => (ulong.TryParse(t, NumberStyles.Integer, Inv, out var v), v), v => v.ToString(Inv), modifiers);
		return value != old;
	}

	// --- Drop lists ---
	/// <summary>A drop list of the items; index is the one selected (-1: none). Returns whether the user changed it.</summary>
	public bool DropList(IList<string> items, ref int index, params QuickWidgetModifier?[] modifiers)
	{
		var list = Next(() => new DropList(), modifiers);
		var children = list.ListBox.Children;
		bool same = children.Count == items.Count;
		for (int i = 0; same && i < items.Count; i++)
			same = children[i] is ListItem li && li.Text == items[i];
		if (!same)
		{
			children.Clear();
			foreach (var text in items)
				list.AddChild(new ListItem { Text = text });
			StateOf(list).Shown = null;
		}
		var s = StateOf(list);
		var selected = list.SelectedWidget;
		int selectedIndex = selected == null ? -1 : children.IndexOf(selected);
		if (s.Shown is int shown && selectedIndex != shown)
		{
			s.Shown = selectedIndex;
			index = selectedIndex;
			return true;
		}
		if (index != selectedIndex && index >= 0 && index < children.Count)
			list.Select(children[index]);
		s.Shown = index;
		return false;
	}

	public bool EnumDropList<T>(ref T value, Func<T, string>? getName = null, params QuickWidgetModifier?[] modifiers) where T : struct, Enum
	{
		var values = (T[])Enum.GetValues(typeof(T));
		var names = values.Select(v => getName?.Invoke(v) ?? v.ToString()).ToList();
		int index = Array.IndexOf(values, value);
		if (!DropList(names, ref index, modifiers))
			return false;
		if (index >= 0)
			value = values[index];
		return true;
	}

	/// <summary>The same drop list, giving back the value chosen (the value passed while none is).</summary>
	public T EnumDropList<T>(T value, Func<T, string>? getName = null, params QuickWidgetModifier?[] modifiers) where T : struct, Enum
	{
		EnumDropList(ref value, getName, modifiers);
		return value;
	}

	// --- Boxes ---
	/// <summary>A box the calls inside the using block add to.</summary>
	public IDisposable LayoutRegion(ILayoutAlgorithm? layoutAlgorithm = null, params QuickWidgetModifier?[] modifiers)
	{
		var box = Next(() => new LayoutBox(), modifiers);
		if (layoutAlgorithm != null)
			box.Children.LayoutAlgorithm = layoutAlgorithm;
		return PushBox(box);
	}

	/// <summary>A scrolling box; scroll is its scroll position, read from the box when the user scrolled it.</summary>
	public IDisposable ScrollRegion(ILayoutAlgorithm? layoutAlgorithm, ref Vector2 scroll, params QuickWidgetModifier?[] modifiers)
	{
		var box = Next(() => new ScrollBox(), modifiers);
		if (layoutAlgorithm != null)
			box.Children.LayoutAlgorithm = layoutAlgorithm;
		var s = StateOf(box);
		var now = new Vector2(box.HorizontalScrollBar.Value, box.VerticalScrollBar.Value);
		if (s.Shown is Vector2 shown && now != shown)
			scroll = now;
		else
		{
			box.HorizontalScrollBar.Value = scroll.X;
			box.VerticalScrollBar.Value = scroll.Y;
		}
		s.Shown = scroll;
		return PushBox(box);
	}

	/// <summary>A row: a label on the left, and the calls inside the using block beside it.</summary>
	public IDisposable InlineLabelLayout(string text, params QuickWidgetModifier?[] modifiers) => InlineLayout(text, 40, modifiers);

	/// <summary>The same row with the label taking labelPercent of its width.</summary>
	public IDisposable InlineLabelLayout(string text, float labelPercent, params QuickWidgetModifier?[] modifiers) => InlineLayout(text, labelPercent, modifiers);

	public IDisposable InlineSmallLabelLayout(string text, params QuickWidgetModifier?[] modifiers) => InlineLayout(text, 25, modifiers);

	IDisposable InlineLayout(string text, float labelPercent, QuickWidgetModifier?[] modifiers)
	{
		var row = Next(() => new LayoutBox(), modifiers);
		row.Children.LayoutAlgorithm = null;
		if (row.Height <= 0)
			row.Height = 28;
		var popper = PushBox(row);
		Label(text, QuickWidgetModifiers.PercentileRect(0, 0, labelPercent, 100), QuickWidgetModifiers.TextAlignLeft);
		var rest = Next(() => new LayoutBox(), new[] { QuickWidgetModifiers.PercentileRect(labelPercent, 0, 100 - labelPercent, 100) });
		rest.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
		return new Chain(PushBox(rest), popper);
	}

	sealed class Chain : IDisposable
	{
		readonly IDisposable[] _items;
		public Chain(params IDisposable[] items) => _items = items;

		public void Dispose()
		{
			foreach (var d in _items)
				d.Dispose();
		}
	}

	public IDisposable MenuBar(params QuickWidgetModifier?[] modifiers)
	{
		var bar = Next(() => new MenuBar(), modifiers);
		return PushBox(bar);
	}

	public IDisposable MenuCategory(string text, params QuickWidgetModifier?[] modifiers)
	{
		var category = Next(() => new MenuCategory(), modifiers);
		category.Text = text ?? "";
		return PushBox(category.MenuBox);
	}

	public IDisposable MenuSubCategory(string text, params QuickWidgetModifier?[] modifiers)
	{
		var category = Next(() => new MenuSubCategory(), modifiers);
		category.Text = text ?? "";
		return PushBox(category.MenuBox);
	}

	/// <summary>A context menu, filled by the calls inside the using block; pass menu as a modifier to tie it to a widget.</summary>
	public IDisposable ContextMenu(out ContextMenuRef menu)
	{
		var holder = Next(() => new Widget(), null);
		holder.SelfActive = false;
		var s = StateOf(holder);
		if (s.Shown is not ContextMenuRef existing)
		{
			existing = new ContextMenuRef(new ContextMenu());
			s.Shown = existing;
		}
		menu = existing;
		return PushBox(existing.Menu);
	}
}
