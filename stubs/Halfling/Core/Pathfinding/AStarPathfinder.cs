// Stand-in for the missing Halfling engine: A* search over a graph the game describes (INodeProvider<TNode>, AStarPathfinder<TNode>).
using Halfling.Collections;

namespace Halfling.Pathfinding;

/// <summary>Describes a graph to the pathfinder.</summary>
public interface INodeProvider<TNode>
{
	IEnumerable<TNode> GetAdjacentNodes(TNode node);

	/// <summary>A lower bound of the distance between two nodes (the A* heuristic).</summary>
	float EstimateDistanceBetween(TNode node1, TNode node2);

	/// <summary>The cost of the step between two adjacent nodes; by default the estimate (exact for unit grid steps).</summary>
	float GetDistanceBetween(TNode node1, TNode node2) => EstimateDistanceBetween(node1, node2);
}

/// <summary>Shortest paths over an <see cref="INodeProvider{TNode}"/>: A* to one goal, Dijkstra to everything reachable.</summary>
public class AStarPathfinder<TNode> where TNode : notnull
{
	protected readonly INodeProvider<TNode> _nodeProvider;

	readonly Dictionary<TNode, float> _cost = new();
	readonly Dictionary<TNode, TNode> _cameFrom = new();
	readonly HashSet<TNode> _closed = new();

	public AStarPathfinder(INodeProvider<TNode> nodeProvider)
	{
		_nodeProvider = nodeProvider ?? throw new ArgumentNullException(nameof(nodeProvider));
	}

	/// <summary>True if the last search stopped at its iteration limit.</summary>
	public bool DidReachMaxIterations { get; private set; }

	/// <summary>Drops the search state kept between searches.</summary>
	public void ClearCache()
	{
		_cost.Clear();
		_cameFrom.Clear();
		_closed.Clear();
		_cost.TrimExcess();
		_cameFrom.TrimExcess();
		_closed.TrimExcess();
	}

	struct Open : IComparable<Open>
	{
		public TNode Node;
		public float Priority;
		public long Order;

		public int CompareTo(Open other)
		{
			int c = Priority.CompareTo(other.Priority);
			return c != 0 ? c : Order.CompareTo(other.Order);
		}
	}

	/// <summary>
	/// The length of the shortest path from <paramref name="from"/> to <paramref name="to"/> (0 if they are the same,
	/// +∞ if there is none). If <paramref name="path"/> is given, it is cleared and filled with the nodes from start to goal.
	/// </summary>
	public float FindShortestPath(TNode from, TNode to, ICollection<TNode>? path = null, int maxIterations = int.MaxValue)
		=> FindShortestPath(new[] { from }, to, path, maxIterations);

	/// <summary>As above, starting from whichever of several nodes is nearest.</summary>
	public float FindShortestPath(IEnumerable<TNode> from, TNode to, ICollection<TNode>? path = null, int maxIterations = int.MaxValue)
	{
		path?.Clear();
		_cost.Clear();
		_cameFrom.Clear();
		_closed.Clear();
		DidReachMaxIterations = false;
		var open = new MinQueue<Open>();
		long order = 0;
		foreach (var start in from)
		{
			if (_cost.ContainsKey(start))
				continue;
			_cost[start] = 0f;
			open.Enqueue(new Open { Node = start, Priority = _nodeProvider.EstimateDistanceBetween(start, to), Order = order++ });
		}

		int iterations = 0;
		while (open.TryDequeue(out var current))
		{
			if (!_closed.Add(current.Node))
				continue;
			if (EqualityComparer<TNode>.Default.Equals(current.Node, to))
			{
				if (path != null)
					BuildPath(to, path);
				return _cost[to];
			}
			if (++iterations > maxIterations)
			{
				DidReachMaxIterations = true;
				break;
			}
			float baseCost = _cost[current.Node];
			foreach (var next in _nodeProvider.GetAdjacentNodes(current.Node))
			{
				if (_closed.Contains(next))
					continue;
				float step = _nodeProvider.GetDistanceBetween(current.Node, next);
				if (float.IsPositiveInfinity(step))
					continue;
				float cost = baseCost + step;
				if (_cost.TryGetValue(next, out float known) && known <= cost)
					continue;
				_cost[next] = cost;
				_cameFrom[next] = current.Node;
				open.Enqueue(new Open { Node = next, Priority = cost + _nodeProvider.EstimateDistanceBetween(next, to), Order = order++ });
			}
		}
		return float.PositiveInfinity;
	}

	void BuildPath(TNode goal, ICollection<TNode> path)
	{
		var reversed = new List<TNode> { goal };
		var node = goal;
		while (_cameFrom.TryGetValue(node, out var prev))
		{
			reversed.Add(prev);
			node = prev;
		}
		for (int i = reversed.Count - 1; i >= 0; i--)
			path.Add(reversed[i]);
	}

	/// <summary>Every node reachable from <paramref name="from"/> with its shortest distance, nearest first (lazily).</summary>
	public IEnumerable<(TNode node, float distance)> FindAllShortestPaths(TNode from, int maxIterations = int.MaxValue)
		=> FindAllShortestPaths(new[] { from }, null, maxIterations);

	/// <summary>
	/// Every node reachable from the start nodes with its shortest distance, nearest first (lazily). Only nodes that
	/// <paramref name="filter"/> accepts are yielded (all are searched through). <paramref name="data"/> caps the number
	/// of nodes settled.
	/// </summary>
	public IEnumerable<(TNode node, float distance)> FindAllShortestPaths(IEnumerable<TNode> from, Func<TNode, bool>? filter = null, int data = int.MaxValue)
	{
		DidReachMaxIterations = false;
		var cost = new Dictionary<TNode, float>();
		var closed = new HashSet<TNode>();
		var open = new MinQueue<Open>();
		long order = 0;
		foreach (var start in from)
		{
			if (cost.ContainsKey(start))
				continue;
			cost[start] = 0f;
			open.Enqueue(new Open { Node = start, Priority = 0f, Order = order++ });
		}

		int iterations = 0;
		while (open.TryDequeue(out var current))
		{
			if (!closed.Add(current.Node))
				continue;
			if (++iterations > data)
			{
				DidReachMaxIterations = true;
				yield break;
			}
			float baseCost = cost[current.Node];
			if (filter == null || filter(current.Node))
				yield return (current.Node, baseCost);
			foreach (var next in _nodeProvider.GetAdjacentNodes(current.Node))
			{
				if (closed.Contains(next))
					continue;
				float step = _nodeProvider.GetDistanceBetween(current.Node, next);
				if (float.IsPositiveInfinity(step))
					continue;
				float c = baseCost + step;
				if (cost.TryGetValue(next, out float known) && known <= c)
					continue;
				cost[next] = c;
				open.Enqueue(new Open { Node = next, Priority = c, Order = order++ });
			}
		}
	}
}
