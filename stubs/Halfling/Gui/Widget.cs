// Stands in for the missing Halfling engine: Widget, the base of every GUI element (Halfling.Gui): its
// components, its place in the widget tree, its rect (anchors, offsets, auto-size), its activity and its events.
//
// How the tree works here (for the component parts in Halfling.Gui.Components.*):
// - A widget's Components is a WidgetComponentCollection: adding a component calls its AttachTo(widget),
//   removing it calls Detach(). While the widget is active, ProcessInput() and ProcessDraw() run each frame
//   and call Input() and Draw() of its self-active components. (The widget's own methods are not named Input
//   and Draw: inside widget classes the game's `Input.Inputs...` must still name its Input namespace.)
// - A child holder (WidgetChildren<T>, WidgetSingleChild<T>, ...) is an IWidgetParent and calls
//   child.SetParent(this) when it takes a child and child.SetParent(null) when it lets it go. The widget
//   itself then runs ProcessInput()/ProcessDraw() of the children of every IWidgetParent among its
//   components (a widget runs at most once a frame, so a holder that forwards them too does no harm).
// - A child's Rect is relative to its container: the holder's own ScreenRect when the holder is an
//   IRectProvider, else the ScreenRect of the holder's RectProvider property, else the parent widget's
//   ScreenRect. AnchorRect (fractions of the container) and the offsets Left/Top/Right/Bottom give the rect,
//   as in: left edge = container.Width * AnchorRect.X + Left, right edge = container.Width *
//   (AnchorRect.X + AnchorRect.Width) + Right.
using System.Reflection;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Triggers;
using Halfling.Input;
using Halfling.Windows;
using Halfling.Serialization;

namespace Halfling.Gui;

[ReflectiveSerialization(Explicit = true)]
public partial class Widget : IRectProvider, IDesiredSizeProvider, IActiveStateToggled
{
	static Widget? s_default;
	public static Widget Default => s_default ??= new Widget((Widget?)null);

	/// <summary>Counts GUI frames; a widget runs its Input and Draw at most once in each.</summary>
	internal static long s_frame;
	internal static bool s_reacted;
	/// <summary>The hotkeys that clicked a button in this input pass: a press clicks one button only.</summary>
	internal static readonly HashSet<IInputButton> s_hotkeysTaken = new();

	Rect _anchor;
	float _left, _top, _right, _bottom;
	bool _selfActive = true;
	bool _selfInputActive = true;
	bool _wasActive;
	bool _wasInputActive;
	long _inputFrame = -1, _drawFrame = -1;
	IWidgetParent? _parent;
	internal IGuiRoot? _rootOf;

	public Widget() : this(Default) { }

	public Widget(Widget? template)
	{
		Components = new WidgetComponentCollection(this);
		AutoSize = new WidgetAutoSize(this);
		ToolTips = new WidgetToolTips(this);
		RenderSettings = new WidgetRenderSettings();
		Animator = new WidgetAnimator(this);
		Triggers = new WidgetTriggerCollection(this);
		ComponentToggles = new ComponentToggleCollection();
		if (template != null)
			CopySettingsFrom(template);
	}

	public string? Name { get; set; }
	public object? UserData { get; set; }

	public WidgetComponentCollection Components { get; }
	public WidgetAutoSize AutoSize { get; }
	public WidgetToolTips ToolTips { get; }
	public WidgetRenderSettings RenderSettings { get; }
	public WidgetAnimator Animator { get; }
	public WidgetTriggerCollection Triggers { get; }

	/// <summary>Components (or widgets) switched on and off by toggles, applied each input frame and on change.</summary>
	public ComponentToggleCollection ComponentToggles { get; }

	/// <summary>The button that clicks widgets, for every widget (the game sets its own binding).</summary>
	public static IInputButton? GlobalDefaultInteractionButton { get; set; }

	/// <summary>Where this widget's tooltips are shown; when null, the root's tooltip display.</summary>
	public IToolTipDisplay? ToolTipDisplay { get; set; }

