// Stand-in for the missing Halfling engine: the Circle shape.
using System.Globalization;
using Halfling.Geometry.Containers2D;

namespace Halfling.Geometry;

public struct Circle : IEquatable<Circle>, IComparable<Circle>, IBounded2DShape
{
	public Vector2 Center;
	public float Radius;

	public static Circle Zero;

	public Circle(in Vector2 center, float radius) { Center = center; Radius = radius; }
	public Circle(float x, float y, float radius) { Center = new Vector2(x, y); Radius = radius; }

	public readonly float Area => MathF.PI * Radius * Radius;
	public readonly Rect BoundingRect => new Rect(Center.X - Radius, Center.Y - Radius, Radius * 2f, Radius * 2f);

	public readonly Circle Inflate(float amount) => new Circle(Center, Radius + amount);
	public readonly Circle Offset(in Vector2 offset) => new Circle(Center + offset, Radius);

	public readonly bool Contains(in Vector2 p) => Center.DistanceSquaredTo(p) <= Radius * Radius;
	public readonly bool Contains(in Circle c) => Center.DistanceTo(c.Center) + c.Radius <= Radius;
	public readonly bool Contains(in Rect r) => Contains(r.TopLeft) && Contains(r.TopRight) && Contains(r.BottomLeft) && Contains(r.BottomRight);
	public readonly bool Contains(in RotRect r) => Contains(r.Corner1) && Contains(r.Corner2) && Contains(r.Corner3) && Contains(r.Corner4);
	public readonly bool IntersectsWith(in Vector2 p) => Contains(p);
	public readonly bool IntersectsWith(in Circle c)
	{
		float r = Radius + c.Radius;
		return Center.DistanceSquaredTo(c.Center) <= r * r;
	}
	public readonly bool IntersectsWith(in Rect r) => r.IntersectsWith(this);
	public readonly bool IntersectsWith(in RotRect r) => r.IntersectsWith(this);
	public readonly bool IntersectsWith(in Segment s) => s.DistanceSquaredTo(Center) <= Radius * Radius;

	/// <summary>The gap between this circle's edge and the point (0 inside).</summary>
	public readonly float DistanceTo(in Vector2 p) => MathF.Max(0f, Center.DistanceTo(p) - Radius);
	public readonly float Distance(in Vector2 p) => DistanceTo(p);
	/// <summary>The gap between the two circles' edges (0 if they overlap).</summary>
	public readonly float DistanceTo(in Circle c) => MathF.Max(0f, Center.DistanceTo(c.Center) - Radius - c.Radius);

	/// <summary>The nearest point of the circle (inside or on it) to the given point.</summary>
	public readonly Vector2 ClampPoint(in Vector2 p)
	{
		float d = Center.DistanceTo(p);
		if (d <= Radius)
			return p;
		return Center + (p - Center) * (Radius / d);
	}
	/// <summary>The point on the perimeter in the given direction from the center.</summary>
	public readonly Vector2 FindPointAtDirection(Direction direction) => Center + Vector2.FromAngle(direction.Radians) * Radius;
	public readonly Vector2 FindPointAtDirection(Angle angle) => Center + Vector2.FromAngle(angle.Radians) * Radius;

	/// <summary>The two points where the perimeters cross, or null if they don't.</summary>
	public readonly Segment? FindPerimeterIntersection(in Circle other)
	{
		float d = Center.DistanceTo(other.Center);
		if (d == 0f || d > Radius + other.Radius || d < MathF.Abs(Radius - other.Radius))
			return null;
		float a = (Radius * Radius - other.Radius * other.Radius + d * d) / (2f * d);
		float h = MathF.Sqrt(MathF.Max(0f, Radius * Radius - a * a));
		Vector2 dir = (other.Center - Center) / d;
		Vector2 mid = Center + dir * a;
		Vector2 perp = new Vector2(-dir.Y, dir.X) * h;
		return new Segment(mid + perp, mid - perp);
	}

	public static Circle Lerp(in Circle a, in Circle b, float t) => new Circle(Vector2.Lerp(a.Center, b.Center, t), Mathx.Lerp(a.Radius, b.Radius, t));

