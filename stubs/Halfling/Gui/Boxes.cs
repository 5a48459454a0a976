// Stands in for the missing Halfling engine: the container widgets of the GUI core (Halfling.Gui):
// StaticWidget (a nine-slice), DynamicWidget (a nine-slice per input state), SimpleBox, LayoutBox (docked
// children around laid-out children), ScrollBox, ListBox and WindowBox.
using Halfling.Geometry;
using Halfling.Gui.Components;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Windows;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Windows;

namespace Halfling.Gui;

/// <summary>A rect provider computed on each read.</summary>
sealed class ComputedRect : IRectProvider
{
	readonly Func<Rect> _get;
	public ComputedRect(Func<Rect> get) => _get = get;
	public Rect ScreenRect => _get();
}

/// <summary>A widget drawn as one nine-slice.</summary>
[ReflectiveSerialization(Explicit = true)]
public class StaticWidget : Widget
{
	static StaticWidget? s_default;
	public static new StaticWidget Default => s_default ??= new StaticWidget((StaticWidget?)null);

	public StaticWidget() : this(Default) { }

	public StaticWidget(StaticWidget? template) : base((Widget?)null)
	{
		NineSlice = new WidgetNineSlice(this);
		Components.Add(NineSlice);
		if (template != null)
			CopySettingsFrom(template);
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetNineSlice NineSlice { get; }

	/// <summary>The nine-slice's inner rect: where contents go.</summary>
	public Rect InnerScreenRect => NineSlice.InnerScreenRect;

	/// <summary>Adds a mask, and the renderer drawn through it.</summary>
	public void AddMask(NineSlicedMask mask, WidgetDelegatedRenderer renderer)
	{
		Components.Add(mask);
		Components.Add(renderer);
	}

	public override Vector2 GetContentsDesiredSize()
	{
		var own = NineSlice.DesiredScreenSize;
		var children = base.GetContentsDesiredSize();
		return new Vector2(Math.Max(own.X, children.X), Math.Max(own.Y, children.Y));
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is StaticWidget s)
			NineSlice.CopySettingsFrom(s.NineSlice);
	}
}

/// <summary>
/// A widget with a nine-slice for each input state (normal, highlighted, pressed, disabled), the one in force
/// following its input state controller and whether it takes input.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class DynamicWidget : Widget
{
	static DynamicWidget? s_default;
	public static new DynamicWidget Default => s_default ??= new DynamicWidget((DynamicWidget?)null);

	public DynamicWidget() : this(Default) { }

	public DynamicWidget(DynamicWidget? template) : base((Widget?)null)
	{
		StateNormalNineSlice = new WidgetNineSlice(this);
		StateHighlightedNineSlice = new WidgetNineSlice(this);
		StatePressedNineSlice = new WidgetNineSlice(this);
		StateDisabledNineSlice = new WidgetNineSlice(this);
		InputStateController = new WidgetInputStateController();
		Components.Add(InputStateController);
		Components.Add(StateNormalNineSlice);
		Components.Add(StateHighlightedNineSlice);
		Components.Add(StatePressedNineSlice);
		Components.Add(StateDisabledNineSlice);
		InputStateController.InputStateChanged += (_, _) => UpdateStateComponents();
		SelfInputActivated += (_, _) => UpdateStateComponents();
		SelfInputDeactivated += (_, _) => UpdateStateComponents();
		UpdateStateComponents();
		if (template != null)
			CopySettingsFrom(template);
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetNineSlice StateNormalNineSlice { get; }
	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetNineSlice StateHighlightedNineSlice { get; }
	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetNineSlice StatePressedNineSlice { get; }
	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetNineSlice StateDisabledNineSlice { get; }
	public WidgetInputStateController InputStateController { get; }
	public WidgetInputStateAudio InputStateAudio { get; } = new();

	/// <summary>The input state: disabled while the widget takes no input, else the controller's state.</summary>
	public InputState InputState => InputStateController.State;

	/// <summary>Which of the four states is shown: 0 normal, 1 highlighted, 2 pressed, 3 disabled.</summary>
	protected int StateIndex
	{
		get
		{
			if (!SelfInputActive)
				return 3;
			var s = InputStateController.State;
			if ((s & (InputState.LeftPressed | InputState.LeftHeld | InputState.Depressed)) != 0)
				return 2;
			if ((s & InputState.Highlighted) != 0)
				return 1;
			return 0;
		}
	}

	/// <summary>Switches on the components of the shown state and off those of the others.</summary>
	protected virtual void UpdateStateComponents()
	{
		int i = StateIndex;
		StateNormalNineSlice.SelfActive = i == 0;
		StateHighlightedNineSlice.SelfActive = i == 1;
		StatePressedNineSlice.SelfActive = i == 2;
		StateDisabledNineSlice.SelfActive = i == 3;
	}

	/// <summary>The nine-slice of the shown state.</summary>
	public WidgetNineSlice CurrentNineSlice => StateIndex switch
	{
		1 => StateHighlightedNineSlice,
		2 => StatePressedNineSlice,
		3 => StateDisabledNineSlice,
		_ => StateNormalNineSlice,
	};

	public override Vector2 GetContentsDesiredSize()
	{
		var own = StateNormalNineSlice.DesiredScreenSize;
		var children = base.GetContentsDesiredSize();
		return new Vector2(Math.Max(own.X, children.X), Math.Max(own.Y, children.Y));
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is DynamicWidget d)
		{
			StateNormalNineSlice.CopySettingsFrom(d.StateNormalNineSlice);
			StateHighlightedNineSlice.CopySettingsFrom(d.StateHighlightedNineSlice);
			StatePressedNineSlice.CopySettingsFrom(d.StatePressedNineSlice);
			StateDisabledNineSlice.CopySettingsFrom(d.StateDisabledNineSlice);
			InputStateController.CopySettingsFrom(d.InputStateController);
			InputStateAudio.CopySettingsFrom(d.InputStateAudio);
		}
		UpdateStateComponents();
	}
}

