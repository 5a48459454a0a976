// Stands in for the missing Halfling engine: GuiRoot, the app state that holds a widget tree (Halfling.Gui).
// The Director pushes it like any state; each frame its Input() and Draw() lay the tree out and run the
// widgets' frame (their events fire; nothing is drawn). UI units are pixels divided by GlobalUIScale.
using Halfling.Application;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.ToolTips;
using Halfling.Windows;

namespace Halfling.Gui;

/// <summary>What a widget tree's root offers its widgets.</summary>
public interface IGuiRoot
{
	Widget? RootWidget { get; }

	/// <summary>The screen in UI units.</summary>
	Rect ScreenBounds { get; }

	/// <summary>True while the root's state is on the Director's stack: its widgets are then active.</summary>
	bool IsTreeActive { get; }

	IRectProvider ScaledBoundsProvider { get; }
	IToolTipDisplay? ToolTipDisplay { get; }
	AudioGroup? DefaultAudioGroup { get; }
	Vector2 UIMouseLocation { get; }

	Vector2 TransformToUI(Vector2 pixels);
	Rect TransformToUI(Rect pixels);
	Vector2 TransformToPixels(Vector2 ui);
	Rect TransformToPixels(Rect ui);

	/// <summary>Adds a widget over the whole tree (tooltips, drop-downs, context menus).</summary>
	void AddDropTarget(Widget widget);

	void AddOneTimePreInputCallback(Action<IGuiRoot> callback);
	void AddOneTimePreDrawCallback(Action<IGuiRoot> callback);
	void AddOneTimePreInputOrDrawCallback(Action<IGuiRoot> callback);

	/// <summary>A pre-input-or-draw callback run after the unordered ones, lowest order first.</summary>
	void AddOneTimePreInputOrDrawCallback(Action<IGuiRoot> callback, int order);
}

/// <summary>The settings shared by every GUI root, whatever its root widget type.</summary>
static class GuiRootSettings
{
	internal static float UIScale = 1f;
	internal static AudioGroup? DefaultAudioGroup;
}

public class GuiRoot<T> : AppStateEx, IAppState, IGuiRoot where T : Widget
{
	/// <summary>Pixels per UI unit, for every root.</summary>
	public static float GlobalUIScale
	{
		get => GuiRootSettings.UIScale;
		set => GuiRootSettings.UIScale = value;
	}

	/// <summary>The audio group GUI sounds play in when a widget names none.</summary>
	public static AudioGroup? GlobalDefaultAudioGroup
	{
		get => GuiRootSettings.DefaultAudioGroup;
		set => GuiRootSettings.DefaultAudioGroup = value;
	}

	T? _rootWidget;
	bool _onStack;
	bool _activatedByOwner;
	readonly Widget _overlay;
	readonly WidgetChildren<Widget> _overlayChildren;
	readonly List<Action<IGuiRoot>> _preInput = new(), _preDraw = new(), _preInputOrDraw = new();
	readonly List<(int Remaining, TaskCompletionSource<bool> Tcs)> _untilDraw = new();

	public GuiRoot() : this(null) { }

	public GuiRoot(T? rootWidget, bool autoClear = false)
	{
		AutoClear = autoClear;
		ScaledBoundsProvider = new ComputedRect(() => ScreenBounds);
		_overlay = new Widget((Widget?)null) { AnchorRect = AnchorPresets.Fill };
		_overlay._rootOf = this;
		_overlayChildren = new WidgetChildren<Widget>();
		_overlay.Components.Add(_overlayChildren);
		if (rootWidget != null)
			RootWidget = rootWidget;
	}

	/// <summary>The top widget of the tree; it fills the screen unless its anchors say otherwise.</summary>
	public virtual T RootWidget
	{
		get => _rootWidget!;
		set
		{
			if (ReferenceEquals(_rootWidget, value))
				return;
			if (_rootWidget != null)
			{
				_rootWidget._rootOf = null;
				_rootWidget.RefreshActivity();
			}
			_rootWidget = value;
			if (value != null)
			{
				value._rootOf = this;
				value.RefreshActivity();
			}
		}
	}

	Widget? IGuiRoot.RootWidget => _rootWidget;

	/// <summary>Whether the screen is cleared before this root draws.</summary>
	public bool AutoClear { get; set; }

	/// <summary>True while input went to a widget of this root in the last input step.</summary>
	public bool Reacted { get; protected set; }

