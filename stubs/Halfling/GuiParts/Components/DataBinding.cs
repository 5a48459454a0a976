// Stands in for the missing Halfling engine: data binding (Halfling.Gui.Components.DataBinding): data sources that
// report ranges added, updated and removed, a list-backed source, and the binder that keeps one widget per item.
using System.Collections;
using Halfling.Gui.Components.Children;

namespace Halfling.Gui.Components.DataBinding;

public class DataRangeEventArgs : EventArgs
{
	public DataRangeEventArgs(int startIndex, int count)
	{
		StartIndex = startIndex;
		Count = count;
	}

	public int StartIndex { get; }
	public int Count { get; }
}

public interface IDataSource<out T> : IEnumerable<T>
{
	int Count { get; }
	T this[int index] { get; }

	event EventHandler<DataRangeEventArgs>? DataRangeAdding;
	event EventHandler<DataRangeEventArgs>? DataRangeAdded;
	event EventHandler<DataRangeEventArgs>? DataRangeUpdating;
	event EventHandler<DataRangeEventArgs>? DataRangeUpdated;
	event EventHandler<DataRangeEventArgs>? DataRangeRemoving;
	event EventHandler<DataRangeEventArgs>? DataRangeRemoved;
}

/// <summary>A list that raises the data-range events as it changes.</summary>
public class ListDataSource<T> : IDataSource<T>, IList<T>, IReadOnlyList<T>
{
	readonly List<T> _items;

	public ListDataSource() : this(false) { }

	/// <param name="allowUnsubscribedEventHandlers">Kept for callers; handlers may stay subscribed either way.</param>
	public ListDataSource(bool allowUnsubscribedEventHandlers)
	{
		_items = new List<T>();
		AllowUnsubscribedEventHandlers = allowUnsubscribedEventHandlers;
	}

	public ListDataSource(IEnumerable<T> items)
	{
		_items = new List<T>(items ?? throw new ArgumentNullException(nameof(items)));
	}

	public bool AllowUnsubscribedEventHandlers { get; }

	public event EventHandler<DataRangeEventArgs>? DataRangeAdding;
	public event EventHandler<DataRangeEventArgs>? DataRangeAdded;
	public event EventHandler<DataRangeEventArgs>? DataRangeUpdating;
	public event EventHandler<DataRangeEventArgs>? DataRangeUpdated;
	public event EventHandler<DataRangeEventArgs>? DataRangeRemoving;
	public event EventHandler<DataRangeEventArgs>? DataRangeRemoved;

	public int Count => _items.Count;
	public bool IsReadOnly => false;

	public T this[int index]
	{
		get => _items[index];
		set
		{
			var args = new DataRangeEventArgs(index, 1);
			DataRangeUpdating?.Invoke(this, args);
			_items[index] = value;
			DataRangeUpdated?.Invoke(this, args);
		}
	}

	public void Add(T item) => Insert(_items.Count, item);

	public void AddRange(IEnumerable<T> items) => InsertRange(_items.Count, items);

	public void Insert(int index, T item)
	{
		var args = new DataRangeEventArgs(index, 1);
		DataRangeAdding?.Invoke(this, args);
		_items.Insert(index, item);
		DataRangeAdded?.Invoke(this, args);
	}

	public void InsertRange(int index, IEnumerable<T> items)
	{
		var list = items.ToList();
		if (list.Count == 0)
			return;
		var args = new DataRangeEventArgs(index, list.Count);
		DataRangeAdding?.Invoke(this, args);
		_items.InsertRange(index, list);
		DataRangeAdded?.Invoke(this, args);
	}

	public bool Remove(T item)
	{
		int index = _items.IndexOf(item);
		if (index < 0)
			return false;
		RemoveAt(index);
		return true;
	}

	public void RemoveAt(int index) => RemoveRange(index, 1);

	public void RemoveRange(int index, int count)
	{
		if (count <= 0)
			return;
		var args = new DataRangeEventArgs(index, count);
		DataRangeRemoving?.Invoke(this, args);
		_items.RemoveRange(index, count);
		DataRangeRemoved?.Invoke(this, args);
	}

	public void Clear() => RemoveRange(0, _items.Count);

	/// <summary>Drops every handler of the data-range events.</summary>
	public void ClearSubscribers()
	{
		DataRangeAdding = null;
		DataRangeAdded = null;
		DataRangeUpdating = null;
		DataRangeUpdated = null;
		DataRangeRemoving = null;
		DataRangeRemoved = null;
	}

