/*
 * Draws faction territory on the galaxy map as quads held in one dynamic graphics list. Each
 * frame, Draw calls RefreshQuads and then draws the list with the border sprite material under a
 * stencil mode. The renderer watches the node manager. Adding or removing a node, moving one, or
 * changing its controlling faction only sets a dirty flag. The geometry helpers work from circles
 * of FactionBorderRadius around each node: neighbours within two radii are gathered in angular
 * order, border segments are grouped per controlling faction by start point, and UnifyPoint snaps
 * close segment ends onto one shared point.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.GalaxyMap;

internal partial class FactionBordersRenderer : SceneComponent, IDisposable
{
	/// <summary>
	/// Every border quad lives in this one list and is drawn in a single call with one material;
	/// Dispose releases it.
	/// </summary>
	private readonly GraphicsList<Quad> _quads = new GraphicsList<Quad>(App.Graphics, PerformanceMode.Dynamic);

	private readonly MapNodeManager _nodes;

	/// <summary>
	/// Starts true so the first Draw treats the borders as out of date; the node handlers set it
	/// again on each add, remove, move or faction change.
	/// </summary>
	private bool _needsRefresh = true;

	public MapRules Rules => GameApp.Rules.GalaxyMap;

	public FactionBordersRenderer(MapNodeManager nodes)
	{
		if (nodes == null)
		{
			throw new ArgumentNullException("nodes");
		}
		_nodes = nodes;
		base.RenderBucket = 3;
		// The manager events are hooked first, and then OnNodeAdded runs for each node already
		// present, so old and new nodes get the same Moved and ControllingFactionChanged handlers.
		nodes.NodeAdded += OnNodeAdded;
		nodes.NodeRemoved += OnNodeRemoved;
		foreach (MapNode node in nodes)
		{
			OnNodeAdded(null, node);
		}
	}

	public void Dispose()
	{
		_quads.Dispose();
	}

	protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		RefreshQuads();
		App.Graphics.Clear(null, null, 0);
		StencilBufferMode oldStencilMode = App.Graphics.StencilBufferMode;
		// Drawing with stencil NotEqual/Replace against reference 1 after clearing means overlapping
		// quads draw each pixel only once, which stops shaded regions from getting darker where
		// they overlap. The previous mode is restored afterwards.
		App.Graphics.StencilBufferMode = new StencilBufferMode(1, 1, 1, StencilComparison.NotEqual, StencilModification.Replace);
		App.Graphics.SetToMaterial(Rules.FactionBorderSprite);
		_quads.Draw(App.Graphics);
		App.Graphics.StencilBufferMode = oldStencilMode;
	}

	/// <summary>
	/// Result maps each controlling faction to its segments, keyed by start point, with the end
	/// points of segments leaving that point. Nodes with no controlling faction add nothing, and
	/// only segments flagged as on the node's own side are kept. One unifierMap and one imaginary
	/// node set are shared by every node in the pass, so snapped points match between neighbours.
	/// </summary>
	private Dictionary<ID<FactionRules>, Dictionary<Vector2, List<Vector2>>> GetAllBorderSegments()
	{
		Dictionary<ID<FactionRules>, Dictionary<Vector2, List<Vector2>>> segments = new Dictionary<ID<FactionRules>, Dictionary<Vector2, List<Vector2>>>();
		Dictionary<IntVector2, List<(Vector2, Vector2)>> unifierMap = new Dictionary<IntVector2, List<(Vector2, Vector2)>>();
		GeoTree<object, Vector2> imaginaryNodes = GetImaginaryNodes();
		foreach (MapNode node in _nodes)
		{
			if (node.ControllingFaction.HasValue)
			{
				ID<FactionRules>? controllingFaction = node.ControllingFaction;
				if (!segments.TryGetValue(controllingFaction.Value, out var fSegments))
				{
					segments.Add(controllingFaction.Value, fSegments = new Dictionary<Vector2, List<Vector2>>());
				}
				List<(Segment, bool)> allSegs = GetBorderSegments(node, unifierMap, imaginaryNodes);
				foreach (var (segment, ownSide) in allSegs)
				{
					if (ownSide)
					{
						if (!fSegments.TryGetValue(segment.Point1, out var list))
						{
							fSegments.Add(segment.Point1, list = new List<Vector2>());
						}
						list.Add(segment.Point2);
					}
				}
			}
		}
		return segments;
	}

	/// <summary>
	/// Two circles of radius r can only meet when their centres are at most 2r apart, so this
	/// search finds every point whose circle can touch this node's. A point is flagged true when it
	/// marks a border: a real node with a different controlling faction (a null faction counts as
	/// different), or any imaginary node. Sorting by direction from this node puts the list in
	/// angular order around it.
	/// </summary>
	private List<(Vector2, bool)> GetOrderedAdjacentNodes(MapNode node, GeoTree<object, Vector2> imaginaryNodes)
	{
		List<(Vector2, bool)> adjacent = new List<(Vector2, bool)>();
		Vector2 nodeLoc = node.Location;
		ID<FactionRules>? cFaction = node.ControllingFaction;
		Circle perim = new Circle(ref nodeLoc, Rules.FactionBorderRadius * 2f);
		foreach (MapNode otherNode in _nodes.FindNodesWithin(perim))
		{
			if (otherNode != node)
			{
				ID<FactionRules>? oFaction = otherNode.ControllingFaction;
				adjacent.Add((otherNode.Location, cFaction != oFaction));
			}
		}
		foreach (Geo<object, Vector2> geo in imaginaryNodes.FindWithin(perim, uint.MaxValue, null))
		{
			adjacent.Add((geo.Shape, true));
		}
		adjacent.Sort(delegate((Vector2 Item1, bool Item2) a, (Vector2 Item1, bool Item2) b)
		{
			Direction directionTo = nodeLoc.DirectionTo(a.Item1);
			return directionTo.CompareTo(nodeLoc.DirectionTo(b.Item1));
		});
		return adjacent;
	}

	/// <summary>
	/// Result is the perimeter intersection of two circles of FactionBorderRadius, one around each
	/// location; it is nullable, so callers must handle a null result.
	/// </summary>
	private Segment? GetSegmentSeparating(Vector2 nodeLoc, Vector2 otherNodeLoc)
	{
		float rad = Rules.FactionBorderRadius;
		Circle circle = new Circle(ref nodeLoc, rad);
		Circle cir2 = new Circle(ref otherNodeLoc, rad);
		return circle.FindPerimeterIntersection(cir2);
	}

	/// <summary>
	/// Snaps a point to a nearby point that was seen earlier in the same unifierMap, so that
	/// segment ends from different nodes become exactly equal.
	/// </summary>
	private Vector2 UnifyPoint(Vector2 point, Dictionary<IntVector2, List<(Vector2, Vector2)>> unifierMap)
	{
		float gap = Rules.FactionBorderPointUnifyTolerance;
		float gapS = gap.Squared();
		// Floor rather than a cast keeps negative coordinates in their own cells; with a gap of
		// 0.5, (1.2, -0.1) gets key (2, -1), where truncation would give (2, 0).
		IntVector2 key = new IntVector2((int)Mathx.Floor(point.X / gap), (int)Mathx.Floor(point.Y / gap));
		void _AddPoint(Vector2 newLoc)
		{
			if (!unifierMap.TryGetValue(key, out var list))
			{
				unifierMap.Add(key, list = new List<(Vector2, Vector2)>());
			}
			list.Add((point, newLoc));
		}
		Vector2 retPoint = point;
		float found = gapS;
		// Any recorded point closer than gap lies in this cell or one of its eight neighbours, so
		// this 3×3 scan sees every candidate.
		for (int y = key.Y - 1; y <= key.Y + 1; y++)
		{
			for (int x = key.X - 1; x <= key.X + 1; x++)
			{
				if (!unifierMap.TryGetValue(new IntVector2(x, y), out var cellPoints))
				{
					continue;
				}
				foreach (var (srcLoc, snappedLoc) in cellPoints)
				{
					float dist = srcLoc.DistanceSquaredTo(point);
					// Only points strictly closer than the tolerance count, and the nearest one
					// wins. The snapped location is returned, not the source point. If p2 snaps to
					// p1 and p3 is near p2 but not p1, p3 also becomes p1.
					if (dist < found)
					{
						retPoint = snappedLoc;
						found = dist;
					}
				}
			}
		}
		// The input is recorded even when it was snapped, so later points near it resolve to the
		// same result.
		_AddPoint(retPoint);
		return retPoint;
	}

	private void OnNodeAdded(object sender, MapNode node)
	{
		_needsRefresh = true;
		node.Moved += OnNodeChanged;
		node.ControllingFactionChanged += OnNodeChanged;
	}

	private void OnNodeRemoved(object sender, MapNode node)
	{
		_needsRefresh = true;
		node.Moved -= OnNodeChanged;
		node.ControllingFactionChanged -= OnNodeChanged;
	}

	private void OnNodeChanged(object sender, EventArgs e)
	{
		_needsRefresh = true;
	}

	/// <summary>
	/// From the candidates, picks the one whose direction toward p1 makes the smallest positive
	/// angle to the direction from p0 to p1; an empty list returns the zero vector.
	/// </summary>
	internal static Vector2 GetNextBorderPoint(Vector2 p0, Vector2 p1, List<Vector2> list)
	{
		Direction dir = p0.DirectionTo(p1);
		Angle min = (Angle)float.PositiveInfinity;
		Vector2 best = default(Vector2);
		foreach (Vector2 ptx in list)
		{
			Direction dirx = ptx.DirectionTo(p1);
			Angle angle = dirx.PositiveAngleTo(dir);
			if ((float)angle < (float)min)
			{
				min = angle;
				best = ptx;
			}
		}
		return best;
	}
}
