// Stands in for the missing Halfling engine: child lists of widgets (Halfling.Gui.Components.Children). A child
// list is a component of its owning widget and the Parent of each child; it keeps the order (later children are
// drawn over earlier ones), the padding around and between children, and hands on its client rect.
using System.Collections;
using Halfling.Geometry;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;

namespace Halfling.Gui.Components.Children;

/// <summary>Places a list of widgets inside a client area.</summary>
public interface ILayoutAlgorithm
{
	/// <summary>
	/// Sets the Rect of each child, in coordinates local to the client area of the given size, with the given
	/// gap between children, and returns the size the placed children cover.
	/// </summary>
	Vector2 Layout(IReadOnlyList<Widget> children, Vector2 clientSize, Vector2 widgetPadding);
}

public class WidgetChildren<T> : WidgetComponent, IWidgetParent, IReadOnlyList<T>, IRectProvider, IDesiredSizeProvider
	where T : Widget
{
	readonly List<T> _children = new();
	IRectProvider? _rectProvider;

	public WidgetChildren() { }

	public WidgetChildren(IRectProvider? rectProvider)
	{
		_rectProvider = rectProvider;
	}

	/// <summary>The area the children live in; the owning widget when none was given.</summary>
	public IRectProvider RectProvider
	{
		get => _rectProvider ?? (IRectProvider?)Widget ?? new SimpleRectProvider(default);
		set => _rectProvider = value;
	}

	public Borders BorderPadding { get; set; }
	public Vector2 WidgetPadding { get; set; }
	public Borders ClipPadding { get; set; }
	public bool ClipChildren { get; set; } = true;

	/// <summary>The area's screen rect less the border padding.</summary>
	public Rect ClientScreenRect
	{
		get
		{
			var r = RectProvider.ScreenRect;
			var p = BorderPadding;
			return new Rect(r.X + p.Left, r.Y + p.Top, r.Width - p.Left - p.Right, r.Height - p.Top - p.Bottom);
		}
	}

	Rect IRectProvider.ScreenRect => ClientScreenRect;

	/// <summary>The size that holds every child where it is, plus the border padding.</summary>
	public virtual Vector2 DesiredScreenSize
	{
		get
		{
			float w = 0, h = 0;
			foreach (var c in _children)
			{
				if (!c.SelfActive)
					continue;
				var r = c.Rect;
				w = Math.Max(w, r.X + r.Width);
				h = Math.Max(h, r.Y + r.Height);
			}
			var p = BorderPadding;
			return new Vector2(w + p.Left + p.Right, h + p.Top + p.Bottom);
		}
	}

	public event EventHandler<WidgetEventArgs>? ChildAdded;
	public event EventHandler<WidgetEventArgs>? ChildRemoved;

	public int Count => _children.Count;
	public T this[int index] => _children[index];

	Widget? IWidgetParent.Widget => Widget;
	IReadOnlyList<Widget> IWidgetParent.Children => _children;
	public WidgetStatus WidgetStatus => new WidgetStatus(Widget);

	bool IWidgetParent.RemoveChild(Widget child) => child is T t && Remove(t);

	void IWidgetParent.RaiseChildToFront(Widget child)
	{
		if (child is T t && _children.Contains(t))
			RaiseToFront(t);
	}

	public void Add(T child) => Insert(_children.Count, child);

	public void AddRange(IEnumerable<T> children)
	{
		foreach (var c in children)
			Add(c);
	}

	public void Insert(int index, T child)
	{
		if (child == null)
			throw new ArgumentNullException(nameof(child));
		if (ReferenceEquals(child.Parent, this))
			throw new InvalidOperationException("The widget is already in this list.");
		// A widget has one parent: it leaves the one it had.
		child.Parent?.RemoveChild(child);
		index = Math.Min(index, _children.Count);
		_children.Insert(index, child);
		child.SetParent(this);
		OnChildrenChanged();
		ChildAdded?.Invoke(this, new WidgetEventArgs(child));
	}

	/// <summary>Puts the new child just before (under) an existing one.</summary>
	public void InsertBelow(T existing, T child)
	{
		int i = _children.IndexOf(existing);
		Insert(i < 0 ? 0 : i, child);
	}

	/// <summary>Puts the new child just after (over) an existing one.</summary>
	public void InsertAbove(T existing, T child)
	{
		int i = _children.IndexOf(existing);
		Insert(i < 0 ? _children.Count : i + 1, child);
	}

	public bool Remove(T child)
	{
		int i = _children.IndexOf(child);
		if (i < 0)
			return false;
		RemoveAt(i);
		return true;
	}

	public void RemoveAt(int index)
	{
		var child = _children[index];
		_children.RemoveAt(index);
		if (ReferenceEquals(child.Parent, this))
			child.SetParent(null);
		OnChildrenChanged();
		ChildRemoved?.Invoke(this, new WidgetEventArgs(child));
	}

	public void Clear()
	{
		for (int i = _children.Count - 1; i >= 0; i--)
			RemoveAt(i);
	}

	public bool Contains(T child) => _children.Contains(child);
	public int IndexOf(T child) => _children.IndexOf(child);
	public int FindIndex(Predicate<T> match) => _children.FindIndex(match);
	public int FindIndex(int startIndex, Predicate<T> match) => _children.FindIndex(startIndex, match);
	public int FindLastIndex(Predicate<T> match) => _children.FindLastIndex(match);

	/// <summary>Moves a child to the end, where it is drawn over its siblings.</summary>
	public void RaiseToFront(T child) => MoveChild(child, _children.Count - 1);

	public void MoveChild(T child, int index)
	{
		int i = _children.IndexOf(child);
		if (i < 0)
			throw new ArgumentException("The widget is not in this list.", nameof(child));
		_children.RemoveAt(i);
		index = Math.Max(0, Math.Min(index, _children.Count));
		_children.Insert(index, child);
		OnChildrenChanged();
	}

	public void Sort() => Sort(Comparer<T>.Default.Compare);

	public void Sort(Comparison<T> comparison)
	{
		// A stable sort, so equal children keep their order.
		var sorted = _children.Select((c, i) => (c, i)).OrderBy(p => p.c, Comparer<T>.Create(comparison)).ThenBy(p => p.i).Select(p => p.c).ToList();
		_children.Clear();
		_children.AddRange(sorted);
		OnChildrenChanged();
	}

	/// <summary>Fills this list with one widget per item and keeps it in step with the data.</summary>
	public DataBinder<T, TData> BindToData<TData>(IEnumerable<TData> datas, Func<TData, T> widgetCreator)
		=> new DataBinder<T, TData>(this, datas, widgetCreator);

	protected virtual void OnChildrenChanged() { }

	public List<T>.Enumerator GetEnumerator() => _children.GetEnumerator();
	IEnumerator<T> IEnumerable<T>.GetEnumerator() => _children.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => _children.GetEnumerator();

	public override void CopySettingsFrom(WidgetComponent source)
	{
		base.CopySettingsFrom(source);
		if (source is WidgetChildren<T> c)
		{
			BorderPadding = c.BorderPadding;
			WidgetPadding = c.WidgetPadding;
			ClipPadding = c.ClipPadding;
			ClipChildren = c.ClipChildren;
		}
	}
}

