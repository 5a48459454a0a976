// Stand-in for the missing Halfling engine: MinQueue<T>, a priority queue (binary heap) that hands out its smallest item first.
namespace Halfling.Collections;

public class MinQueue<T> : IReadOnlyCollection<T>
{
	readonly List<T> _heap = new();

	public MinQueue() : this(Comparer<T>.Default) { }
	public MinQueue(IComparer<T> comparer) { Comparer = comparer; }
	public MinQueue(Comparison<T> comparison) : this(Comparer<T>.Create(comparison)) { }

	public IComparer<T> Comparer { get; protected internal set; }

	public int Count => _heap.Count;

	public void Enqueue(T item)
	{
		_heap.Add(item);
		SiftUp(_heap.Count - 1);
	}

	public T Peek()
	{
		if (_heap.Count == 0)
			throw new InvalidOperationException("The MinQueue is empty.");
		return _heap[0];
	}

	public bool TryPeek(out T item)
	{
		if (_heap.Count == 0)
		{
			item = default!;
			return false;
		}
		item = _heap[0];
		return true;
	}

	public T Dequeue()
	{
		if (!TryDequeue(out var item))
			throw new InvalidOperationException("The MinQueue is empty.");
		return item;
	}

	public bool TryDequeue(out T item)
	{
		if (_heap.Count == 0)
		{
			item = default!;
			return false;
		}
		item = _heap[0];
		RemoveAt(0);
		return true;
	}

	/// <summary>Removes the item (found by equality); false if it isn't queued.</summary>
	public bool Remove(T item)
	{
		int i = _heap.IndexOf(item);
		if (i < 0)
			return false;
		RemoveAt(i);
		return true;
	}

	public bool Contains(T item) => _heap.Contains(item);

	public void Clear() => _heap.Clear();

	void RemoveAt(int i)
	{
		int last = _heap.Count - 1;
		_heap[i] = _heap[last];
		_heap.RemoveAt(last);
		if (i < _heap.Count)
		{
			SiftDown(i);
			SiftUp(i);
		}
	}

	void SiftUp(int i)
	{
		while (i > 0)
		{
			int parent = (i - 1) / 2;
			if (Comparer.Compare(_heap[i], _heap[parent]) >= 0)
				break;
			(_heap[i], _heap[parent]) = (_heap[parent], _heap[i]);
			i = parent;
		}
	}

	void SiftDown(int i)
	{
		int n = _heap.Count;
		while (true)
		{
			int left = i * 2 + 1, right = left + 1, smallest = i;
			if (left < n && Comparer.Compare(_heap[left], _heap[smallest]) < 0)
				smallest = left;
			if (right < n && Comparer.Compare(_heap[right], _heap[smallest]) < 0)
				smallest = right;
			if (smallest == i)
				return;
			(_heap[i], _heap[smallest]) = (_heap[smallest], _heap[i]);
			i = smallest;
		}
	}

	/// <summary>Enumerates the queued items in no particular order.</summary>
	public IEnumerator<T> GetEnumerator() => _heap.GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
