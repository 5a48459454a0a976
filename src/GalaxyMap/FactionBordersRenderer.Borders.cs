using Garvetix.Data;
using Garvetix.Factions;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Graphics;
using System;
using System.Collections.Generic;

namespace Garvetix.GalaxyMap;

internal partial class FactionBordersRenderer
{
	/// <summary>
	/// Rebuilds the border quads when a node moved or changed faction since the last build. Each
	/// faction's border pieces are followed from one to the next, bent into a smooth curve with
	/// FactionCurveSegmentsPerDistance pieces per unit of length, and drawn as a strip of the
	/// border sprite's height inside the faction's territory, in the faction's border color.
	/// </summary>
	private void RefreshQuads()
	{
		if (!_needsRefresh)
		{
			return;
		}
		_needsRefresh = false;
		_quads.Clear();

		float width = Rules.FactionBorderSprite?.Size.Y ?? 0f;
		foreach (var (factionID, segments) in GetAllBorderSegments())
		{
			Color color = GameApp.Rules.GetFactionRules(factionID).BorderColor;
			foreach (var (p1, ends) in segments)
			{
				foreach (Vector2 p2 in ends)
				{
					// The pieces before and after this one shape the curve at its ends; a border
					// that stops here continues straight.
					Vector2 p0 = GetPreviousBorderPoint(segments, p1, p2);
					Vector2 p3 = segments.TryGetValue(p2, out var nexts) && nexts.Count > 0
						? GetNextBorderPoint(p1, p2, nexts)
						: p2 + (p2 - p1);
					AddCurve(p0, p1, p2, p3, width, color);
				}
			}
		}
	}

	private static Vector2 GetPreviousBorderPoint(Dictionary<Vector2, List<Vector2>> segments, Vector2 p1, Vector2 p2)
	{
		foreach (var (start, ends) in segments)
		{
			if (ends.Contains(p1))
			{
				return start;
			}
		}
		return p1 - (p2 - p1);
	}

	/// <summary>
	/// Adds the quads of one border piece, from p1 to p2, along the Catmull-Rom curve through the
	/// four points. Border pieces run counterclockwise around their node, so the territory is on
	/// the left and the strip is laid there.
	/// </summary>
	private void AddCurve(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float width, Color color)
	{
		int pieces = Mathx.Max(1, (int)Mathx.Ceiling(p1.DistanceTo(p2) * Rules.FactionCurveSegmentsPerDistance));
		Vector2 prev = p1;
		Vector2 prevInner = prev + GetInward(p0, p2) * width;
		for (int i = 1; i <= pieces; i++)
		{
			float t = (float)i / pieces;
			Vector2 point = CatmullRom(p0, p1, p2, p3, t);
			Vector2 tangentFrom = i == pieces ? p1 : CatmullRom(p0, p1, p2, p3, (i - 1f) / pieces);
			Vector2 tangentTo = i == pieces ? p3 : CatmullRom(p0, p1, p2, p3, Mathx.Min(1f, (i + 1f) / pieces));
			Vector2 inner = point + GetInward(tangentFrom, tangentTo) * width;

			var quad = new Quad(prev, point, prevInner, inner, color);
			// The sprite's top edge lies on the border and its bottom edge inside the territory.
			quad.V1.TextureUV = new Vector2((i - 1f) / pieces, 0);
			quad.V2.TextureUV = new Vector2(t, 0);
			quad.V3.TextureUV = new Vector2((i - 1f) / pieces, 1);
			quad.V4.TextureUV = new Vector2(t, 1);
			_quads.Add(quad);

			prev = point;
			prevInner = inner;
		}

		static Vector2 GetInward(Vector2 from, Vector2 to)
		{
			Vector2 dir = to - from;
			return dir.IsZero ? Vector2.Zero : dir.Normalize().Rotate90();
		}
	}

	private static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
	{
		float t2 = t * t;
		float t3 = t2 * t;
		return 0.5f * (2 * p1 + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (3 * p1 - p0 - 3 * p2 + p3) * t3);
	}

