// Stand-in for the missing Halfling engine: the physics shapes (circle and convex polygon) with their ray casts, point tests, boxes and mass.
using Halfling.Physics2D.Common;
using NVector2 = System.Numerics.Vector2;

namespace Halfling.Physics2D.Collision.Shapes;

/// <summary>Mass, center of mass and rotational inertia about the shape's origin.</summary>
public struct MassData
{
	public float Mass;
	public NVector2 Centroid;
	public float Inertia;
}

/// <summary>A shape in its body's local coordinates, with a density for its mass.</summary>
public abstract class Shape
{
	protected Shape(float density) => Density = density;

	public float Density { get; set; }
	public virtual int ChildCount => 1;

	public abstract bool TestPoint(ref Transform transform, ref NVector2 point);
	public abstract bool RayCast(out RayCastOutput output, ref RayCastInput input, ref Transform transform, int childIndex);
	public abstract void ComputeAABB(out AABB aabb, ref Transform transform, int childIndex);
	public abstract MassData ComputeMass();
}

public sealed class CircleShape : Shape
{
	public CircleShape(float radius, float density)
		: base(density)
	{
		Radius = radius;
	}

	public float Radius { get; set; }
	/// <summary>The center in the body's coordinates.</summary>
	public NVector2 Position { get; set; }

	public override bool TestPoint(ref Transform transform, ref NVector2 point)
	{
		NVector2 center = transform.Apply(Position);
		return NVector2.DistanceSquared(point, center) <= Radius * Radius;
	}

	public override bool RayCast(out RayCastOutput output, ref RayCastInput input, ref Transform transform, int childIndex)
	{
		output = default;
		NVector2 center = transform.Apply(Position);
		float r = Radius + input.Radius;
		NVector2 s = input.Point1 - center;
		float b = NVector2.Dot(s, s) - r * r;
		NVector2 d = input.Point2 - input.Point1;
		float c = NVector2.Dot(s, d);
		float rr = NVector2.Dot(d, d);
		float sigma = c * c - rr * b;
		if (sigma < 0f || rr < 1e-12f)
			return false;
		float a = -(c + MathF.Sqrt(sigma));
		if (a < 0f || a > input.MaxFraction * rr)
			return false;
		a /= rr;
		output.Fraction = a;
		NVector2 n = s + a * d;
		output.Normal = n.LengthSquared() > 0f ? NVector2.Normalize(n) : NVector2.Zero;
		return true;
	}

	public override void ComputeAABB(out AABB aabb, ref Transform transform, int childIndex)
	{
		NVector2 p = transform.Apply(Position);
		aabb = new AABB(new NVector2(p.X - Radius, p.Y - Radius), new NVector2(p.X + Radius, p.Y + Radius));
	}

	public override MassData ComputeMass()
	{
		float mass = Density * MathF.PI * Radius * Radius;
		return new MassData
		{
			Mass = mass,
			Centroid = Position,
			Inertia = mass * (0.5f * Radius * Radius + NVector2.Dot(Position, Position)),
		};
	}
}

/// <summary>A convex polygon; its corners are put in counter-clockwise order (by signed area) when it is made.</summary>
public sealed class PolygonShape : Shape
{
	private readonly NVector2[] _normals;

	public PolygonShape(Vertices vertices, float density)
		: base(density)
	{
		if (vertices == null)
			throw new ArgumentNullException(nameof(vertices));
		if (vertices.Count < 3)
			throw new ArgumentException("A polygon needs at least 3 corners.", nameof(vertices));
		Vertices = new Vertices(vertices);
		if (Vertices.GetSignedArea() < 0f)
			Vertices.Reverse();
		_normals = new NVector2[Vertices.Count];
		for (int i = 0; i < Vertices.Count; i++)
		{
			NVector2 e = Vertices[(i + 1) % Vertices.Count] - Vertices[i];
			var n = new NVector2(e.Y, -e.X);
			_normals[i] = n.LengthSquared() > 0f ? NVector2.Normalize(n) : NVector2.Zero;
		}
	}

	public Vertices Vertices { get; }
	public IReadOnlyList<NVector2> Normals => _normals;

	public override bool TestPoint(ref Transform transform, ref NVector2 point)
	{
		NVector2 local = transform.ApplyInverse(point);
		for (int i = 0; i < Vertices.Count; i++)
			if (NVector2.Dot(_normals[i], local - Vertices[i]) > 0f)
				return false;
		return true;
	}

	public override bool RayCast(out RayCastOutput output, ref RayCastInput input, ref Transform transform, int childIndex)
	{
		output = default;
		NVector2 p1 = transform.ApplyInverse(input.Point1);
		NVector2 p2 = transform.ApplyInverse(input.Point2);
		NVector2 d = p2 - p1;
		float lower = 0f, upper = input.MaxFraction;
		int index = -1;
		for (int i = 0; i < Vertices.Count; i++)
		{
			// The ray is inside edge i's half-plane where numerator >= denominator * t.
			float numerator = NVector2.Dot(_normals[i], Vertices[i] - p1) + input.Radius;
			float denominator = NVector2.Dot(_normals[i], d);
			if (denominator == 0f)
			{
				if (numerator < 0f)
					return false;
			}
			else if (denominator < 0f && numerator < lower * denominator)
			{
				lower = numerator / denominator;
				index = i;
			}
			else if (denominator > 0f && numerator < upper * denominator)
			{
				upper = numerator / denominator;
			}
			if (upper < lower)
				return false;
		}
		if (index < 0)
			return false;
		output.Fraction = lower;
		output.Normal = transform.Rotate(_normals[index]);
		return true;
	}

	public override void ComputeAABB(out AABB aabb, ref Transform transform, int childIndex)
	{
		NVector2 min = transform.Apply(Vertices[0]), max = min;
		for (int i = 1; i < Vertices.Count; i++)
		{
			NVector2 v = transform.Apply(Vertices[i]);
			min = NVector2.Min(min, v);
			max = NVector2.Max(max, v);
		}
		aabb = new AABB(min, max);
	}

	public override MassData ComputeMass()
	{
		// Sum over the triangles (reference, v[i], v[i+1]), the reference being the first corner.
		NVector2 reference = Vertices[0];
		float area = 0f, inertia = 0f;
		NVector2 center = NVector2.Zero;
		for (int i = 0; i < Vertices.Count; i++)
		{
			NVector2 e1 = Vertices[i] - reference;
			NVector2 e2 = Vertices[(i + 1) % Vertices.Count] - reference;
			float cross = e1.X * e2.Y - e1.Y * e2.X;
			float triArea = 0.5f * cross;
			area += triArea;
			center += triArea * (e1 + e2) / 3f;
			float intx2 = e1.X * e1.X + e2.X * e1.X + e2.X * e2.X;
			float inty2 = e1.Y * e1.Y + e2.Y * e1.Y + e2.Y * e2.Y;
			inertia += 0.25f / 3f * cross * (intx2 + inty2);
		}
		var data = new MassData { Mass = Density * area };
		if (area <= 0f)
		{
			data.Centroid = reference;
			return data;
		}
		center /= area;
		data.Centroid = center + reference;
		// Inertia about the reference, moved to the centroid, then to the origin.
		float inertiaAboutCentroid = Density * inertia - data.Mass * NVector2.Dot(center, center);
		data.Inertia = inertiaAboutCentroid + data.Mass * NVector2.Dot(data.Centroid, data.Centroid);
		return data;
	}
}
