// Stand-in for the missing Halfling engine: the line Segment between two points.
using System.Globalization;

namespace Halfling.Geometry;

public struct Segment : IEquatable<Segment>, IShape
{
	public Vector2 Point1;
	public Vector2 Point2;

	public Segment(in Vector2 point1, in Vector2 point2) { Point1 = point1; Point2 = point2; }

	public readonly float Length => Point1.DistanceTo(Point2);
	public readonly float LengthSquared => Point1.DistanceSquaredTo(Point2);
	public readonly Vector2 Center => (Point1 + Point2) / 2f;
	public readonly Vector2 Vector => Point2 - Point1;
	public readonly Direction Direction => Point1.DirectionTo(Point2);
	public readonly Rect BoundingRect => Rect.BoundPoints(Point1, Point2);

	public readonly Vector2 FindClosestPoint(in Vector2 p) => ShapeMath.ClosestPointOnSegment(Point1, Point2, p);
	public readonly float DistanceSquaredTo(in Vector2 p) => FindClosestPoint(p).DistanceSquaredTo(p);
	public readonly float DistanceTo(in Vector2 p) => MathF.Sqrt(DistanceSquaredTo(p));
	/// <summary>True if the point lies on the segment (within a small tolerance).</summary>
	public readonly bool Contains(in Vector2 p) => DistanceSquaredTo(p) <= 1e-8f * MathF.Max(1f, LengthSquared);

	public readonly bool IntersectsWith(in Segment other) => FindIntersection(other).HasValue;
	public readonly bool IntersectsWith(in Circle c) => c.IntersectsWith(this);
	public readonly bool IntersectsWith(in Rect r) => r.FindIntersection(this).HasValue;
	public readonly bool IntersectsWith(in RotRect r)
	{
		if (r.Contains(Point1) || r.Contains(Point2))
			return true;
		return IntersectsWith(new Segment(r.Corner1, r.Corner2)) || IntersectsWith(new Segment(r.Corner2, r.Corner3))
			|| IntersectsWith(new Segment(r.Corner3, r.Corner4)) || IntersectsWith(new Segment(r.Corner4, r.Corner1));
	}

	/// <summary>The point where the two segments cross, or null if they don't (collinear overlaps give the nearest shared point to Point1).</summary>
	public readonly Vector2? FindIntersection(in Segment other)
	{
		Vector2 r = Point2 - Point1, s = other.Point2 - other.Point1, qp = other.Point1 - Point1;
		float denom = Vector2.Cross(r, s);
		if (denom == 0f)
		{
			if (Vector2.Cross(qp, r) != 0f)
				return null;
			if (other.Contains(Point1)) return Point1;
			if (Contains(other.Point1)) return other.Point1;
			if (Contains(other.Point2)) return other.Point2;
			return null;
		}
		float t = Vector2.Cross(qp, s) / denom;
		float u = Vector2.Cross(qp, r) / denom;
		if (t < 0f || t > 1f || u < 0f || u > 1f)
			return null;
		return Point1 + r * t;
	}

	public readonly Segment Transform(in Vector2 translation, float rotation, float scale)
		=> new Segment(ShapeMath.TransformPoint(Point1, translation, rotation, scale), ShapeMath.TransformPoint(Point2, translation, rotation, scale));
	public readonly Segment InverseTransform(in Vector2 translation, float rotation, float scale)
		=> new Segment(ShapeMath.InverseTransformPoint(Point1, translation, rotation, scale), ShapeMath.InverseTransformPoint(Point2, translation, rotation, scale));
	readonly IShape IShape.Transform(in Vector2 translation, float rotation, float scale) => Transform(translation, rotation, scale);
	readonly IShape IShape.InverseTransform(in Vector2 translation, float rotation, float scale) => InverseTransform(translation, rotation, scale);

	public static bool operator ==(Segment a, Segment b) => a.Equals(b);
	public static bool operator !=(Segment a, Segment b) => !a.Equals(b);
	public readonly bool Equals(Segment o) => Point1 == o.Point1 && Point2 == o.Point2;
	public override readonly bool Equals(object? obj) => obj is Segment s && Equals(s);
	public override readonly int GetHashCode() => HashMix.Combine(Point1, Point2);
	public override readonly string ToString() => string.Format(CultureInfo.InvariantCulture, "({0} - {1})", Point1, Point2);
}