	public int IndexOf(T item) => _items.IndexOf(item);
	public bool Contains(T item) => _items.Contains(item);
	public int FindIndex(Predicate<T> match) => _items.FindIndex(match);
	public int FindIndex(int startIndex, Predicate<T> match) => _items.FindIndex(startIndex, match);
	public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
	public List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
	IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}

/// <summary>
/// Keeps a widget list in step with a sequence of data: one widget, made by the creator, per item, in the same
/// order. When the data is an IDataSource, later additions, updates and removals are followed.
/// </summary>
public class DataBinder<TWidget, TData> : IDisposable where TWidget : Widget
{
	readonly WidgetChildren<TWidget> _children;
	readonly Func<TData, TWidget> _widgetCreator;
	readonly List<TData> _datas = new();
	readonly List<TWidget> _widgets = new();
	readonly IDataSource<TData>? _source;

	public DataBinder(WidgetChildren<TWidget> children, IEnumerable<TData> datas, Func<TData, TWidget> widgetCreator)
	{
		_children = children ?? throw new ArgumentNullException(nameof(children));
		_widgetCreator = widgetCreator ?? throw new ArgumentNullException(nameof(widgetCreator));
		if (datas == null)
			throw new ArgumentNullException(nameof(datas));

		AddRange(0, datas.ToList());
		_source = datas as IDataSource<TData>;
		if (_source != null)
		{
			_source.DataRangeAdded += OnAdded;
			_source.DataRangeUpdated += OnUpdated;
			_source.DataRangeRemoved += OnRemoved;
		}
	}

	public IReadOnlyList<TWidget> Widgets => _widgets;
	public IReadOnlyList<TData> Datas => _datas;

	public bool HasWidgetForData(TData data) => IndexOfData(data) >= 0;

	public TWidget GetWidgetForData(TData data)
	{
		int i = IndexOfData(data);
		return i >= 0 ? _widgets[i] : null!;
	}

	public bool TryGetWidgetForData(TData data, out TWidget widget)
	{
		int i = IndexOfData(data);
		widget = i >= 0 ? _widgets[i] : null!;
		return i >= 0;
	}

	public TData GetDataForWidget(Widget? widget)
	{
		int i = widget is TWidget w ? _widgets.IndexOf(w) : -1;
		return i >= 0 ? _datas[i] : default!;
	}

	int IndexOfData(TData data)
	{
		var cmp = EqualityComparer<TData>.Default;
		for (int i = 0; i < _datas.Count; i++)
			if (cmp.Equals(_datas[i], data))
				return i;
		return -1;
	}

	void AddRange(int index, IList<TData> datas)
	{
		int childIndex = index < _widgets.Count ? _children.IndexOf(_widgets[index]) : -1;
		for (int i = 0; i < datas.Count; i++)
		{
			var widget = _widgetCreator(datas[i]);
			_datas.Insert(index + i, datas[i]);
			_widgets.Insert(index + i, widget);
			if (childIndex >= 0)
				_children.Insert(childIndex++, widget);
			else
				_children.Add(widget);
		}
	}

	void RemoveRange(int index, int count)
	{
		for (int i = 0; i < count && index < _widgets.Count; i++)
		{
			_children.Remove(_widgets[index]);
			_widgets.RemoveAt(index);
			_datas.RemoveAt(index);
		}
	}

	void OnAdded(object? sender, DataRangeEventArgs e)
	{
		var added = new List<TData>();
		for (int i = 0; i < e.Count; i++)
			added.Add(_source![e.StartIndex + i]);
		AddRange(e.StartIndex, added);
	}

	void OnUpdated(object? sender, DataRangeEventArgs e)
	{
		RemoveRange(e.StartIndex, e.Count);
		OnAdded(sender, e);
	}

	void OnRemoved(object? sender, DataRangeEventArgs e) => RemoveRange(e.StartIndex, e.Count);

	/// <summary>Stops following the data source; the widgets stay.</summary>
	public void Dispose()
	{
		if (_source == null)
			return;
		_source.DataRangeAdded -= OnAdded;
		_source.DataRangeUpdated -= OnUpdated;
		_source.DataRangeRemoved -= OnRemoved;
	}
}