	/// <summary>The smallest circle holding both circles.</summary>
	public static Circle BoundCircles(in Circle a, in Circle b)
	{
		float d = a.Center.DistanceTo(b.Center);
		if (d + b.Radius <= a.Radius) return a;
		if (d + a.Radius <= b.Radius) return b;
		float r = (d + a.Radius + b.Radius) / 2f;
		Vector2 center = a.Center + (b.Center - a.Center) * ((r - a.Radius) / d);
		return new Circle(center, r);
	}

	/// <summary>The smallest circle holding every point (Welzl's incremental construction), grown by <paramref name="epsilon"/>.</summary>
	public static Circle BoundPoints(IEnumerable<Vector2> points, float epsilon = 0f)
	{
		var pts = points as IList<Vector2> ?? points.ToList();
		if (pts.Count == 0)
			return Zero;
		Circle c = new Circle(pts[0], 0f);
		for (int i = 1; i < pts.Count; i++)
		{
			if (c.ContainsLoose(pts[i]))
				continue;
			c = new Circle(pts[i], 0f);
			for (int j = 0; j < i; j++)
			{
				if (c.ContainsLoose(pts[j]))
					continue;
				c = FromDiameter(pts[i], pts[j]);
				for (int k = 0; k < j; k++)
					if (!c.ContainsLoose(pts[k]))
						c = FromThreePoints(pts[i], pts[j], pts[k]);
			}
		}
		return c.Inflate(epsilon);
	}

	readonly bool ContainsLoose(in Vector2 p) => Center.DistanceTo(p) <= Radius * (1f + 1e-5f) + 1e-5f;

	static Circle FromDiameter(in Vector2 a, in Vector2 b) => new Circle((a + b) / 2f, a.DistanceTo(b) / 2f);

	static Circle FromThreePoints(in Vector2 a, in Vector2 b, in Vector2 c)
	{
		float d = 2f * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
		if (MathF.Abs(d) < 1e-12f)
		{
			// Collinear: the circle on the two farthest-apart points.
			var ab = FromDiameter(a, b);
			var ac = FromDiameter(a, c);
			var bc = FromDiameter(b, c);
			return ab.Radius >= ac.Radius ? (ab.Radius >= bc.Radius ? ab : bc) : (ac.Radius >= bc.Radius ? ac : bc);
		}
		float a2 = a.LengthSquared, b2 = b.LengthSquared, c2 = c.LengthSquared;
		var center = new Vector2((a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d, (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d);
		return new Circle(center, center.DistanceTo(a));
	}

	public readonly Circle Transform(in Vector2 translation, float rotation, float scale)
		=> new Circle(ShapeMath.TransformPoint(Center, translation, rotation, scale), Radius * scale);
	public readonly Circle InverseTransform(in Vector2 translation, float rotation, float scale)
		=> new Circle(ShapeMath.InverseTransformPoint(Center, translation, rotation, scale), Radius / scale);
	readonly IShape IShape.Transform(in Vector2 translation, float rotation, float scale) => Transform(translation, rotation, scale);
	readonly IShape IShape.InverseTransform(in Vector2 translation, float rotation, float scale) => InverseTransform(translation, rotation, scale);
	readonly bool IShapeMethods<IBounded2DShape>.IntersectsWith(in IBounded2DShape other) => ShapeMath.Intersects(this, other);
	readonly bool IShapeMethods<IBounded2DShape>.Contains(in IBounded2DShape other) => ShapeMath.Contains(this, other);

	public static bool operator ==(Circle a, Circle b) => a.Equals(b);
	public static bool operator !=(Circle a, Circle b) => !a.Equals(b);

	public readonly bool Equals(Circle o) => Center == o.Center && Radius == o.Radius;
	public override readonly bool Equals(object? obj) => obj is Circle c && Equals(c);
	public override readonly int GetHashCode() => HashMix.Combine(Center, Radius);
	/// <summary>Orders by radius, then center.</summary>
	public readonly int CompareTo(Circle other)
	{
		int c = Radius.CompareTo(other.Radius);
		return c != 0 ? c : Center.CompareTo(other.Center);
	}
	public override readonly string ToString() => string.Format(CultureInfo.InvariantCulture, "(Center:{0} Radius:{1})", Center, Radius);
}
