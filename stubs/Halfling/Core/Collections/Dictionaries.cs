// Stand-in for the missing Halfling engine: ReversibleDictionary (key → value with a value → keys index) and
// ReversibleMultiDictionary (key → values with a value → keys index).
using System.Collections;

namespace Halfling.Collections;

/// <summary>A dictionary that can also find the keys that map to a value.</summary>
public class ReversibleDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
{
	readonly Dictionary<TKey, TValue> _forward = new();
	readonly Dictionary<TValue, HashSet<TKey>> _reverse = new();

	public TValue this[TKey key]
	{
		get => _forward[key];
		set
		{
			if (_forward.TryGetValue(key, out var old))
				Unindex(key, old);
			_forward[key] = value;
			Index(key, value);
		}
	}

	public int Count => _forward.Count;
	public bool IsReadOnly => false;
	public ICollection<TKey> Keys => _forward.Keys;
	public ICollection<TValue> Values => _forward.Values;
	IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => _forward.Keys;
	IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => _forward.Values;

	public void Add(TKey key, TValue value)
	{
		_forward.Add(key, value);
		Index(key, value);
	}

	public bool Remove(TKey key)
	{
		if (!_forward.TryGetValue(key, out var value))
			return false;
		_forward.Remove(key);
		Unindex(key, value);
		return true;
	}

	public bool ContainsKey(TKey key) => _forward.ContainsKey(key);
	public bool ContainsValue(TValue value) => value != null && _reverse.ContainsKey(value);
	public bool TryGetValue(TKey key, out TValue value) => _forward.TryGetValue(key, out value!);

	/// <summary>The keys that map to the value (none if it isn't there).</summary>
	public IEnumerable<TKey> GetKeys(TValue value)
		=> value != null && _reverse.TryGetValue(value, out var keys) ? keys : Enumerable.Empty<TKey>();

	public bool TryGetKeys(TValue value, out IReadOnlyCollection<TKey> keys)
	{
		if (value != null && _reverse.TryGetValue(value, out var set))
		{
			keys = set;
			return true;
		}
		keys = Array.Empty<TKey>();
		return false;
	}

	public void Clear()
	{
		_forward.Clear();
		_reverse.Clear();
	}

	void Index(TKey key, TValue value)
	{
		if (value == null)
			return;
		if (!_reverse.TryGetValue(value, out var keys))
			_reverse.Add(value, keys = new HashSet<TKey>());
		keys.Add(key);
	}

	void Unindex(TKey key, TValue value)
	{
		if (value == null || !_reverse.TryGetValue(value, out var keys))
			return;
		keys.Remove(key);
		if (keys.Count == 0)
			_reverse.Remove(value);
	}

	void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
	bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
		=> _forward.TryGetValue(item.Key, out var v) && EqualityComparer<TValue>.Default.Equals(v, item.Value);
	void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
		=> ((ICollection<KeyValuePair<TKey, TValue>>)_forward).CopyTo(array, arrayIndex);
	bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
		=> ((ICollection<KeyValuePair<TKey, TValue>>)this).Contains(item) && Remove(item.Key);

	public Dictionary<TKey, TValue>.Enumerator GetEnumerator() => _forward.GetEnumerator();
	IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => _forward.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => _forward.GetEnumerator();
}

/// <summary>Each key maps to a set of values; each value can find the keys that map to it. Enumerates its key/value pairs.</summary>
public class ReversibleMultiDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
{
	readonly Dictionary<TKey, HashSet<TValue>> _forward = new();
	readonly Dictionary<TValue, HashSet<TKey>> _reverse = new();
	int _count;

	/// <summary>The number of key/value pairs.</summary>
	public int Count => _count;
	public IEnumerable<TKey> Keys => _forward.Keys;
	public IEnumerable<TValue> Values => _reverse.Keys;

	/// <summary>Adds the pair; false if it was already there.</summary>
	public bool Add(TKey key, TValue value)
	{
		if (!_forward.TryGetValue(key, out var values))
			_forward.Add(key, values = new HashSet<TValue>());
		if (!values.Add(value))
			return false;
		if (!_reverse.TryGetValue(value, out var keys))
			_reverse.Add(value, keys = new HashSet<TKey>());
		keys.Add(key);
		_count++;
		return true;
	}

	public bool Remove(TKey key, TValue value)
	{
		if (!_forward.TryGetValue(key, out var values) || !values.Remove(value))
			return false;
		if (values.Count == 0)
			_forward.Remove(key);
		var keys = _reverse[value];
		keys.Remove(key);
		if (keys.Count == 0)
			_reverse.Remove(value);
		_count--;
		return true;
	}

	/// <summary>Removes every pair the predicate matches; returns how many.</summary>
	public int RemoveAll(Func<KeyValuePair<TKey, TValue>, bool> predicate)
	{
		var doomed = this.Where(predicate).ToList();
		foreach (var kv in doomed)
			Remove(kv.Key, kv.Value);
		return doomed.Count;
	}

	public bool ContainsKey(TKey key) => _forward.ContainsKey(key);
	public bool ContainsValue(TValue value) => _reverse.ContainsKey(value);
	public bool Contains(TKey key, TValue value) => _forward.TryGetValue(key, out var values) && values.Contains(value);

	public bool TryGetValues(TKey key, out IReadOnlyCollection<TValue> values)
	{
		if (_forward.TryGetValue(key, out var set))
		{
			values = set;
			return true;
		}
		values = Array.Empty<TValue>();
		return false;
	}

	public bool TryGetKeys(TValue value, out IReadOnlyCollection<TKey> keys)
	{
		if (_reverse.TryGetValue(value, out var set))
		{
			keys = set;
			return true;
		}
		keys = Array.Empty<TKey>();
		return false;
	}

	public IEnumerable<TValue> GetValues(TKey key) => _forward.TryGetValue(key, out var set) ? set : Enumerable.Empty<TValue>();
	public IEnumerable<TKey> GetKeys(TValue value) => _reverse.TryGetValue(value, out var set) ? set : Enumerable.Empty<TKey>();

	public void Clear()
	{
		_forward.Clear();
		_reverse.Clear();
		_count = 0;
	}

	public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
	{
		foreach (var kv in _forward)
			foreach (var v in kv.Value)
				yield return new KeyValuePair<TKey, TValue>(kv.Key, v);
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
