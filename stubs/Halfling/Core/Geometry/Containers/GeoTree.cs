// Stand-in for the missing Halfling engine: GeoTree, a spatial index of objects by shape.
using Halfling.Geometry.Containers;

namespace Halfling.Geometry.Containers2D;

/// <summary>
/// A spatial index of objects by shape. Each entry sits on a layer (0..31); queries take a bit mask of layers.
/// Queries first reject entries whose bounding rect (grown by <see cref="BoundsInflate"/>) misses the query's,
/// then test the exact shapes, so every query finds exactly the entries it names.
/// </summary>
public class GeoTree<TObject, TShape> where TShape : IShape
{
	struct Entry
	{
		public TObject Object;
		public TShape Shape;
		public Rect Bounds;
		public uint LayerBit;
		public bool Used;
	}

	Entry[] _entries = new Entry[16];
	int _end;
	readonly Stack<int> _free = new();
	int _count;

	/// <summary>How much each entry's bounds are grown for the approximate queries.</summary>
	public float BoundsInflate { get; set; }

	public int Count => _count;

	/// <summary>The center of every entry's bounds.</summary>
	public IEnumerable<Vector2> Positions
	{
		get
		{
			for (int i = 0; i < _end; i++)
				if (_entries[i].Used)
					yield return _entries[i].Shape.BoundingRect.Center;
		}
	}

	public IEnumerable<Geo<TObject, TShape>> All
	{
		get
		{
			for (int i = 0; i < _end; i++)
				if (_entries[i].Used)
					yield return ToGeo(i);
		}
	}

	/// <summary>Adds an object and returns the key that names it for Move and Remove.</summary>
	public int AddGetKey(TObject obj, TShape shape, int layer = 0)
	{
		int key;
		if (_free.Count > 0)
			key = _free.Pop();
		else
		{
			if (_end == _entries.Length)
				Array.Resize(ref _entries, _entries.Length * 2);
			key = _end++;
		}
		_entries[key] = new Entry { Object = obj, Shape = shape, Bounds = shape.BoundingRect.Inflate(BoundsInflate), LayerBit = 1u << (layer & 31), Used = true };
		_count++;
		return key;
	}

	public void Add(TObject obj, TShape shape, int layer = 0) => AddGetKey(obj, shape, layer);

	public void Move(int key, TShape newShape)
	{
		ref var e = ref Get(key);
		e.Shape = newShape;
		e.Bounds = newShape.BoundingRect.Inflate(BoundsInflate);
	}

	public void Remove(int key)
	{
		ref var e = ref Get(key);
		e = default;
		_free.Push(key);
		_count--;
	}

	public TObject GetObject(int key) => Get(key).Object;
	public TShape GetShape(int key) => Get(key).Shape;

	public void Clear()
	{
		Array.Clear(_entries, 0, _end);
		_end = 0;
		_count = 0;
		_free.Clear();
	}

	ref Entry Get(int key)
	{
		if (key < 0 || key >= _end || !_entries[key].Used)
			throw new KeyNotFoundException("No entry with key " + key + " in the GeoTree.");
		return ref _entries[key];
	}

	Geo<TObject, TShape> ToGeo(int i) => new Geo<TObject, TShape>(_entries[i].Object, _entries[i].Shape, i);

	static Rect? QueryBounds<TQuery>(in TQuery query) => query is IBounded2D b ? b.BoundingRect : null;

	bool Candidate(int i, uint layerMask, in Rect? queryBounds)
	{
		ref var e = ref _entries[i];
		if (!e.Used || (e.LayerBit & layerMask) == 0)
			return false;
		return queryBounds == null || e.Bounds.IntersectsWith(queryBounds.Value);
	}

	// ---- intersects ----

	/// <summary>Adds every entry whose shape intersects the query shape.</summary>
	public void FindIntersectsWith<TQuery>(TQuery query, ICollection<Geo<TObject, TShape>> found, uint layerMask = uint.MaxValue, Predicate<Geo<TObject, TShape>>? condition = null)
		where TQuery : IShapeMethods<TShape>
	{
		foreach (var g in FindIntersectsWith(query, layerMask, condition))
			found.Add(g);
	}

	public IEnumerable<Geo<TObject, TShape>> FindIntersectsWith<TQuery>(TQuery query, uint layerMask = uint.MaxValue, Predicate<Geo<TObject, TShape>>? condition = null)
		where TQuery : IShapeMethods<TShape>
	{
		var qb = QueryBounds(query);
		for (int i = 0; i < _end; i++)
		{
			if (!Candidate(i, layerMask, qb) || !query.IntersectsWith(_entries[i].Shape))
				continue;
			var g = ToGeo(i);
			if (condition == null || condition(g))
				yield return g;
		}
	}

	public bool HasIntersectsWith<TQuery>(TQuery query, Predicate<Geo<TObject, TShape>>? condition = null, uint layerMask = uint.MaxValue)
		where TQuery : IShapeMethods<TShape>
	{
		using var e = FindIntersectsWith(query, layerMask, condition).GetEnumerator();
		return e.MoveNext();
	}

