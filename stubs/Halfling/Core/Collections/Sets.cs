// Stand-in for the missing Halfling engine: OrderedSet<T> (a set that keeps insertion order) and CollectionBase<T>
// (the base of the engine's observable collections, such as component lists).
using System.Collections;
using System.Collections.ObjectModel;

namespace Halfling.Collections;

/// <summary>A set that remembers the order items were added in and can be indexed.</summary>
public class OrderedSet<T> : IReadOnlyList<T>, ICollection<T>
{
	readonly List<T> _items = new();
	readonly HashSet<T> _set = new();

	public int Count => _items.Count;
	public bool IsReadOnly => false;
	public T this[int index] => _items[index];

	public bool Add(T item)
	{
		if (!_set.Add(item))
			return false;
		_items.Add(item);
		return true;
	}

	void ICollection<T>.Add(T item) => Add(item);

	public void AddMany(IEnumerable<T> items)
	{
		foreach (var item in items)
			Add(item);
	}

	public bool Remove(T item)
	{
		if (!_set.Remove(item))
			return false;
		_items.Remove(item);
		return true;
	}

	public void RemoveAt(int index) => Remove(_items[index]);
	public bool Contains(T item) => _set.Contains(item);
	public int IndexOf(T item) => _set.Contains(item) ? _items.IndexOf(item) : -1;

	public void Clear()
	{
		_items.Clear();
		_set.Clear();
	}

	public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
	public List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
	IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}

/// <summary>
/// A list that tells subclasses about every change: override <see cref="OnAdded"/> and <see cref="OnRemoved"/>
/// (the engine's component and child lists derive from it).
/// </summary>
public class CollectionBase<T> : Collection<T>
{
	public CollectionBase() { }
	public CollectionBase(IList<T> list) : base(list) { }

	public void AddRange(IEnumerable<T> items)
	{
		foreach (var item in items)
			Add(item);
	}

	/// <summary>Called after an item is added (or set into a slot).</summary>
	protected virtual void OnAdded(T item) { }
	/// <summary>Called after an item is removed (or replaced).</summary>
	protected virtual void OnRemoved(T item) { }

	protected override void InsertItem(int index, T item)
	{
		base.InsertItem(index, item);
		OnAdded(item);
	}

	protected override void RemoveItem(int index)
	{
		T item = this[index];
		base.RemoveItem(index);
		OnRemoved(item);
	}

	protected override void SetItem(int index, T item)
	{
		T old = this[index];
		base.SetItem(index, item);
		OnRemoved(old);
		OnAdded(item);
	}

	protected override void ClearItems()
	{
		var old = this.ToList();
		base.ClearItems();
		foreach (var item in old)
			OnRemoved(item);
	}
}