/// <summary>A nine-slice box whose children keep the rects they are given.</summary>
[ReflectiveSerialization(Explicit = true)]
public class SimpleBox<T> : StaticWidget where T : Widget
{
	public SimpleBox() : this(null) { }

	public SimpleBox(SimpleBox<T>? template) : base((StaticWidget?)null)
	{
		Children = new WidgetChildren<T>(new ComputedRect(() => NineSlice.InnerScreenRect));
		Components.Add(Children);
		ChildMask = new NineSlicedMask(this);
		if (template != null)
			CopySettingsFrom(template);
	}

	public WidgetChildren<T> Children { get; }

	/// <summary>The mask children are clipped to.</summary>
	public NineSlicedMask ChildMask { get; }

	public void AddChild(T child) => Children.Add(child);

	public override Vector2 GetContentsDesiredSize()
	{
		var children = Children.DesiredScreenSize;
		var b = NineSlice.Borders;
		var own = NineSlice.DesiredScreenSize;
		return new Vector2(Math.Max(own.X, children.X + b.Horizontal), Math.Max(own.Y, children.Y + b.Vertical));
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is SimpleBox<T> s)
		{
			Children.CopySettingsFrom(s.Children);
			ChildMask.CopySettingsFrom(s.ChildMask);
		}
	}
}

[ReflectiveSerialization(Explicit = true)]
public class SimpleBox : SimpleBox<Widget>
{
	static SimpleBox? s_default;
	public static new SimpleBox Default => s_default ??= new SimpleBox((SimpleBox?)null);

	public SimpleBox() : this(Default) { }

	public SimpleBox(SimpleBox? template) : base((SimpleBox<Widget>?)null)
	{
		if (template != null)
			CopySettingsFrom(template);
	}
}

