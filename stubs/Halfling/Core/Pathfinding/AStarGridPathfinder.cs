// Stand-in for the missing Halfling engine: AStarGridPathfinder, shortest paths over a grid of per-direction step costs.
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Performance;

namespace Halfling.Pathfinding;

/// <summary>
/// Shortest paths over a grid. The cost array is indexed [direction, x + XOffset, y + YOffset] and holds the cost of the
/// step out of that cell in that direction (+∞: blocked). Directions: 0 up (y - 1), 1 left (x - 1), 2 right (x + 1),
/// 3 down (y + 1). With CrossFactor above 0, diagonal steps are also taken, costing CrossFactor times the cheaper of the
/// two ways round through the orthogonal neighbours.
/// </summary>
public class AStarGridPathfinder
{
	static readonly IntVector2[] s_steps = { new(0, -1), new(-1, 0), new(1, 0), new(0, 1) };

	Fast3DArray<float> _costs;
	readonly Dictionary<(IntRect, int), List<(IntVector2, float)>> _cache = new();

	public AStarGridPathfinder(Fast3DArray<float> costs) { _costs = costs; }

	public int XOffset { get; set; }
	public int YOffset { get; set; }
	public float CrossFactor { get; set; }
	/// <summary>The least cost of one straight step (scales the A* estimate).</summary>
	public float StraightCost { get; set; } = 1f;
	/// <summary>Keep complete searches until the next Reset and answer repeats from them.</summary>
	public bool EnableCaching { get; set; }
	/// <summary>True if the last search stopped at its iteration limit.</summary>
	public bool DidReachMaxIterations { get; private set; }

	/// <summary>Switches to another cost array (or the same one, changed) and forgets cached searches.</summary>
	public void Reset(Fast3DArray<float> costs)
	{
		_costs = costs;
		_cache.Clear();
	}

	bool Inside(int rawX, int rawY) => rawX >= 0 && rawY >= 0 && rawX < _costs.Height && rawY < _costs.Depth;

	float StepCost(IntVector2 cell, int dir)
	{
		int rx = cell.X + XOffset, ry = cell.Y + YOffset;
		if (!Inside(rx, ry))
			return float.PositiveInfinity;
		var next = cell + s_steps[dir];
		if (!Inside(next.X + XOffset, next.Y + YOffset))
			return float.PositiveInfinity;
		return _costs[dir, rx, ry];
	}

	IEnumerable<(IntVector2 Next, float Cost)> Steps(IntVector2 cell)
	{
		for (int d = 0; d < 4; d++)
		{
			float c = StepCost(cell, d);
			if (!float.IsPositiveInfinity(c))
				yield return (cell + s_steps[d], c);
		}
		if (CrossFactor <= 0f)
			yield break;
		// Diagonals: vertical direction (0 up, 3 down) combined with horizontal (1 left, 2 right).
		foreach (int v in new[] { 0, 3 })
		{
			foreach (int h in new[] { 1, 2 })
			{
				var viaV = cell + s_steps[v];
				var viaH = cell + s_steps[h];
				float a = StepCost(cell, v) + StepCost(viaV, h);
				float b = StepCost(cell, h) + StepCost(viaH, v);
				float best = MathF.Min(a, b);
				if (!float.IsPositiveInfinity(best))
					yield return (cell + s_steps[v] + s_steps[h], best * CrossFactor);
			}
		}
	}

	struct Open : IComparable<Open>
	{
		public IntVector2 Cell;
		public float Priority;
		public long Order;

		public int CompareTo(Open other)
		{
			int c = Priority.CompareTo(other.Priority);
			return c != 0 ? c : Order.CompareTo(other.Order);
		}
	}