	[Serialize(Optional = true)] public bool IgnoreInLayout { get; set; }
	[Serialize(Optional = true)] public DockMode DockMode { get; set; }
	[Serialize(Optional = true)] public InputBlockMode InputBlockMode { get; set; }

	#region Tree

	/// <summary>The component holding this widget (a child list or single-child slot of its parent widget).</summary>
	public IWidgetParent? Parent
	{
		get => _parent;
		set => SetParent(value);
	}

	/// <summary>The widget whose component holds this one.</summary>
	public Widget? ParentWidget => _parent?.Widget;

	public event EventHandler<ParentEventArgs>? Unparenting;
	public event EventHandler<ParentEventArgs>? Parented;
	public event EventHandler<ParentEventArgs>? Unparented;

	/// <summary>Called by a child holder when it takes this widget (or lets it go, with null).</summary>
	public void SetParent(IWidgetParent? parent)
	{
		var old = _parent;
		if (ReferenceEquals(old, parent))
			return;
		var oldRect = Rect;
		if (old != null)
		{
			Unparenting?.Invoke(this, new ParentEventArgs(old, parent));
		}
		_parent = parent;
		if (old != null)
			Unparented?.Invoke(this, new ParentEventArgs(old, parent));
		if (parent != null)
			Parented?.Invoke(this, new ParentEventArgs(old, parent));
		RaiseRectChangedIfMoved(oldRect);
		RefreshActivity();
	}

	/// <summary>The GUI root (app state) this widget's tree belongs to, if any.</summary>
	public IGuiRoot? Root
	{
		get
		{
			var w = this;
			while (true)
			{
				if (w._rootOf != null)
					return w._rootOf;
				var p = w.ParentWidget;
				if (p == null)
					return null;
				w = p;
			}
		}
	}

	/// <summary>The widgets held by this widget's components, in component order.</summary>
	public IEnumerable<Widget> ChildWidgets
	{
		get
		{
			foreach (var c in Components.ToArray())
				if (c is IWidgetParent p)
					foreach (var child in p.Children.ToArray())
						if (child != null)
							yield return child;
		}
	}

	/// <summary>This widget and every widget below it.</summary>
	public IEnumerable<Widget> Descendants
	{
		get
		{
			yield return this;
			foreach (var child in ChildWidgets)
				foreach (var w in child.Descendants)
					yield return w;
		}
	}

	public bool IsDescendantOf(Widget ancestor)
	{
		for (var w = this; w != null; w = w.ParentWidget)
			if (ReferenceEquals(w, ancestor))
				return true;
		return false;
	}

	#endregion

	#region Activity

	public event EventHandler? SelfActivated;
	public event EventHandler? SelfDeactivated;
	public event EventHandler? Activated;
	public event EventHandler? Deactivated;
	public event EventHandler? RenderingActivated;
	public event EventHandler? RenderingDeactivated;
	public event EventHandler? SelfRenderingDeactivated;
	public event EventHandler? SelfInputActivated;
	public event EventHandler? SelfInputDeactivated;
	public event EventHandler? InputActivated;
	public event EventHandler? InputDeactivated;

	[Serialize(Optional = true)]
	public bool SelfActive
	{
		get => _selfActive;
		set
		{
			if (_selfActive == value)
				return;
			_selfActive = value;
			if (value)
				SelfActivated?.Invoke(this, EventArgs.Empty);
			else
			{
				SelfDeactivated?.Invoke(this, EventArgs.Empty);
				SelfRenderingDeactivated?.Invoke(this, EventArgs.Empty);
			}
			RefreshActivity();
		}
	}

	public bool SelfInputActive
	{
		get => _selfInputActive;
		set
		{
			if (_selfInputActive == value)
				return;
			_selfInputActive = value;
			if (value)
				SelfInputActivated?.Invoke(this, EventArgs.Empty);
			else
				SelfInputDeactivated?.Invoke(this, EventArgs.Empty);
			RefreshActivity();
		}
	}

