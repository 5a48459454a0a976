// Stand-in for the missing Halfling engine: physics Transform (position and rotation) and Vertices.
using NVector2 = System.Numerics.Vector2;

namespace Halfling.Physics2D.Common;

/// <summary>A position and a rotation (kept as its cosine and sine).</summary>
public struct Transform
{
	public NVector2 p;
	public float Cos;
	public float Sin;

	public Transform(NVector2 position, float angle)
	{
		p = position;
		Cos = MathF.Cos(angle);
		Sin = MathF.Sin(angle);
	}

	public static Transform Identity => new(NVector2.Zero, 0f);

	public float Angle => MathF.Atan2(Sin, Cos);

	/// <summary>A local point in the world.</summary>
	public readonly NVector2 Apply(NVector2 v) => new(Cos * v.X - Sin * v.Y + p.X, Sin * v.X + Cos * v.Y + p.Y);

	/// <summary>A world point in local coordinates.</summary>
	public readonly NVector2 ApplyInverse(NVector2 v)
	{
		float x = v.X - p.X, y = v.Y - p.Y;
		return new(Cos * x + Sin * y, -Sin * x + Cos * y);
	}

	public readonly NVector2 Rotate(NVector2 v) => new(Cos * v.X - Sin * v.Y, Sin * v.X + Cos * v.Y);
	public readonly NVector2 RotateInverse(NVector2 v) => new(Cos * v.X + Sin * v.Y, -Sin * v.X + Cos * v.Y);
}

/// <summary>The corners of a polygon, in order.</summary>
public class Vertices : List<NVector2>
{
	public Vertices()
	{
	}

	public Vertices(IEnumerable<NVector2> vertices)
		: base(vertices)
	{
	}

	/// <summary>Twice the signed area (positive when counter-clockwise in a y-up frame).</summary>
	public float GetSignedArea()
	{
		float a = 0f;
		for (int i = 0; i < Count; i++)
		{
			NVector2 p1 = this[i], p2 = this[(i + 1) % Count];
			a += p1.X * p2.Y - p2.X * p1.Y;
		}
		return a / 2f;
	}
}