	/// <summary>Adds every entry whose (inflated) bounds meet the rect, without testing exact shapes.</summary>
	public void FindIntersectsWithApproximate(Rect rect, ICollection<Geo<TObject, TShape>> found, uint layerMask = uint.MaxValue, Predicate<Geo<TObject, TShape>>? condition = null)
	{
		foreach (var g in FindIntersectsWithApproximate(rect, layerMask, condition))
			found.Add(g);
	}

	public IEnumerable<Geo<TObject, TShape>> FindIntersectsWithApproximate(Rect rect, uint layerMask = uint.MaxValue, Predicate<Geo<TObject, TShape>>? condition = null)
	{
		Rect? qb = rect;
		for (int i = 0; i < _end; i++)
		{
			if (!Candidate(i, layerMask, qb))
				continue;
			var g = ToGeo(i);
			if (condition == null || condition(g))
				yield return g;
		}
	}

	// ---- within (the entry lies wholly inside the query) ----

	public void FindWithin<TQuery>(TQuery query, ICollection<Geo<TObject, TShape>> found, uint layerMask = uint.MaxValue, Predicate<Geo<TObject, TShape>>? condition = null)
		where TQuery : IShapeMethods<TShape>
	{
		foreach (var g in FindWithin(query, layerMask, condition))
			found.Add(g);
	}

	public IEnumerable<Geo<TObject, TShape>> FindWithin<TQuery>(TQuery query, uint layerMask = uint.MaxValue, Predicate<Geo<TObject, TShape>>? condition = null)
		where TQuery : IShapeMethods<TShape>
	{
		var qb = QueryBounds(query);
		for (int i = 0; i < _end; i++)
		{
			if (!Candidate(i, layerMask, qb) || !query.Contains(_entries[i].Shape))
				continue;
			var g = ToGeo(i);
			if (condition == null || condition(g))
				yield return g;
		}
	}

	public bool HasWithin<TQuery>(TQuery query, Predicate<Geo<TObject, TShape>>? condition = null, uint layerMask = uint.MaxValue)
		where TQuery : IShapeMethods<TShape>
	{
		using var e = FindWithin(query, layerMask, condition).GetEnumerator();
		return e.MoveNext();
	}

	// ---- contains (the entry's shape holds the point) ----

	public void FindContains(Vector2 point, ICollection<Geo<TObject, TShape>> found, uint layerMask = uint.MaxValue, Predicate<Geo<TObject, TShape>>? condition = null)
	{
		foreach (var g in FindContains(point, layerMask, condition))
			found.Add(g);
	}

	public IEnumerable<Geo<TObject, TShape>> FindContains(Vector2 point, uint layerMask = uint.MaxValue, Predicate<Geo<TObject, TShape>>? condition = null)
	{
		Rect? qb = point.BoundingRect;
		for (int i = 0; i < _end; i++)
		{
			if (!Candidate(i, layerMask, qb) || _entries[i].Shape.DistanceTo(point) > 0f)
				continue;
			var g = ToGeo(i);
			if (condition == null || condition(g))
				yield return g;
		}
	}

	public bool HasContains(Vector2 point, Predicate<Geo<TObject, TShape>>? condition = null, uint layerMask = uint.MaxValue)
	{
		using var e = FindContains(point, layerMask, condition).GetEnumerator();
		return e.MoveNext();
	}

	// ---- closest ----

	/// <summary>Every entry with its distance from the point (0 if the point is inside it), nearest first.</summary>
	public IEnumerable<(Geo<TObject, TShape> Geo, float Distance)> FindClosest(Vector2 point, uint layerMask = uint.MaxValue, Predicate<Geo<TObject, TShape>>? condition = null)
	{
		var list = new List<(Geo<TObject, TShape>, float)>();
		for (int i = 0; i < _end; i++)
		{
			if (!Candidate(i, layerMask, null))
				continue;
			var g = ToGeo(i);
			if (condition == null || condition(g))
				list.Add((g, _entries[i].Shape.DistanceTo(point)));
		}
		// A stable sort keeps equal distances in insertion order.
		return list.Select((item, index) => (item, index)).OrderBy(x => x.item.Item2).ThenBy(x => x.index).Select(x => x.item);
	}

	/// <summary>The nearest entry to the point with its distance, or null if there is none.</summary>
	public (Geo<TObject, TShape> Geo, float Distance)? FindSingleClosest(Vector2 point, uint layerMask = uint.MaxValue, Predicate<Geo<TObject, TShape>>? condition = null)
	{
		(Geo<TObject, TShape>, float)? best = null;
		for (int i = 0; i < _end; i++)
		{
			if (!Candidate(i, layerMask, null))
				continue;
			float d = _entries[i].Shape.DistanceTo(point);
			if (best != null && d >= best.Value.Item2)
				continue;
			var g = ToGeo(i);
			if (condition == null || condition(g))
				best = (g, d);
		}
		return best;
	}
}
