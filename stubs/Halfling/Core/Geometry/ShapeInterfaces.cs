// Stand-in for the missing Halfling engine: the shape interfaces IBounded2D, IShape, I2DShape and the intersection arithmetic the shapes share.
using Halfling.Geometry.Containers2D;

namespace Halfling.Geometry;

/// <summary>Anything with an axis-aligned bounding rectangle.</summary>
public interface IBounded2D
{
	Rect BoundingRect { get; }
}

/// <summary>
/// A 2D shape that can be moved between frames of reference: <see cref="Transform"/> scales it about the origin,
/// rotates it about the origin, then translates it; <see cref="InverseTransform"/> undoes that. A generic caller
/// casts the result back to its own shape type.
/// </summary>
public interface IShape : IBounded2D
{
	IShape Transform(in Vector2 translation, float rotation, float scale);
	IShape InverseTransform(in Vector2 translation, float rotation, float scale);
	/// <summary>The distance from the point to the nearest point of the shape (0 inside).</summary>
	float DistanceTo(in Vector2 point);
}

/// <summary>A closed 2D shape.</summary>
public interface I2DShape : IShape
{
	bool Contains(in Vector2 point);
}

/// <summary>Internal arithmetic shared by the shapes.</summary>
static class ShapeMath
{
	/// <summary>Separating-axis test for two convex polygons given by their corners in order.</summary>
	public static bool PolygonsIntersect(Vector2[] a, Vector2[] b)
	{
		return !HasSeparatingAxis(a, b) && !HasSeparatingAxis(b, a);
	}

	static bool HasSeparatingAxis(Vector2[] a, Vector2[] b)
	{
		for (int i = 0; i < a.Length; i++)
		{
			Vector2 p1 = a[i], p2 = a[(i + 1) % a.Length];
			Vector2 axis = new Vector2(p1.Y - p2.Y, p2.X - p1.X);
			if (axis.X == 0f && axis.Y == 0f)
				continue;
			Project(a, axis, out float minA, out float maxA);
			Project(b, axis, out float minB, out float maxB);
			if (maxA < minB || maxB < minA)
				return true;
		}
		return false;
	}

	static void Project(Vector2[] poly, Vector2 axis, out float min, out float max)
	{
		min = float.PositiveInfinity;
		max = float.NegativeInfinity;
		foreach (var p in poly)
		{
			float d = p.X * axis.X + p.Y * axis.Y;
			if (d < min) min = d;
			if (d > max) max = d;
		}
	}

	/// <summary>True if the point lies inside the convex polygon (either winding).</summary>
	public static bool PolygonContains(Vector2[] poly, in Vector2 p)
	{
		int sign = 0;
		for (int i = 0; i < poly.Length; i++)
		{
			Vector2 a = poly[i], b = poly[(i + 1) % poly.Length];
			float cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
			if (cross == 0f)
				continue;
			int s = cross > 0f ? 1 : -1;
			if (sign == 0) sign = s;
			else if (s != sign) return false;
		}
		return true;
	}

	public static Vector2 ClosestPointOnSegment(in Vector2 a, in Vector2 b, in Vector2 p)
	{
		Vector2 ab = b - a;
		float lenSq = ab.LengthSquared;
		if (lenSq == 0f)
			return a;
		float t = Mathx.Clamp01(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / lenSq);
		return new Vector2(a.X + ab.X * t, a.Y + ab.Y * t);
	}

	/// <summary>The distance from a point to a convex polygon's area (0 inside).</summary>
	public static float PolygonDistanceTo(Vector2[] poly, in Vector2 p)
	{
		if (PolygonContains(poly, p))
			return 0f;
		float best = float.PositiveInfinity;
		for (int i = 0; i < poly.Length; i++)
		{
			float d = ClosestPointOnSegment(poly[i], poly[(i + 1) % poly.Length], p).DistanceSquaredTo(p);
			if (d < best) best = d;
		}
		return MathF.Sqrt(best);
	}

	public static bool PolygonIntersectsCircle(Vector2[] poly, in Circle c) => PolygonDistanceTo(poly, c.Center) <= c.Radius;

	public static bool PolygonContainsCircle(Vector2[] poly, in Circle c)
	{
		if (!PolygonContains(poly, c.Center))
			return false;
		for (int i = 0; i < poly.Length; i++)
			if (ClosestPointOnSegment(poly[i], poly[(i + 1) % poly.Length], c.Center).DistanceSquaredTo(c.Center) < c.Radius * c.Radius)
				return false;
		return true;
	}

	public static bool PolygonContainsPolygon(Vector2[] outer, Vector2[] inner)
	{
		foreach (var p in inner)
			if (!PolygonContains(outer, p))
				return false;
		return true;
	}

	public static Rect BoundPoints(Vector2[] points)
	{
		float minX = float.PositiveInfinity, minY = float.PositiveInfinity, maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
		foreach (var p in points)
		{
			if (p.X < minX) minX = p.X;
			if (p.Y < minY) minY = p.Y;
			if (p.X > maxX) maxX = p.X;
			if (p.Y > maxY) maxY = p.Y;
		}
		return Rect.FromEdges(minX, minY, maxX, maxY);
	}

	public static Vector2 TransformPoint(in Vector2 p, in Vector2 translation, float rotation, float scale)
		=> (p * scale).RotateAroundOrigin(rotation) + translation;

	public static Vector2 InverseTransformPoint(in Vector2 p, in Vector2 translation, float rotation, float scale)
		=> (p - translation).RotateAroundOrigin(-rotation) / scale;

	/// <summary>Intersection of two shapes of any of the engine's shape types.</summary>
	public static bool Intersects(object a, object b)
	{
		switch (b)
		{
			case Vector2 v: return a is IShapeMethods<Vector2> av ? av.IntersectsWith(v) : ((IBounded2D)a).BoundingRect.Contains(v);
			case Rect r: return a is IShapeMethods<Rect> ar ? ar.IntersectsWith(r) : ((IBounded2D)a).BoundingRect.IntersectsWith(r);
			case Circle c: return a is IShapeMethods<Circle> ac ? ac.IntersectsWith(c) : ((IBounded2D)a).BoundingRect.IntersectsWith(c);
			case RotRect rr: return a is IShapeMethods<RotRect> arr ? arr.IntersectsWith(rr) : ((IBounded2D)a).BoundingRect.IntersectsWith(rr);
			default:
				if (a is Vector2 || a is Rect || a is Circle || a is RotRect)
					return Intersects(b, a);
				return ((IBounded2D)a).BoundingRect.IntersectsWith(((IBounded2D)b).BoundingRect);
		}
	}

	/// <summary>True if shape <paramref name="a"/> wholly contains shape <paramref name="b"/>.</summary>
	public static bool Contains(object a, object b)
	{
		switch (b)
		{
			case Vector2 v: return a is IShapeMethods<Vector2> av ? av.Contains(v) : ((IBounded2D)a).BoundingRect.Contains(v);
			case Rect r: return a is IShapeMethods<Rect> ar ? ar.Contains(r) : ((IBounded2D)a).BoundingRect.Contains(r);
			case Circle c: return a is IShapeMethods<Circle> ac ? ac.Contains(c) : ((IBounded2D)a).BoundingRect.Contains(c);
			case RotRect rr: return a is IShapeMethods<RotRect> arr ? arr.Contains(rr) : ((IBounded2D)a).BoundingRect.Contains(rr);
			default: return ((IBounded2D)a).BoundingRect.Contains(((IBounded2D)b).BoundingRect);
		}
	}
}