	/// <summary>
	/// Active when self-active and its parent widget (and the holding component) is active; a tree's top
	/// widget is active while its GUI root's state is on the Director's stack. A widget in no root's tree
	/// (a template, a widget not yet added) is not active.
	/// </summary>
	public bool IsActive => _selfActive && IsContainerActive;

	/// <summary>Whether the widget would be active if it were on itself.</summary>
	bool IsContainerActive
	{
		get
		{
			if (_parent == null)
				return _rootOf != null && _rootOf.IsTreeActive;
			if (_parent is WidgetComponent { SelfActive: false })
				return false;
			var pw = _parent.Widget;
			return pw != null && pw.IsActive;
		}
	}

	/// <summary>
	/// Drawn: active, or deactivated since the last frame was drawn (a widget that goes, or whose GUI
	/// root is popped, is drawn once more as it fades out). RenderingDeactivated is raised when the
	/// next frame is drawn without it.
	/// </summary>
	public bool IsRenderingActive => IsActive || _wasRendering;

	bool _wasRendering, _renderingEndQueued;
	static readonly List<Widget> s_renderingEnds = new();
	static Application.Director? s_renderingEndsDirector;

	void QueueRenderingEnd()
	{
		if (!_wasRendering || _renderingEndQueued)
			return;
		var director = App.Director;
		if (director == null)
		{
			_wasRendering = false;
			RenderingDeactivated?.Invoke(this, EventArgs.Empty);
			return;
		}
		if (!ReferenceEquals(s_renderingEndsDirector, director))
		{
			s_renderingEnds.Clear();
			s_renderingEndsDirector = director;
			director.DrawStarting += EndRendering;
		}
		_renderingEndQueued = true;
		s_renderingEnds.Add(this);
	}

	static void EndRendering(object? sender, EventArgs e)
	{
		if (!ReferenceEquals(sender, s_renderingEndsDirector))
			return;
		var ending = s_renderingEnds.ToArray();
		s_renderingEnds.Clear();
		foreach (var w in ending)
		{
			w._renderingEndQueued = false;
			if (!w.IsActive && w._wasRendering)
			{
				w._wasRendering = false;
				w.RenderingDeactivated?.Invoke(w, EventArgs.Empty);
			}
		}
	}

	/// <summary>Active and taking input: self-input-active, and so is every widget above it.</summary>
	public bool IsInputActive
	{
		get
		{
			if (!IsActive || !_selfInputActive)
				return false;
			var pw = ParentWidget;
			return pw == null || pw.IsInputActive;
		}
	}

	public WidgetStatus WidgetStatus => new WidgetStatus(this);

	/// <summary>
	/// Whether a click reaches the widget: in a root's tree, when it takes input (IsInputActive); outside
	/// any tree, when it and every widget above it are self-active and self-input-active.
	/// </summary>
	public bool CanTakeClick
	{
		get
		{
			if (Root != null)
				return IsInputActive;
			for (var w = this; w != null; w = w.ParentWidget)
				if (!w._selfActive || !w._selfInputActive)
					return false;
			return true;
		}
	}

	/// <summary>Raises the activation events of this widget and those below it whose state changed.</summary>
	public void RefreshActivity()
	{
		bool active = IsActive;
		bool input = IsInputActive;
		bool wasActive = _wasActive, wasInput = _wasInputActive;
		_wasActive = active;
		_wasInputActive = input;
		if (active != wasActive)
		{
			if (active)
			{
				Activated?.Invoke(this, EventArgs.Empty);
				if (!_wasRendering)
				{
					_wasRendering = true;
					RenderingActivated?.Invoke(this, EventArgs.Empty);
				}
			}
			else
			{
				Deactivated?.Invoke(this, EventArgs.Empty);
				QueueRenderingEnd();
			}
		}
		if (input != wasInput)
		{
			if (input)
				InputActivated?.Invoke(this, EventArgs.Empty);
			else
				InputDeactivated?.Invoke(this, EventArgs.Empty);
		}
		foreach (var child in ChildWidgets)
			child.RefreshActivity();
	}