/// <summary>A child list whose children are placed by a layout algorithm.</summary>
public class WidgetLayoutChildren<T> : WidgetChildren<T> where T : Widget
{
	ILayoutAlgorithm? _layoutAlgorithm;
	Vector2 _contentSize;

	public WidgetLayoutChildren() { }

	public WidgetLayoutChildren(IRectProvider? rectProvider) : base(rectProvider) { }

	public ILayoutAlgorithm? LayoutAlgorithm
	{
		get => _layoutAlgorithm;
		set
		{
			_layoutAlgorithm = value;
			PerformLayout();
		}
	}

	/// <summary>Places the children with the layout algorithm; without one they keep their rects.</summary>
	public void PerformLayout()
	{
		if (_layoutAlgorithm == null)
			return;
		var client = ClientScreenRect;
		_contentSize = _layoutAlgorithm.Layout(this.Where(c => c.SelfActive).ToList(), new Vector2(client.Width, client.Height), WidgetPadding);
	}

	public override Vector2 DesiredScreenSize
	{
		get
		{
			if (_layoutAlgorithm == null)
				return base.DesiredScreenSize;
			PerformLayout();
			var p = BorderPadding;
			return new Vector2(_contentSize.X + p.Left + p.Right, _contentSize.Y + p.Top + p.Bottom);
		}
	}

	protected override void OnChildrenChanged() => PerformLayout();

	// The owning widget runs the children's frames; the layout is redone first.
	public override void Input() => PerformLayout();
	public override void Draw() => PerformLayout();

	public override void CopySettingsFrom(WidgetComponent source)
	{
		base.CopySettingsFrom(source);
		if (source is WidgetLayoutChildren<T> c)
			_layoutAlgorithm = c._layoutAlgorithm;
	}
}

/// <summary>Children docked to the edges of their area; RemainderPadding pads what is left over for the rest.</summary>
public class WidgetDockedChildren<T> : WidgetChildren<T> where T : Widget
{
	public WidgetDockedChildren() { }

	public WidgetDockedChildren(IRectProvider? rectProvider) : base(rectProvider) { }

	public Borders RemainderPadding { get; set; }

	public override void CopySettingsFrom(WidgetComponent source)
	{
		base.CopySettingsFrom(source);
		if (source is WidgetDockedChildren<T> c)
			RemainderPadding = c.RemainderPadding;
	}
}

/// <summary>Holds one child widget laid over a rect.</summary>
public class WidgetSingleChild<T> : WidgetComponent, IWidgetParent, IRectProvider where T : Widget
{
	T? _child;

	public WidgetSingleChild(IRectProvider rectProvider, T? child)
	{
		RectProvider = rectProvider ?? throw new ArgumentNullException(nameof(rectProvider));
		Child = child;
	}

	public IRectProvider RectProvider { get; set; }

	public Rect ScreenRect => RectProvider.ScreenRect;

	public T? Child
	{
		get => _child;
		set
		{
			if (ReferenceEquals(_child, value))
				return;
			if (value != null && value.Parent != null)
				value.Parent.RemoveChild(value);
			var old = _child;
			_child = value;
			if (old != null && ReferenceEquals(old.Parent, this))
				old.SetParent(null);
			if (value != null)
				value.SetParent(this);
		}
	}

	Widget? IWidgetParent.Widget => Widget;
	public WidgetStatus WidgetStatus => new WidgetStatus(Widget);
	IReadOnlyList<Widget> IWidgetParent.Children => _child == null ? Array.Empty<Widget>() : new Widget[] { _child };

	bool IWidgetParent.RemoveChild(Widget child)
	{
		if (!ReferenceEquals(child, _child))
			return false;
		Child = null;
		return true;
	}

	// The only child has no sibling to be raised over.
	void IWidgetParent.RaiseChildToFront(Widget child) => _ = child;
}