	public IToolTipDisplay? ToolTipDisplay { get; set; }
	public AudioGroup? DefaultAudioGroup { get; set; }
	public IRectProvider ScaledBoundsProvider { get; }
	public bool IsTreeActive => _onStack || _activatedByOwner;

	/// <summary>The widgets shown over the tree.</summary>
	public WidgetChildren<Widget> DropTargets => _overlayChildren;

	public Rect ScreenBounds
	{
		get
		{
			var window = App.Window;
			float w = window != null ? window.Size.X : 1920, h = window != null ? window.Size.Y : 1080;
			return new Rect(0, 0, w / GlobalUIScale, h / GlobalUIScale);
		}
	}

	public Vector2 UIMouseLocation
	{
		get
		{
			var mouse = App.Input?.Mouse;
			if (mouse == null)
				return default;
			var p = mouse.Location.Value;
			return TransformToUI(new Vector2(p.X, p.Y));
		}
	}

	public Vector2 TransformToUI(Vector2 pixels) => new Vector2(pixels.X / GlobalUIScale, pixels.Y / GlobalUIScale);
	public Rect TransformToUI(Rect pixels) => new Rect(pixels.X / GlobalUIScale, pixels.Y / GlobalUIScale, pixels.Width / GlobalUIScale, pixels.Height / GlobalUIScale);
	public Rect TransformToUI(IntRect pixels) => TransformToUI(new Rect(pixels.X, pixels.Y, pixels.Width, pixels.Height));
	public Vector2 TransformToPixels(Vector2 ui) => new Vector2(ui.X * GlobalUIScale, ui.Y * GlobalUIScale);
	public Rect TransformToPixels(Rect ui) => new Rect(ui.X * GlobalUIScale, ui.Y * GlobalUIScale, ui.Width * GlobalUIScale, ui.Height * GlobalUIScale);

	public void AddDropTarget(Widget widget)
	{
		if (widget.Parent == null)
			_overlayChildren.Add(widget);
	}

	public void RemoveDropTarget(Widget widget) => _overlayChildren.Remove(widget);

	public void AddOneTimePreInputCallback(Action<IGuiRoot> callback) => _preInput.Add(callback);
	public void AddOneTimePreDrawCallback(Action<IGuiRoot> callback) => _preDraw.Add(callback);

	readonly List<(int Order, Action<IGuiRoot> Callback)> _orderedPreDraw = new();

	/// <summary>A pre-draw callback run after the unordered ones, lowest order first (equal orders in the order added).</summary>
	public void AddOneTimePreDrawCallback(Action<IGuiRoot> callback, int order)
		=> _orderedPreDraw.Insert(_orderedPreDraw.FindLastIndex(c => c.Order <= order) + 1, (order, callback));
	public void AddOneTimePreInputOrDrawCallback(Action<IGuiRoot> callback) => _preInputOrDraw.Add(callback);

	readonly List<(int Order, Action<IGuiRoot> Callback)> _orderedPreInputOrDraw = new();

	/// <summary>A pre-input-or-draw callback run after the unordered ones, lowest order first (equal orders in the order added).</summary>
	public void AddOneTimePreInputOrDrawCallback(Action<IGuiRoot> callback, int order)
		=> _orderedPreInputOrDraw.Insert(_orderedPreInputOrDraw.FindLastIndex(c => c.Order <= order) + 1, (order, callback));

	void RunOrderedPreInputOrDrawCallbacks()
	{
		if (_orderedPreInputOrDraw.Count == 0)
			return;
		var due = _orderedPreInputOrDraw.ToArray();
		_orderedPreInputOrDraw.Clear();
		foreach (var (_, callback) in due)
			callback(this);
	}

	/// <summary>Completes right before this root's draw step, count steps from now.</summary>
	public Task UntilDraw(int count = 1)
	{
		var tcs = new TaskCompletionSource<bool>();
		_untilDraw.Add((Math.Max(count, 1), tcs));
		return tcs.Task;
	}

	void RunCallbacks(List<Action<IGuiRoot>> list)
	{
		if (list.Count == 0)
			return;
		var due = list.ToArray();
		list.Clear();
		foreach (var c in due)
			c(this);
	}

	void IAppState.OnPushed()
	{
		_onStack = true;
		Pushed();
		RefreshTree();
	}

	void IAppState.OnPopped()
	{
		_onStack = false;
		Popped();
		RefreshTree();
	}

	/// <summary>
	/// For a root that another state drives (calling its Input and Draw from its own): the tree becomes
	/// active, as when a root is pushed. The driving state calls it when it becomes the top state.
	/// </summary>
	public void OnActivated()
	{
		_activatedByOwner = true;
		RefreshTree();
	}