	#endregion

	#region Rect

	public event EventHandler<WidgetRectChangedEventArgs>? LocalRectChanged;

	/// <summary>The container's screen rect: what anchors and the local rect are relative to.</summary>
	public Rect ContainerScreenRect
	{
		get
		{
			var p = _parent;
			if (p == null)
				return _rootOf?.ScreenBounds ?? new Rect(0, 0, 0, 0);
			if (p is IRectProvider rp && !ReferenceEquals(rp, this))
				return rp.ScreenRect;
			var prop = RectProviderProperty(p.GetType());
			if (prop?.GetValue(p) is IRectProvider provider && !ReferenceEquals(provider, this))
				return provider.ScreenRect;
			return p.Widget?.ScreenRect ?? new Rect(0, 0, 0, 0);
		}
	}

	static readonly Dictionary<Type, PropertyInfo?> s_rectProviderProps = new();

	static PropertyInfo? RectProviderProperty(Type t)
	{
		lock (s_rectProviderProps)
		{
			if (!s_rectProviderProps.TryGetValue(t, out var prop))
			{
				prop = t.GetProperty("RectProvider", BindingFlags.Public | BindingFlags.Instance);
				if (prop != null && (!typeof(IRectProvider).IsAssignableFrom(prop.PropertyType) || prop.GetIndexParameters().Length != 0))
					prop = null;
				s_rectProviderProps[t] = prop;
			}
			return prop;
		}
	}

	Vector2 ContainerSize
	{
		get
		{
			var c = ContainerScreenRect;
			return new Vector2(c.Width, c.Height);
		}
	}

	/// <summary>The anchor rect, in fractions of the container (AnchorPresets has the usual ones).</summary>
	[Serialize(Optional = true)]
	public Rect AnchorRect
	{
		get => _anchor;
		set => ChangeRect(() => _anchor = value);
	}

	/// <summary>Offset of the left edge from the anchor's left edge.</summary>
	[Serialize(Optional = true)]
	public float Left { get => _left; set => ChangeRect(() => _left = value); }

	[Serialize(Optional = true)]
	public float Top { get => _top; set => ChangeRect(() => _top = value); }

	/// <summary>Offset of the right edge from the anchor's right edge.</summary>
	[Serialize(Optional = true)]
	public float Right { get => _right; set => ChangeRect(() => _right = value); }

	[Serialize(Optional = true)]
	public float Bottom { get => _bottom; set => ChangeRect(() => _bottom = value); }

	/// <summary>The rect relative to the container's top-left corner.</summary>
	public Rect Rect
	{
		get
		{
			var c = ContainerSize;
			float x1 = c.X * _anchor.X + _left;
			float y1 = c.Y * _anchor.Y + _top;
			float x2 = c.X * (_anchor.X + _anchor.Width) + _right;
			float y2 = c.Y * (_anchor.Y + _anchor.Height) + _bottom;
			return new Rect(x1, y1, x2 - x1, y2 - y1);
		}
		set
		{
			var c = ContainerSize;
			ChangeRect(() =>
			{
				_left = value.X - c.X * _anchor.X;
				_top = value.Y - c.Y * _anchor.Y;
				_right = value.X + value.Width - c.X * (_anchor.X + _anchor.Width);
				_bottom = value.Y + value.Height - c.Y * (_anchor.Y + _anchor.Height);
			});
		}
	}

	public float X
	{
		get => Rect.X;
		set
		{
			var r = Rect;
			Rect = new Rect(value, r.Y, r.Width, r.Height);
		}
	}

	public float Y
	{
		get => Rect.Y;
		set
		{
			var r = Rect;
			Rect = new Rect(r.X, value, r.Width, r.Height);
		}
	}

	[Serialize(Optional = true)]
	public float Width
	{
		get => Rect.Width;
		set
		{
			var r = Rect;
			Rect = new Rect(r.X, r.Y, value, r.Height);
		}
	}