/// <summary>
/// A nine-slice box with docked children around its inside edges (by each one's DockMode) and children laid
/// out by a layout algorithm in the rest.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class LayoutBox<TChild, TDocked> : StaticWidget where TChild : Widget where TDocked : Widget
{
	public LayoutBox() : this(null) { }

	public LayoutBox(LayoutBox<TChild, TDocked>? template) : base((StaticWidget?)null)
	{
		DockedChildren = new WidgetDockedChildren<TDocked>(new ComputedRect(() => NineSlice.InnerScreenRect));
		Children = new WidgetLayoutChildren<TChild>(new ComputedRect(() => RemainderScreenRect));
		ChildMask = new NineSlicedMask(new ComputedRect(() => RemainderScreenRect));
		Components.Add(Children);
		Components.Add(DockedChildren);
		if (template != null)
			CopySettingsFrom(template);
	}

	public WidgetLayoutChildren<TChild> Children { get; }
	public WidgetDockedChildren<TDocked> DockedChildren { get; }
	public NineSlicedMask ChildMask { get; }

	public void AddChild(TChild child) => Children.Add(child);

	/// <summary>The area left for Children once the docked children took their edges, less the remainder padding.</summary>
	public Rect RemainderScreenRect
	{
		get
		{
			var area = DockedChildren.ClientScreenRect;
			foreach (var d in DockedChildren)
			{
				if (!d.SelfActive || d.IgnoreInLayout)
					continue;
				area = Dock(area, d, null);
			}
			return DockedChildren.RemainderPadding.ShrinkRect(area);
		}
	}

	/// <summary>Takes the docked child's edge of the area; places the child there when a container is given.</summary>
	static Rect Dock(Rect area, Widget d, Rect? container)
	{
		var size = d.Size;
		Rect placed;
		Rect rest;
		switch (d.DockMode)
		{
			case DockMode.Left:
				placed = new Rect(area.X, area.Y, size.X, area.Height);
				rest = new Rect(area.X + size.X, area.Y, Math.Max(0, area.Width - size.X), area.Height);
				break;
			case DockMode.Right:
				placed = new Rect(area.X + area.Width - size.X, area.Y, size.X, area.Height);
				rest = new Rect(area.X, area.Y, Math.Max(0, area.Width - size.X), area.Height);
				break;
			case DockMode.Top:
				placed = new Rect(area.X, area.Y, area.Width, size.Y);
				rest = new Rect(area.X, area.Y + size.Y, area.Width, Math.Max(0, area.Height - size.Y));
				break;
			case DockMode.Bottom:
				placed = new Rect(area.X, area.Y + area.Height - size.Y, area.Width, size.Y);
				rest = new Rect(area.X, area.Y, area.Width, Math.Max(0, area.Height - size.Y));
				break;
			case DockMode.Fill:
				placed = area;
				rest = new Rect(area.X, area.Y, 0, 0);
				break;
			default:
				return area;
		}
		if (container is Rect c)
			d.Rect = new Rect(placed.X - c.X, placed.Y - c.Y, placed.Width, placed.Height);
		return rest;
	}

	protected override void OnLayout()
	{
		var container = DockedChildren.ClientScreenRect;
		var area = container;
		foreach (var d in DockedChildren)
		{
			if (!d.SelfActive || d.IgnoreInLayout)
				continue;
			area = Dock(area, d, container);
		}
		Children.PerformLayout();
	}

	public override Vector2 GetContentsDesiredSize()
	{
		var inner = Children.DesiredScreenSize;
		var rp = DockedChildren.RemainderPadding;
		float w = inner.X + rp.Horizontal, h = inner.Y + rp.Vertical;
		foreach (var d in DockedChildren.Reverse())
		{
			if (!d.SelfActive || d.IgnoreInLayout)
				continue;
			var s = d.AutoSize.IsEnabled ? d.AutoSize.DesiredScreenSize : d.Size;
			switch (d.DockMode)
			{
				case DockMode.Left:
				case DockMode.Right:
					w += s.X;
					h = Math.Max(h, s.Y);
					break;
				case DockMode.Top:
				case DockMode.Bottom:
					h += s.Y;
					w = Math.Max(w, s.X);
					break;
				case DockMode.Fill:
					w = Math.Max(w, s.X);
					h = Math.Max(h, s.Y);
					break;
			}
		}
		var bp = DockedChildren.BorderPadding;
		var b = NineSlice.Borders;
		var own = NineSlice.DesiredScreenSize;
		return new Vector2(Math.Max(own.X, w + bp.Horizontal + b.Horizontal), Math.Max(own.Y, h + bp.Vertical + b.Vertical));
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is LayoutBox<TChild, TDocked> s)
		{
			Children.CopySettingsFrom(s.Children);
			DockedChildren.CopySettingsFrom(s.DockedChildren);
			ChildMask.CopySettingsFrom(s.ChildMask);
		}
	}
}

[ReflectiveSerialization(Explicit = true)]
public class LayoutBox<T> : LayoutBox<T, Widget> where T : Widget
{
	public LayoutBox() : this(null) { }

	public LayoutBox(LayoutBox<T>? template) : base((LayoutBox<T, Widget>?)null)
	{
		if (template != null)
			CopySettingsFrom(template);
	}
}

[ReflectiveSerialization(Explicit = true)]
public class LayoutBox : LayoutBox<Widget>
{
	static LayoutBox? s_default;
	public static new LayoutBox Default => s_default ??= new LayoutBox((LayoutBox?)null);

	public LayoutBox() : this(Default) { }

	public LayoutBox(LayoutBox? template) : base((LayoutBox<Widget>?)null)
	{
		if (template != null)
			CopySettingsFrom(template);
	}
}

