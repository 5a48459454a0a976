// Stand-in for the missing Halfling engine: AABB boxes and ray-cast input and output.
using Halfling.Geometry;
using NVector2 = System.Numerics.Vector2;

namespace Halfling.Physics2D.Collision;

/// <summary>An axis-aligned box, from its lower (minimum) to its upper (maximum) corner.</summary>
public struct AABB
{
	public NVector2 LowerBound;
	public NVector2 UpperBound;

	public AABB(NVector2 lowerBound, NVector2 upperBound)
	{
		LowerBound = lowerBound;
		UpperBound = upperBound;
	}

	public readonly float Width => UpperBound.X - LowerBound.X;
	public readonly float Height => UpperBound.Y - LowerBound.Y;
	public readonly NVector2 Center => (LowerBound + UpperBound) / 2f;

	public readonly bool Overlaps(in AABB other) =>
		LowerBound.X <= other.UpperBound.X && other.LowerBound.X <= UpperBound.X &&
		LowerBound.Y <= other.UpperBound.Y && other.LowerBound.Y <= UpperBound.Y;

	public readonly bool Contains(NVector2 point) =>
		point.X >= LowerBound.X && point.X <= UpperBound.X && point.Y >= LowerBound.Y && point.Y <= UpperBound.Y;

	public static AABB Combine(in AABB a, in AABB b) => new(NVector2.Min(a.LowerBound, b.LowerBound), NVector2.Max(a.UpperBound, b.UpperBound));

	public static implicit operator AABB(Rect rect) => new(new NVector2(rect.Left, rect.Top), new NVector2(rect.Right, rect.Bottom));
	public static implicit operator Rect(AABB box) => Rect.FromEdges(box.LowerBound.X, box.LowerBound.Y, box.UpperBound.X, box.UpperBound.Y);
}

/// <summary>A ray (a swept circle when <see cref="Radius"/> is above zero) from Point1 toward Point2, as far as MaxFraction of that length.</summary>
public struct RayCastInput
{
	public NVector2 Point1;
	public NVector2 Point2;
	public float MaxFraction;
	public float Radius;
}

/// <summary>Where a ray hit: the fraction of Point1→Point2 and the surface normal there.</summary>
public struct RayCastOutput
{
	public float Fraction;
	public NVector2 Normal;
}