	/// <summary>
	/// For a root that another state drives, when that state stops being the top state: the mouse leaves the
	/// tree's widgets. The tree stays active, as a covered root on the stack does.
	/// </summary>
	public void OnDeactivated()
	{
		foreach (var top in new[] { (Widget?)_rootWidget, _overlay })
			if (top != null)
				foreach (var w in top.Descendants)
					w.SetMouseOver(false);
	}

	/// <summary>The cursor the widget under the mouse (or the nearest widget above it) asks for; else the root's state cursor.</summary>
	public Cursor? Cursor
	{
		get
		{
			for (var w = GetWidgetAt(UIMouseLocation); w != null; w = w.ParentWidget)
				if (w.AltClickCursor != null)
					return w.AltClickCursor;
			return GetStateCursor();
		}
	}

	void RefreshTree()
	{
		_rootWidget?.RefreshActivity();
		_overlay.RefreshActivity();
	}

	/// <summary>Lays out the tree and its drop targets: the root widget fills the screen by its anchors.</summary>
	public void PerformLayout()
	{
		_rootWidget?.PerformLayout();
		_overlay.PerformLayout();
	}

	protected override void Input(Action? inputParent) => Input();

	protected override void Draw(Action? drawParent)
	{
		if (!AutoClear)
			drawParent?.Invoke();
		Draw();
	}

	/// <summary>Raised each frame before and after the tree's input.</summary>
	public event EventHandler<EventArgs>? BeforeFrameInput;
	public event EventHandler<EventArgs>? AfterFrameInput;

	/// <summary>One frame of input: callbacks, layout, then every active widget's input.</summary>
	public virtual void Input()
	{
		RunCallbacks(_preInput);
		RunCallbacks(_preInputOrDraw);
		RunOrderedPreInputOrDrawCallbacks();
		Widget.s_frame++;
		PerformLayout();
		BeforeFrameInput?.Invoke(this, EventArgs.Empty);
		Widget.s_reacted = false;
		Widget.s_hotkeysTaken.Clear();
		_rootWidget?.ProcessInput();
		_overlay.ProcessInput();
		Reacted = Widget.s_reacted;
		AfterFrameInput?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>One frame of drawing: callbacks, layout, then every active widget's draw (nothing shows).</summary>
	public virtual void Draw()
	{
		if (_untilDraw.Count > 0)
		{
			var due = new List<TaskCompletionSource<bool>>();
			for (int i = _untilDraw.Count - 1; i >= 0; i--)
			{
				var (remaining, tcs) = _untilDraw[i];
				if (remaining <= 1)
				{
					_untilDraw.RemoveAt(i);
					due.Add(tcs);
				}
				else
					_untilDraw[i] = (remaining - 1, tcs);
			}
			foreach (var tcs in due)
				tcs.TrySetResult(true);
		}
		RunCallbacks(_preDraw);
		if (_orderedPreDraw.Count > 0)
		{
			var due = _orderedPreDraw.ToArray();
			_orderedPreDraw.Clear();
			foreach (var (_, callback) in due)
				callback(this);
		}
		RunCallbacks(_preInputOrDraw);
		RunOrderedPreInputOrDrawCallbacks();
		Widget.s_frame++;
		PerformLayout();
		_rootWidget?.ProcessDraw();
		_overlay.ProcessDraw();
	}

	/// <summary>The widget at a UI point: the last-drawn active widget containing it, or null.</summary>
	public Widget? GetWidgetAt(Vector2 uiPoint)
	{
		Widget? found = null;
		foreach (var top in new[] { (Widget?)_rootWidget, _overlay })
			if (top != null)
				foreach (var w in top.Descendants)
					if (w.IsActive && w.ContainsScreenPoint(uiPoint))
						found = w;
		return found;
	}
}

/// <summary>A GUI root whose tree starts with a layout box.</summary>
public class GuiRoot : GuiRoot<LayoutBox>
{
	public GuiRoot() : this(null) { }

	public GuiRoot(LayoutBox? rootWidget, bool autoClear = false)
		: base(rootWidget ?? new LayoutBox((LayoutBox?)null) { AnchorRect = AnchorPresets.Fill, InputBlockMode = InputBlockMode.None }, autoClear)
	{
		RootWidget.NineSlice.Flags = NineSliceFlags.None;
	}

	public void AddChild(Widget child) => RootWidget.AddChild(child);
}