/// <summary>
/// A layout box that scrolls its children: the scroll bars' values offset the children's area, and show when
/// the children are larger than the view.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ScrollBox<T> : LayoutBox<T> where T : Widget
{
	public ScrollBox() : this(null) { }

	public ScrollBox(ScrollBox<T>? template) : base((LayoutBox<T>?)null)
	{
		VerticalScrollBar = new ScrollBar(ScrollBar.DefaultVertical) { DockMode = DockMode.Right };
		HorizontalScrollBar = new ScrollBar(ScrollBar.DefaultHorizontal) { DockMode = DockMode.Bottom };
		ScrollBarController = new WidgetScrollBarController { VerticalScrollBar = VerticalScrollBar, HorizontalScrollBar = HorizontalScrollBar };
		DockedChildren.Add(VerticalScrollBar);
		DockedChildren.Add(HorizontalScrollBar);
		Children.RectProvider = new ComputedRect(() =>
		{
			var r = RemainderScreenRect;
			return new Rect(r.X - HorizontalScrollBar.Value, r.Y - VerticalScrollBar.Value, r.Width, r.Height);
		});
		if (template != null)
			CopySettingsFrom(template);
	}

	public ScrollBar VerticalScrollBar { get; }
	public ScrollBar HorizontalScrollBar { get; }
	public WidgetScrollBarController ScrollBarController { get; }
	public WidgetScrollWheelController ScrollWheelController { get; } = new();

	/// <summary>How far the contents reach beyond the view, per axis (the scroll bars' maximum).</summary>
	public Vector2 ScrollRange
	{
		get
		{
			var view = RemainderScreenRect;
			var contents = Children.DesiredScreenSize;
			return new Vector2(Math.Max(0, contents.X - view.Width), Math.Max(0, contents.Y - view.Height));
		}
	}

	public void ScrollToTop() => VerticalScrollBar.Value = VerticalScrollBar.MinValue;

	public void ScrollToBottom()
	{
		UpdateScrollBars();
		VerticalScrollBar.Value = VerticalScrollBar.MaxValue;
	}

	/// <summary>Scrolls by an amount, as the mouse wheel would.</summary>
	public void Scroll(float amount) => VerticalScrollBar.Value += amount;

	/// <summary>Sets the scroll bars' ranges from the contents and shows or hides them.</summary>
	public void UpdateScrollBars()
	{
		var range = ScrollRange;
		var view = RemainderScreenRect;
		VerticalScrollBar.MinValue = 0;
		VerticalScrollBar.MaxValue = range.Y;
		VerticalScrollBar.PageSize = view.Height;
		HorizontalScrollBar.MinValue = 0;
		HorizontalScrollBar.MaxValue = range.X;
		HorizontalScrollBar.PageSize = view.Width;
		VerticalScrollBar.SelfActive = WidgetScrollBarController.Shows(ScrollBarController.ShowVertical, range.Y + view.Height, view.Height);
		HorizontalScrollBar.SelfActive = WidgetScrollBarController.Shows(ScrollBarController.ShowHorizontal, range.X + view.Width, view.Width);
	}

	protected override void OnLayout()
	{
		base.OnLayout();
		UpdateScrollBars();
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is ScrollBox<T> s)
		{
			VerticalScrollBar.CopySettingsFrom(s.VerticalScrollBar);
			HorizontalScrollBar.CopySettingsFrom(s.HorizontalScrollBar);
			ScrollBarController.CopySettingsFrom(s.ScrollBarController);
		}
	}
}

[ReflectiveSerialization(Explicit = true)]
public class ScrollBox : ScrollBox<Widget>
{
	static ScrollBox? s_default;
	public static new ScrollBox Default => s_default ??= new ScrollBox((ScrollBox?)null);

	public ScrollBox() : this(Default) { }

	public ScrollBox(ScrollBox? template) : base((ScrollBox<Widget>?)null)
	{
		if (template != null)
			CopySettingsFrom(template);
	}
}

