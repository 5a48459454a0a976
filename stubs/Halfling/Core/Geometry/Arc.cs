// Stand-in for the missing Halfling engine: Arc (a span of headings) and Sector (the slice of a circle an Arc cuts out).
using System.Globalization;
using Halfling.Geometry.Containers2D;

namespace Halfling.Geometry;

/// <summary>The headings from NearEdge turning the positive way through Width (0..2π) to FarEdge.</summary>
public struct Arc : IEquatable<Arc>
{
	public Direction NearEdge;
	public Angle Width;

	public static readonly Arc ThreeSixty = new Arc(Direction.Zero, Angle.ThreeSixty);

	public Arc(Direction nearEdge, Angle width) { NearEdge = nearEdge; Width = width; }
	public Arc(Direction nearEdge, float width) { NearEdge = nearEdge; Width = new Angle(width); }

	public readonly Direction FarEdge => NearEdge + Width;
	public readonly Direction Center => NearEdge + Width / 2f;
	public readonly bool IsFull => Width.Radians >= MathF.PI * 2f;

	public static Arc FromEdges(Direction nearEdge, Direction farEdge) => new Arc(nearEdge, nearEdge.PositiveAngleTo(farEdge));
	public static Arc CenteredOn(Direction center, Angle width) => new Arc(center - width / 2f, width);
	public static Arc CenteredOn(Direction center, float width) => new Arc(center - width / 2f, new Angle(width));

	public readonly bool Contains(Direction direction) => IsFull || NearEdge.PositiveAngleTo(direction).Radians <= Width.Radians;
	public readonly bool Contains(in Arc other)
		=> IsFull || (Contains(other.NearEdge) && NearEdge.PositiveAngleTo(other.NearEdge).Radians + other.Width.Radians <= Width.Radians);

	/// <summary>Whether the two arcs share a heading.</summary>
	public readonly bool IntersectsWith(ref Arc other) => Contains(other.NearEdge) || other.Contains(NearEdge);

	/// <summary>The narrowest arc that covers both arcs.</summary>
	public static Arc BoundArcs(in Arc a, in Arc b)
	{
		if (a.IsFull || b.IsFull)
			return ThreeSixty;
		bool aHasBNear = a.Contains(b.NearEdge), aHasBFar = a.Contains(b.FarEdge);
		bool bHasANear = b.Contains(a.NearEdge), bHasAFar = b.Contains(a.FarEdge);
		if (aHasBNear && aHasBFar && a.NearEdge.PositiveAngleTo(b.NearEdge).Radians <= a.NearEdge.PositiveAngleTo(b.FarEdge).Radians)
			return a;
		if (bHasANear && bHasAFar && b.NearEdge.PositiveAngleTo(a.NearEdge).Radians <= b.NearEdge.PositiveAngleTo(a.FarEdge).Radians)
			return b;
		if (aHasBNear && bHasANear)
			return ThreeSixty;
		if (aHasBNear)
			return FromEdges(a.NearEdge, b.FarEdge);
		if (bHasANear)
			return FromEdges(b.NearEdge, a.FarEdge);
		var ab = FromEdges(a.NearEdge, b.FarEdge);
		var ba = FromEdges(b.NearEdge, a.FarEdge);
		return ab.Width.Radians <= ba.Width.Radians ? ab : ba;
	}

	/// <summary>The arc of headings from <paramref name="point"/> that hit the circle, or null if the point is inside it.</summary>
	public static Arc? FromCircleTangents(in Vector2 point, in Circle circle)
	{
		float d = point.DistanceTo(circle.Center);
		if (d <= circle.Radius)
			return null;
		float half = MathF.Asin(circle.Radius / d);
		return CenteredOn(point.DirectionTo(circle.Center), half * 2f);
	}
	/// <summary>The heading from the point along the circle's tangent on the near (negative) side, or null if the point is inside.</summary>
	public static Direction? GetNearEdgeTangent(in Vector2 point, in Circle circle) => FromCircleTangents(point, circle)?.NearEdge;
	/// <summary>The heading from the point along the circle's tangent on the far (positive) side, or null if the point is inside.</summary>
	public static Direction? GetFarEdgeTangent(in Vector2 point, in Circle circle) => FromCircleTangents(point, circle)?.FarEdge;

	public static bool operator ==(Arc a, Arc b) => a.Equals(b);
	public static bool operator !=(Arc a, Arc b) => !a.Equals(b);
	public readonly bool Equals(Arc o) => NearEdge == o.NearEdge && Width == o.Width;
	public override readonly bool Equals(object? obj) => obj is Arc a && Equals(a);
	public override readonly int GetHashCode() => HashMix.Combine(NearEdge, Width);
	public override readonly string ToString() => string.Format(CultureInfo.InvariantCulture, "(Near:{0} Width:{1})", NearEdge, Width);
}

/// <summary>The slice of a circle between the arc's two edges, as seen from the circle's center.</summary>
public struct Sector : IEquatable<Sector>, IBounded2DShape
{
	public Circle Circle;
	public Arc Arc;

	public Sector(in Circle circle, in Arc arc) { Circle = circle; Arc = arc; }
	public Sector(in Vector2 center, float radius, in Arc arc) { Circle = new Circle(center, radius); Arc = arc; }
	public Sector(in Vector2 center, float radius, Direction nearEdge, Angle width) { Circle = new Circle(center, radius); Arc = new Arc(nearEdge, width); }

	/// <summary>The length of the curved edge.</summary>
	public readonly float ArcLength => Circle.Radius * Mathx.Min(Arc.Width.Radians, MathF.PI * 2f);