	/// <summary>
	/// Points standing in for missing neighbours, so that territories at the edge of the map, or
	/// facing a wide empty stretch, are closed off. Around each node, every angular gap between
	/// its neighbours wider than FactionMaxMissingBorderAngle is filled with points at
	/// FactionBorderImaginaryNodeDistance, no further apart than that angle; a point is kept only
	/// when no real node lies nearer to it than its own node.
	/// </summary>
	private GeoTree<object, Vector2> GetImaginaryNodes()
	{
		var imaginaryNodes = new GeoTree<object, Vector2>();
		float distance = Rules.FactionBorderImaginaryNodeDistance;
		float maxGap = Mathx.Max((float)Rules.FactionMaxMissingBorderAngle, 0.01f);
		var directions = new List<float>();
		foreach (MapNode node in _nodes)
		{
			Vector2 nodeLoc = node.Location;
			Circle perim = new Circle(ref nodeLoc, Rules.FactionBorderRadius * 2f);
			directions.Clear();
			foreach (MapNode other in _nodes.FindNodesWithin(perim))
			{
				if (other != node && other.Location != nodeLoc)
				{
					directions.Add(Mathx.Wrap((float)nodeLoc.DirectionTo(other.Location), MathF.Tau));
				}
			}
			directions.Sort();

			if (directions.Count == 0)
			{
				int count = (int)Mathx.Ceiling(MathF.Tau / maxGap);
				for (int i = 0; i < count; i++)
				{
					TryAdd(node, MathF.Tau * i / count);
				}
				continue;
			}
			for (int i = 0; i < directions.Count; i++)
			{
				float from = directions[i];
				float gap = (i + 1 < directions.Count ? directions[i + 1] : directions[0] + MathF.Tau) - from;
				if (gap > maxGap)
				{
					int count = (int)Mathx.Ceiling(gap / maxGap);
					for (int j = 1; j < count; j++)
					{
						TryAdd(node, from + gap * j / count);
					}
				}
			}
		}
		return imaginaryNodes;

		void TryAdd(MapNode node, float direction)
		{
			Vector2 point = node.Location + Vector2.FromAngle(direction, distance);
			Circle nearer = new Circle(ref point, distance * 0.999f);
			foreach (MapNode other in _nodes.FindNodesWithin(nearer))
			{
				if (other != node)
				{
					return;
				}
			}
			imaginaryNodes.Add(node, point);
		}
	}

	/// <summary>
	/// The pieces of the node's territory outline: for each neighbour (in angular order), the part
	/// of the chord between the two nodes' border circles that is nearer to this node than to any
	/// other neighbour. Each piece runs counterclockwise around the node, its ends snapped to the
	/// points already seen, and is marked true when the neighbour is foreign (another faction, or
	/// an imaginary node).
	/// </summary>
	private List<(Segment, bool)> GetBorderSegments(MapNode node, Dictionary<IntVector2, List<(Vector2, Vector2)>> unifierMap, GeoTree<object, Vector2> imaginaryNodes)
	{
		var result = new List<(Segment, bool)>();
		Vector2 nodeLoc = node.Location;
		List<(Vector2, bool)> adjacent = GetOrderedAdjacentNodes(node, imaginaryNodes);
		for (int i = 0; i < adjacent.Count; i++)
		{
			var (otherLoc, foreign) = adjacent[i];
			if (otherLoc == nodeLoc || GetSegmentSeparating(nodeLoc, otherLoc) is not Segment chord)
			{
				continue;
			}
			Vector2 a = chord.Point1;
			Vector2 b = chord.Point2;
			bool kept = true;
			for (int j = 0; j < adjacent.Count && kept; j++)
			{
				if (j != i)
				{
					kept = ClipToNearer(ref a, ref b, nodeLoc, adjacent[j].Item1);
				}
			}
			if (!kept || a.DistanceSquaredTo(b) <= 0f)
			{
				continue;
			}
			if (Vector2.Cross(a - nodeLoc, b - nodeLoc) < 0f)
			{
				(a, b) = (b, a);
			}
			a = UnifyPoint(a, unifierMap);
			b = UnifyPoint(b, unifierMap);
			if (a != b)
			{
				result.Add((new Segment(ref a, ref b), foreign));
			}
		}
		return result;
	}

	/// <summary>
	/// Cuts the segment down to the part at least as near to the node as to the other point;
	/// false when nothing of it is left.
	/// </summary>
	private static bool ClipToNearer(ref Vector2 a, ref Vector2 b, Vector2 nodeLoc, Vector2 otherLoc)
	{
		Vector2 normal = otherLoc - nodeLoc;
		if (normal.IsZero)
		{
			return true;
		}
		Vector2 mid = (nodeLoc + otherLoc) / 2f;
		float fa = Vector2.Dot(a - mid, normal);
		float fb = Vector2.Dot(b - mid, normal);
		if (fa > 0f && fb > 0f)
		{
			return false;
		}
		if (fa > 0f)
		{
			a = Vector2.UnclampedLerp(a, b, fa / (fa - fb));
		}
		else if (fb > 0f)
		{
			b = Vector2.UnclampedLerp(a, b, fa / (fa - fb));
		}
		return true;
	}
}