/// <summary>A scroll box of selectable items; its selection manager keeps which are selected.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ListBox<T> : ScrollBox<T> where T : Widget
{
	public ListBox() : this(null) { }

	public ListBox(ListBox<T>? template) : base((ScrollBox<T>?)null)
	{
		SelectionManager = new SelectionManager();
		Children.ChildAdded += (_, e) => Join(e.Widget);
		Children.ChildRemoved += (_, e) => Leave(e.Widget);
		Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		if (template != null)
			CopySettingsFrom(template);
	}

	public SelectionManager SelectionManager { get; }

	/// <summary>The first selected child, or null; setting it selects that child alone (null: none).</summary>
	public T? SelectedWidget
	{
		get => SelectionManager.SelectedWidgets.OfType<T>().FirstOrDefault();
		set => SelectionManager.SetSelectedWidget(value);
	}

	public IEnumerable<T> SelectedWidgets => SelectionManager.SelectedWidgets.OfType<T>();

	void Join(Widget w)
	{
		if (w is ISelectableWidget s)
			s.SelectionManager = SelectionManager;
	}

	void Leave(Widget w)
	{
		var controller = w.Components.OfType<WidgetSelectionController>().FirstOrDefault();
		if (controller != null && ReferenceEquals(controller.SelectionManager, SelectionManager))
			controller.SelectionManager = null;
	}
}

[ReflectiveSerialization(Explicit = true)]
public class ListBox : ListBox<ListItem>
{
	static ListBox? s_default;
	public static new ListBox Default => s_default ??= new ListBox((ListBox?)null);

	public ListBox() : this(Default) { }

	public ListBox(ListBox? template) : base((ListBox<ListItem>?)null)
	{
		if (template != null)
			CopySettingsFrom(template);
	}
}

/// <summary>
/// A window: a title bar (label and close button) docked at the top over a scrolling body. Clicking the close
/// button closes it (makes it inactive) when AutoClose is on.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WindowBox<T> : ScrollBox<T> where T : Widget
{
	public WindowBox() : this(null) { }

	public WindowBox(WindowBox<T>? template) : base((ScrollBox<T>?)null)
	{
		TitleLabel = new Label((Label?)null) { AnchorRect = AnchorPresets.Fill };
		CloseButton = new ImageButton((ImageButton?)null) { DockMode = DockMode.Right, Width = 24 };
		TitleBox = new LayoutBox((LayoutBox?)null) { DockMode = DockMode.Top, Height = 32 };
		TitleBox.DockedChildren.Add(CloseButton);
		TitleBox.AddChild(TitleLabel);
		DockedChildren.Insert(0, TitleBox);
		CloseButton.Clicked += (s, e) => OnCloseClicked(s, e);
		DragController = new WidgetDragController();
		TitleBox.Components.Add(DragController);
		ResizeController = new WidgetResizeController(this) { ResizeTarget = this };
		Components.Add(ResizeController);
		RaiseController = new RaiseController();
		Components.Add(RaiseController);
		if (template != null)
			CopySettingsFrom(template);
	}

	public LayoutBox TitleBox { get; }
	public Label TitleLabel { get; }
	public ImageButton CloseButton { get; }
	public WidgetDragController DragController { get; }
	public WidgetResizeController ResizeController { get; }
	/// <summary>Raises the window over its siblings when clicked.</summary>
	public RaiseController RaiseController { get; }

	/// <summary>Whether clicking the close button makes the window inactive.</summary>
	public bool AutoClose { get; set; } = true;

	/// <summary>The area the window is kept in.</summary>
	public IRectProvider? BoundsProvider
	{
		get => ResizeController.BoundsProvider;
		set => ResizeController.BoundsProvider = value;
	}

	public ITextProvider? TitleTextProvider
	{
		get => TitleLabel.TextProvider;
		set => TitleLabel.TextProvider = value;
	}

	public string TitleText
	{
		get => TitleLabel.Text;
		set => TitleLabel.Text = value;
	}

	/// <summary>Closes the window (when AutoClose is on) and raises Closed.</summary>
	protected virtual void OnCloseClicked(object? sender, EventArgs args)
	{
		if (AutoClose)
			SelfActive = false;
		Closed?.Invoke(this, EventArgs.Empty);
	}

	public event EventHandler? Closed;

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is WindowBox<T> s)
		{
			AutoClose = s.AutoClose;
			TitleBox.CopySettingsFrom(s.TitleBox);
			TitleLabel.CopySettingsFrom(s.TitleLabel);
			CloseButton.CopySettingsFrom(s.CloseButton);
			ResizeController.MinSize = s.ResizeController.MinSize;
		}
	}
}

[ReflectiveSerialization(Explicit = true)]
public class WindowBox : WindowBox<Widget>
{
	static WindowBox? s_default;
	public static new WindowBox Default => s_default ??= new WindowBox((WindowBox?)null);

	public WindowBox() : this(Default) { }

	public WindowBox(WindowBox? template) : base((WindowBox<Widget>?)null)
	{
		if (template != null)
			CopySettingsFrom(template);
	}
}