	/// <summary>Every cell reachable from the origin cells with its shortest distance, nearest first (lazily).</summary>
	public IEnumerable<(IntVector2 cell, float shortestDist)> FindAllShortestPaths(IntRect origin, int maxSearchIterations = int.MaxValue)
	{
		if (EnableCaching && _cache.TryGetValue((origin, maxSearchIterations), out var cached))
		{
			foreach (var item in cached)
				yield return item;
			yield break;
		}
		var record = EnableCaching ? new List<(IntVector2, float)>() : null;
		DidReachMaxIterations = false;
		var cost = new Dictionary<IntVector2, float>();
		var closed = new HashSet<IntVector2>();
		var open = new MinQueue<Open>();
		long order = 0;
		foreach (var cell in origin)
		{
			cost[cell] = 0f;
			open.Enqueue(new Open { Cell = cell, Priority = 0f, Order = order++ });
		}
		int iterations = 0;
		bool complete = true;
		while (open.TryDequeue(out var current))
		{
			if (!closed.Add(current.Cell))
				continue;
			if (++iterations > maxSearchIterations)
			{
				DidReachMaxIterations = true;
				complete = false;
				break;
			}
			float baseCost = cost[current.Cell];
			record?.Add((current.Cell, baseCost));
			yield return (current.Cell, baseCost);
			foreach (var (next, step) in Steps(current.Cell))
			{
				if (closed.Contains(next))
					continue;
				float c = baseCost + step;
				if (cost.TryGetValue(next, out float known) && known <= c)
					continue;
				cost[next] = c;
				open.Enqueue(new Open { Cell = next, Priority = c, Order = order++ });
			}
		}
		if (record != null && (complete || DidReachMaxIterations))
			_cache[(origin, maxSearchIterations)] = record;
	}

	public IEnumerable<(IntVector2 cell, float shortestDist)> FindAllShortestPaths(IntVector2 origin, int maxSearchIterations = int.MaxValue)
		=> FindAllShortestPaths(new IntRect(origin, IntVector2.One), maxSearchIterations);

	/// <summary>
	/// The length of the shortest path from any origin cell to <paramref name="goal"/> (+∞ if none), by A* with
	/// StraightCost × Manhattan distance as the estimate. If <paramref name="path"/> is given it is filled, start to goal.
	/// </summary>
	public float FindShortestPath(IntRect origin, IntVector2 goal, ICollection<IntVector2>? path = null, int maxSearchIterations = int.MaxValue)
		=> FindShortestPath(origin, new IntRect(goal, IntVector2.One), path, maxSearchIterations);

	/// <summary>
	/// The same to the nearest cell of any in the <paramref name="goal"/> rect; the path ends at that cell.
	/// </summary>
	public float FindShortestPath(IntRect origin, IntRect goal, ICollection<IntVector2>? path = null, int maxSearchIterations = int.MaxValue)
	{
		path?.Clear();
		DidReachMaxIterations = false;
		var cost = new Dictionary<IntVector2, float>();
		var cameFrom = new Dictionary<IntVector2, IntVector2>();
		var closed = new HashSet<IntVector2>();
		var open = new MinQueue<Open>();
		long order = 0;
		float Estimate(IntVector2 c)
		{
			var nearest = goal.ClampPoint(c);
			return CrossFactor > 0f
				? StraightCost * Math.Max(Math.Abs(nearest.X - c.X), Math.Abs(nearest.Y - c.Y))
				: StraightCost * c.ManhattanDistanceTo(nearest);
		}
		foreach (var cell in origin)
		{
			cost[cell] = 0f;
			open.Enqueue(new Open { Cell = cell, Priority = Estimate(cell), Order = order++ });
		}
		int iterations = 0;
		while (open.TryDequeue(out var current))
		{
			if (!closed.Add(current.Cell))
				continue;
			if (goal.Contains(current.Cell))
			{
				if (path != null)
				{
					var reversed = new List<IntVector2> { current.Cell };
					var node = current.Cell;
					while (cameFrom.TryGetValue(node, out var prev))
					{
						reversed.Add(prev);
						node = prev;
					}
					for (int i = reversed.Count - 1; i >= 0; i--)
						path.Add(reversed[i]);
				}
				return cost[current.Cell];
			}
			if (++iterations > maxSearchIterations)
			{
				DidReachMaxIterations = true;
				break;
			}
			float baseCost = cost[current.Cell];
			foreach (var (next, step) in Steps(current.Cell))
			{
				if (closed.Contains(next))
					continue;
				float c = baseCost + step;
				if (cost.TryGetValue(next, out float known) && known <= c)
					continue;
				cost[next] = c;
				cameFrom[next] = current.Cell;
				open.Enqueue(new Open { Cell = next, Priority = c + Estimate(next), Order = order++ });
			}
		}
		return float.PositiveInfinity;
	}
}