	[Serialize(Optional = true)]
	public float Height
	{
		get => Rect.Height;
		set
		{
			var r = Rect;
			Rect = new Rect(r.X, r.Y, r.Width, value);
		}
	}

	public Vector2 Location
	{
		get
		{
			var r = Rect;
			return new Vector2(r.X, r.Y);
		}
		set
		{
			var r = Rect;
			Rect = new Rect(value.X, value.Y, r.Width, r.Height);
		}
	}

	public Vector2 Size
	{
		get
		{
			var r = Rect;
			return new Vector2(r.Width, r.Height);
		}
		set
		{
			var r = Rect;
			Rect = new Rect(r.X, r.Y, value.X, value.Y);
		}
	}

	/// <summary>The anchor rect in percent of the container, with the offsets cleared.</summary>
	public Rect PercentileRect
	{
		get => new Rect(_anchor.X * 100, _anchor.Y * 100, _anchor.Width * 100, _anchor.Height * 100);
		set => ChangeRect(() =>
		{
			_anchor = new Rect(value.X / 100, value.Y / 100, value.Width / 100, value.Height / 100);
			_left = _top = _right = _bottom = 0;
		});
	}

	public float PercentileLeft
	{
		get => _anchor.X * 100;
		set => ChangeRect(() => _anchor = new Rect(value / 100, _anchor.Y, _anchor.Width, _anchor.Height));
	}

	public float PercentileTop
	{
		get => _anchor.Y * 100;
		set => ChangeRect(() => _anchor = new Rect(_anchor.X, value / 100, _anchor.Width, _anchor.Height));
	}

	public float PercentileWidth
	{
		get => _anchor.Width * 100;
		set => ChangeRect(() => _anchor = new Rect(_anchor.X, _anchor.Y, value / 100, _anchor.Height));
	}

	public float PercentileHeight
	{
		get => _anchor.Height * 100;
		set => ChangeRect(() => _anchor = new Rect(_anchor.X, _anchor.Y, _anchor.Width, value / 100));
	}

	/// <summary>The anchor's right edge in percent of the container.</summary>
	public float PercentileRight
	{
		get => (_anchor.X + _anchor.Width) * 100;
		set => ChangeRect(() => _anchor = new Rect(_anchor.X, _anchor.Y, value / 100 - _anchor.X, _anchor.Height));
	}

	public float PercentileBottom
	{
		get => (_anchor.Y + _anchor.Height) * 100;
		set => ChangeRect(() => _anchor = new Rect(_anchor.X, _anchor.Y, _anchor.Width, value / 100 - _anchor.Y));
	}

	/// <summary>
	/// The screen rects found during the outermost ScreenRect being computed: a rect depends on its
	/// containers' rects, and those on their docked siblings', which would otherwise be worked out
	/// again for each one (nothing changes while a rect is read).
	/// </summary>
	[ThreadStatic] static Dictionary<Widget, Rect>? t_screenRects;

	/// <summary>The rect on screen, in UI units.</summary>
	public Rect ScreenRect
	{
		get
		{
			var found = t_screenRects;
			if (found != null && found.TryGetValue(this, out var known))
				return known;
			bool outermost = found == null;
			if (outermost)
				t_screenRects = found = new Dictionary<Widget, Rect>();
			try
			{
				var c = ContainerScreenRect;
				var r = Rect;
				var screen = new Rect(c.X + r.X, c.Y + r.Y, r.Width, r.Height);
				found[this] = screen;
				return screen;
			}
			finally
			{
				if (outermost)
					t_screenRects = null;
			}
		}
		set
		{
			var c = ContainerScreenRect;
			Rect = new Rect(value.X - c.X, value.Y - c.Y, value.Width, value.Height);
		}
	}

	/// <summary>The screen rect as the widget is drawn (the animator's offset added).</summary>
	public Rect RenderScreenRect
	{
		get
		{
			var r = ScreenRect;
			var o = Animator.Offset;
			return new Rect(r.X + o.X, r.Y + o.Y, r.Width, r.Height);
		}
	}