	public readonly Rect BoundingRect
	{
		get
		{
			if (Arc.IsFull)
				return Circle.BoundingRect;
			var pts = new List<Vector2>(7);
			pts.Add(Circle.Center);
			pts.Add(Circle.FindPointAtDirection(Arc.NearEdge));
			pts.Add(Circle.FindPointAtDirection(Arc.FarEdge));
			for (int q = 0; q < 4; q++)
			{
				var d = new Direction(q * MathF.PI / 2f);
				if (Arc.Contains(d))
					pts.Add(Circle.FindPointAtDirection(d));
			}
			return ShapeMath.BoundPoints(pts.ToArray());
		}
	}

	public readonly bool Contains(in Vector2 p)
	{
		if (!Circle.Contains(p))
			return false;
		return p == Circle.Center || Arc.Contains(Circle.Center.DirectionTo(p));
	}

	/// <summary>The sector as convex pieces (polygons approximating the curved edge finely).</summary>
	readonly void ForEachPiece(Func<Vector2[], bool> visit, out bool result)
	{
		const int stepsPerTurn = 64;
		float width = Mathx.Min(Arc.Width.Radians, MathF.PI * 2f);
		int steps = Math.Max(2, (int)MathF.Ceiling(width / (MathF.PI * 2f) * stepsPerTurn));
		// Pieces of at most a quarter turn each stay convex.
		int pieces = Math.Max(1, (int)MathF.Ceiling(width / (MathF.PI / 2f)));
		int perPiece = Math.Max(1, (steps + pieces - 1) / pieces);
		float step = width / (perPiece * pieces);
		// Grow the polygon so that it covers the true curve.
		float r = Circle.Radius / MathF.Cos(step / 2f);
		result = false;
		for (int p = 0; p < pieces; p++)
		{
			var poly = new Vector2[perPiece + 2];
			poly[0] = Circle.Center;
			for (int i = 0; i <= perPiece; i++)
				poly[i + 1] = Circle.Center + Vector2.FromAngle(Arc.NearEdge.Radians + step * (p * perPiece + i)) * r;
			if (visit(poly))
			{
				result = true;
				return;
			}
		}
	}

	public readonly bool IntersectsWith(in Vector2 p) => Contains(p);
	public readonly bool IntersectsWith(in Circle c)
	{
		if (Arc.IsFull) return Circle.IntersectsWith(c);
		if (!Circle.IntersectsWith(c)) return false;
		var circle = c;
		ForEachPiece(poly => ShapeMath.PolygonIntersectsCircle(poly, circle), out bool hit);
		return hit;
	}
	public readonly bool IntersectsWith(in Rect r) => IntersectsWith((RotRect)r);
	public readonly bool IntersectsWith(in RotRect r)
	{
		if (Arc.IsFull) return Circle.IntersectsWith(r);
		if (!Circle.IntersectsWith(r)) return false;
		var corners = r.Corners();
		ForEachPiece(poly => ShapeMath.PolygonsIntersect(poly, corners), out bool hit);
		return hit;
	}
	public readonly bool Contains(in Circle c)
	{
		if (!Circle.Contains(c)) return false;
		if (Arc.IsFull) return true;
		var circle = c;
		ForEachPiece(poly => ShapeMath.PolygonContainsCircle(poly, circle), out bool inside);
		return inside;
	}
	public readonly bool Contains(in Rect r) => Contains(r.TopLeft) && Contains(r.TopRight) && Contains(r.BottomLeft) && Contains(r.BottomRight) && (Arc.Width.Radians <= MathF.PI || Arc.IsFull);
	public readonly bool Contains(in RotRect r) => Contains(r.Corner1) && Contains(r.Corner2) && Contains(r.Corner3) && Contains(r.Corner4) && (Arc.Width.Radians <= MathF.PI || Arc.IsFull);
	public readonly float DistanceTo(in Vector2 p)
	{
		if (Contains(p))
			return 0f;
		float toCurve = Arc.Contains(Circle.Center.DirectionTo(p)) ? MathF.Max(0f, Circle.Center.DistanceTo(p) - Circle.Radius) : float.PositiveInfinity;
		float toNear = new Segment(Circle.Center, Circle.FindPointAtDirection(Arc.NearEdge)).DistanceTo(p);
		float toFar = new Segment(Circle.Center, Circle.FindPointAtDirection(Arc.FarEdge)).DistanceTo(p);
		return MathF.Min(toCurve, MathF.Min(toNear, toFar));
	}

	public readonly Sector Transform(in Vector2 translation, float rotation, float scale)
		=> new Sector(Circle.Transform(translation, rotation, scale), new Arc(Arc.NearEdge + rotation, Arc.Width));
	public readonly Sector InverseTransform(in Vector2 translation, float rotation, float scale)
		=> new Sector(Circle.InverseTransform(translation, rotation, scale), new Arc(Arc.NearEdge - rotation, Arc.Width));
	readonly IShape IShape.Transform(in Vector2 translation, float rotation, float scale) => Transform(translation, rotation, scale);
	readonly IShape IShape.InverseTransform(in Vector2 translation, float rotation, float scale) => InverseTransform(translation, rotation, scale);
	readonly bool IShapeMethods<IBounded2DShape>.IntersectsWith(in IBounded2DShape other) => ShapeMath.Intersects(this, other);
	readonly bool IShapeMethods<IBounded2DShape>.Contains(in IBounded2DShape other) => ShapeMath.Contains(this, other);

	public static bool operator ==(Sector a, Sector b) => a.Equals(b);
	public static bool operator !=(Sector a, Sector b) => !a.Equals(b);
	public readonly bool Equals(Sector o) => Circle == o.Circle && Arc == o.Arc;
	public override readonly bool Equals(object? obj) => obj is Sector s && Equals(s);
	public override readonly int GetHashCode() => HashMix.Combine(Circle, Arc);
	public override readonly string ToString() => "(" + Circle + " " + Arc + ")";
}