	public bool ContainsScreenPoint(Vector2 point)
	{
		var r = ScreenRect;
		return point.X >= r.X && point.Y >= r.Y && point.X < r.X + r.Width && point.Y < r.Y + r.Height;
	}

	void ChangeRect(Action change)
	{
		var old = Rect;
		change();
		RaiseRectChangedIfMoved(old);
	}

	void RaiseRectChangedIfMoved(Rect old)
	{
		var now = Rect;
		if (old.X != now.X || old.Y != now.Y || old.Width != now.Width || old.Height != now.Height)
		{
			LocalRectChanged?.Invoke(this, new WidgetRectChangedEventArgs(old, now));
		}
	}

	#endregion

	#region Layout and auto-size

	/// <summary>
	/// The size the contents want (before auto-size padding); by default the extent of the children rects.
	/// Widgets with their own contents (text, sprites) override it.
	/// </summary>
	public virtual Vector2 GetContentsDesiredSize()
	{
		float w = 0, h = 0;
		foreach (var child in ChildWidgets)
		{
			if (!child.SelfActive || child.AutoSize.IgnoreForParentAutoSize)
				continue;
			var r = child.Rect;
			var d = child.AutoSize.DesiredScreenSize;
			w = Math.Max(w, Math.Max(r.X + r.Width, r.X + d.X));
			h = Math.Max(h, Math.Max(r.Y + r.Height, r.Y + d.Y));
		}
		return new Vector2(w, h);
	}

	/// <summary>The size auto-size would give this widget.</summary>
	public Vector2 DesiredScreenSize => AutoSize.DesiredScreenSize;

	/// <summary>Lays out this widget and those below it: children first, then this widget's own auto-size.</summary>
	public void PerformLayout()
	{
		OnLayout();
		foreach (var child in ChildWidgets)
			if (child.SelfActive)
				child.PerformLayout();
		AutoSize.Apply();
	}

	/// <summary>Places children (docking, layout algorithms); called by PerformLayout before the children lay out.</summary>
	protected virtual void OnLayout() { }

	#endregion

	#region Frame

	public event EventHandler<EventArgs>? BeforeFrameInput;
	public event EventHandler<EventArgs>? AfterFrameInput;
	public event EventHandler<EventArgs>? BeforeFrameDraw;
	public event EventHandler<EventArgs>? AfterFrameDraw;
	public event EventHandler? MouseEntered;
	public event EventHandler? MouseStayed;
	public event EventHandler? MouseLeft;

	/// <summary>Whether the mouse is over the widget (set through SetMouseOver; there is no pointing device).</summary>
	public bool IsMouseOver { get; private set; }

	/// <summary>Moves the (virtual) mouse over or off the widget, raising MouseEntered/MouseLeft.</summary>
	public void SetMouseOver(bool over)
	{
		if (IsMouseOver == over)
		{
			if (over)
				MouseStayed?.Invoke(this, EventArgs.Empty);
			return;
		}
		IsMouseOver = over;
		(over ? MouseEntered : MouseLeft)?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>One frame of input for this widget, its components and children, while active.</summary>
	public void ProcessInput()
	{
		if (_inputFrame == s_frame)
			return;
		if (!IsActive)
		{
			// A widget that only turned itself off still gets BeforeFrameInput while its container
			// takes input, so that it can turn itself back on (the game subscribes through
			// BeforeInputWhileActive where a handler must not run so), as its own component toggles can.
			if (_selfActive || !IsContainerActive)
				return;
			_inputFrame = s_frame;
			BeforeFrameInput?.Invoke(this, EventArgs.Empty);
			ComponentToggles.Apply();
			if (!IsActive)
				return;
		}
		else
		{
			_inputFrame = s_frame;
			BeforeFrameInput?.Invoke(this, EventArgs.Empty);
		}
		ComponentToggles.Apply();
		// The mouse over a widget that takes input and blocks it: the root reacted this step.
		if (IsMouseOver && IsInputActive && InputBlockMode != InputBlockMode.None)
			s_reacted = true;
		RunAltClicks();
		RunMouseButtonPresses();
		OnInput();
		foreach (var c in Components.ToArray())
			if (c.SelfActive && ReferenceEquals(c.Widget, this))
				c.Input();
		foreach (var child in ChildWidgets)
			child.ProcessInput();
		AfterFrameInput?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>One frame of drawing for this widget, its components and children, while active.</summary>
	public void ProcessDraw()
	{
		if (_drawFrame == s_frame)
			return;
		if (!IsActive)
		{
			// As for input: a widget that only turned itself off still gets BeforeFrameDraw while its
			// container draws, so that it can turn itself back on (the miniview does so).
			if (_selfActive || !IsContainerActive)
				return;
			_drawFrame = s_frame;
			BeforeFrameDraw?.Invoke(this, EventArgs.Empty);
			if (!IsActive)
				return;
		}
		else
		{
			_drawFrame = s_frame;
			BeforeFrameDraw?.Invoke(this, EventArgs.Empty);
		}
		Animator.Update();
		foreach (var c in Components.ToArray())
			if (c.SelfActive && ReferenceEquals(c.Widget, this))
				c.Draw();
		foreach (var child in ChildWidgets)
			child.ProcessDraw();
		AfterFrameDraw?.Invoke(this, EventArgs.Empty);
	}

	protected virtual void OnInput() { }

	readonly List<(IInputButton Button, EventHandler<EventArgs> Handler, Cursor? Cursor)> _altClicks = new();

	/// <summary>
	/// Makes the widget answer another button (a right click, a focus click): while the mouse is over the widget
	/// and it takes input, pressing the button runs the handler. The cursor is what the mouse shows meanwhile.
	/// </summary>
	public void ConfigureAltClick(IInputButton button, EventHandler<EventArgs> handler, Cursor? cursor = null, bool showCursorOnlyWhenInputActive = true)
	{
		if (button == null)
			throw new ArgumentNullException(nameof(button));
		if (handler == null)
			throw new ArgumentNullException(nameof(handler));
		_altClicks.Add((button, handler, cursor));
	}

	/// <summary>The cursor of the first alt click, shown while the mouse is over the widget.</summary>
	public Cursor? AltClickCursor => _altClicks.Count > 0 ? _altClicks[0].Cursor : null;

	/// <summary>Alt-clicks the widget with a button (any configured one when null), as the mouse would.</summary>
	public bool PerformAltClick(IInputButton? button = null)
	{
		if (!CanTakeClick)
			return false;
		bool any = false;
		foreach (var (b, handler, _) in _altClicks.ToArray())
		{
			if (button != null && !ReferenceEquals(b, button))
				continue;
			handler(this, EventArgs.Empty);
			any = true;
			if (button == null)
				break;
		}
		return any;
	}

	void RunAltClicks()
	{
		if (_altClicks.Count == 0 || !IsMouseOver || !IsInputActive)
			return;
		foreach (var (b, handler, _) in _altClicks.ToArray())
			if (b.WasPressed)
				handler(this, EventArgs.Empty);
	}

	readonly List<(IInputButton Button, EventHandler<InputButtonEventArgs> Handler)> _mouseButtonPressed = new();

	/// <summary>Runs the handler when the button is pressed while the mouse is over the widget and it takes input.</summary>
	public void RegisterMouseButtonPressed(IInputButton button, EventHandler<InputButtonEventArgs> handler)
	{
		if (button == null)
			throw new ArgumentNullException(nameof(button));
		if (handler == null)
			throw new ArgumentNullException(nameof(handler));
		_mouseButtonPressed.Add((button, handler));
	}

	void RunMouseButtonPresses()
	{
		if (_mouseButtonPressed.Count == 0 || !IsMouseOver || !IsInputActive)
			return;
		foreach (var (b, handler) in _mouseButtonPressed.ToArray())
			if (b.WasPressed)
				handler(this, new InputButtonEventArgs(b));
	}

	#endregion

	#region Settings

	/// <summary>Raised on the source widget after its settings were copied to another one.</summary>
	public event EventHandler<SettingsCopiedEventArgs>? SettingsCopied;

	/// <summary>Copies the look and layout settings (not the children) of another widget.</summary>
	public void CopySettingsFrom(Widget source)
	{
		if (source == null)
			throw new ArgumentNullException(nameof(source));
		CopySettings(source);
		source.SettingsCopied?.Invoke(source, new SettingsCopiedEventArgs(this));
	}

	/// <summary>Copies what each level of the widget class holds; overrides call the base first.</summary>
	protected virtual void CopySettings(Widget source)
	{
		ChangeRect(() =>
		{
			_anchor = source._anchor;
			_left = source._left;
			_top = source._top;
			_right = source._right;
			_bottom = source._bottom;
		});
		Name ??= source.Name;
		DockMode = source.DockMode;
		InputBlockMode = source.InputBlockMode;
		IgnoreInLayout = source.IgnoreInLayout;
		SelfActive = source.SelfActive;
		SelfInputActive = source.SelfInputActive;
		ToolTipDisplay ??= source.ToolTipDisplay;
		AutoSize.CopySettingsFrom(source.AutoSize);
		RenderSettings.CopySettingsFrom(source.RenderSettings);
		ToolTips.CopySettingsFrom(source.ToolTips);
		Triggers.CopyFrom(source.Triggers);
	}

	#endregion

	public override string ToString() => Name != null ? $"{GetType().Name} '{Name}'" : GetType().Name;
}

/// <summary>The components of a widget; adding one attaches it to the widget, removing it detaches it.</summary>
public class WidgetComponentCollection : CollectionBase<WidgetComponent>
{
	readonly Widget _widget;

	public WidgetComponentCollection(Widget widget)
	{
		_widget = widget;
	}

	public Widget Widget => _widget;

	protected override void InsertItem(int index, WidgetComponent item)
	{
		if (item == null)
			throw new ArgumentNullException(nameof(item));
		base.InsertItem(index, item);
	}

	protected override void SetItem(int index, WidgetComponent item)
	{
		if (item == null)
			throw new ArgumentNullException(nameof(item));
		base.SetItem(index, item);
	}

	protected override void OnAdded(WidgetComponent item)
	{
		item.AttachTo(_widget);
		if (item is IWidgetParent)
			_widget.RefreshActivity();
	}

	protected override void OnRemoved(WidgetComponent item)
	{
		if (!Contains(item) && ReferenceEquals(item.Widget, _widget))
			item.Detach();
	}
}

/// <summary>A snapshot view of a widget's activity.</summary>
public readonly struct WidgetStatus
{
	readonly Widget? _widget;

	public WidgetStatus(Widget? widget)
	{
		_widget = widget;
	}

	public bool IsActive => _widget?.IsActive ?? false;
	public bool IsSelfActive => _widget?.SelfActive ?? false;
	public bool IsInputActive => _widget?.IsInputActive ?? false;
	public bool IsRenderingActive => _widget?.IsRenderingActive ?? false;
}

public class WidgetEventArgs : EventArgs
{
	public WidgetEventArgs(Widget widget)
	{
		Widget = widget;
	}

	public Widget Widget { get; }
}

public class SettingsCopiedEventArgs : EventArgs
{
	public SettingsCopiedEventArgs(Widget destWidget)
	{
		DestWidget = destWidget;
	}

	/// <summary>The widget the settings were copied to.</summary>
	public Widget DestWidget { get; }
}

public class WidgetRectChangedEventArgs : EventArgs
{
	public WidgetRectChangedEventArgs(Rect oldRect, Rect newRect)
	{
		OldRect = oldRect;
		NewRect = newRect;
	}

	public Rect OldRect { get; }
	public Rect NewRect { get; }
}
