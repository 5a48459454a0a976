// Stand-in for the missing Halfling engine: the 2D float vector Vector2.
using System.Globalization;

namespace Halfling.Geometry;

/// <summary>A 2D vector of floats (screen convention: X right, Y down; angle 0 points right, +π/2 down).</summary>
public partial struct Vector2 : IEquatable<Vector2>, IComparable<Vector2>
{
	public float X;
	public float Y;

	/// <summary>A field (not a property) so that callers can pass it by ref.</summary>
	public static Vector2 Zero;
	public static readonly Vector2 One = new Vector2(1f, 1f);
	public static readonly Vector2 NaN = new Vector2(float.NaN, float.NaN);

	public Vector2(float x, float y) { X = x; Y = y; }
	public Vector2(float value) { X = value; Y = value; }
	public Vector2(System.Numerics.Vector2 v) { X = v.X; Y = v.Y; }

	public readonly float Length => MathF.Sqrt(X * X + Y * Y);
	public readonly float LengthSquared => X * X + Y * Y;
	/// <summary>The direction this vector points in.</summary>
	public readonly Direction Direction => new Direction(MathF.Atan2(Y, X));
	public readonly bool IsZero => X == 0f && Y == 0f;
	public readonly bool IsNaN => float.IsNaN(X) || float.IsNaN(Y);
	public readonly Vector2 Abs => new Vector2(MathF.Abs(X), MathF.Abs(Y));
	public readonly Vector2 Floor => new Vector2(MathF.Floor(X), MathF.Floor(Y));
	public readonly Vector2 Ceiling => new Vector2(MathF.Ceiling(X), MathF.Ceiling(Y));
	public readonly Vector2 Round => new Vector2(MathF.Round(X), MathF.Round(Y));
	public readonly Vector2 Sign => new Vector2(MathF.Sign(X), MathF.Sign(Y));

	public static Vector2 FromAngle(float radians) => new Vector2(MathF.Cos(radians), MathF.Sin(radians));
	public static Vector2 FromAngle(Direction direction) => FromAngle((float)direction);
	public static Vector2 FromAngle(float radians, float length) => FromAngle(radians) * length;
	public static Vector2 FromAngle(Direction direction, float length) => FromAngle((float)direction) * length;

	/// <summary>This vector scaled to length 1 (zero stays zero).</summary>
	public readonly Vector2 Normalize()
	{
		float len = Length;
		return len > 0f ? new Vector2(X / len, Y / len) : Zero;
	}
	public readonly Vector2 Normalize(float length) => Normalize() * length;

	public readonly float Dot(Vector2 other) => X * other.X + Y * other.Y;
	public readonly float Dot(ref Vector2 other) => X * other.X + Y * other.Y;
	public static float Dot(Vector2 a, Vector2 b) => a.X * b.X + a.Y * b.Y;
	public static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

	public readonly float DistanceTo(in Vector2 other) => MathF.Sqrt(DistanceSquaredTo(other));
	/// <summary>The distance to the circle's edge; zero inside it.</summary>
	public readonly float DistanceTo(in Circle circle) => circle.DistanceTo(this);
	public readonly float DistanceSquaredTo(in Vector2 other)
	{
		float dx = other.X - X, dy = other.Y - Y;
		return dx * dx + dy * dy;
	}
	public readonly Direction DirectionTo(in Vector2 other) => new Direction(MathF.Atan2(other.Y - Y, other.X - X));

	/// <summary>The length of this vector's projection onto <paramref name="axis"/>.</summary>
	public readonly float ScalarProjectOnto(in Vector2 axis)
	{
		float len = axis.Length;
		return len > 0f ? Dot(axis) / len : 0f;
	}

	public readonly Vector2 RotateAroundOrigin(float radians)
	{
		float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
		return new Vector2(X * cos - Y * sin, X * sin + Y * cos);
	}
	public readonly Vector2 RotateAroundOrigin(Direction rotation) => RotateAroundOrigin((float)rotation);
	public readonly Vector2 RotateAroundOrigin(Angle rotation) => RotateAroundOrigin((float)rotation);
	public readonly Vector2 RotateAround(in Vector2 center, float radians) => (this - center).RotateAroundOrigin(radians) + center;
	public readonly Vector2 RotateAround(in Vector2 center, Direction rotation) => RotateAround(center, (float)rotation);
	public readonly Vector2 RotateAround(in Vector2 center, Angle rotation) => RotateAround(center, (float)rotation);
	/// <summary>Rotates by a whole number of quarter turns (positive: clockwise on screen, X toward Y).</summary>
	public readonly Vector2 Rotate90(int quarterTurns = 1)
	{
		switch (((quarterTurns % 4) + 4) % 4)
		{
			case 1: return new Vector2(-Y, X);
			case 2: return new Vector2(-X, -Y);
			case 3: return new Vector2(Y, -X);
			default: return this;
		}
	}
	public readonly Vector2 Rotate90Around(in Vector2 center, int quarterTurns) => (this - center).Rotate90(quarterTurns) + center;

	/// <summary>Moves toward <paramref name="target"/> by at most <paramref name="distance"/>.</summary>
	public readonly Vector2 TranslateToward(in Vector2 target, float distance)
	{
		Vector2 delta = target - this;
		float len = delta.Length;
		if (len <= distance || len == 0f)
			return target;
		return this + delta * (distance / len);
	}
	public readonly Vector2 MoveToward(in Vector2 target, float distance) => TranslateToward(target, distance);

	/// <summary>The point of the two that is closest to this one.</summary>
	public readonly Vector2 FindClosest(ref Vector2 a, ref Vector2 b) => DistanceSquaredTo(a) <= DistanceSquaredTo(b) ? a : b;

	public readonly Vector3 ToVector3(float z = 0f) => new Vector3(X, Y, z);
	public readonly Vector2 Clamp(in Vector2 min, in Vector2 max) => new Vector2(Mathx.Clamp(X, min.X, max.X), Mathx.Clamp(Y, min.Y, max.Y));
	public readonly Vector2 Multiply(in Vector2 other) => new Vector2(X * other.X, Y * other.Y);

	public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => UnclampedLerp(a, b, Mathx.Clamp01(t));
	public static Vector2 UnclampedLerp(Vector2 a, Vector2 b, float t) => new Vector2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
	public static Vector2 EaseIn(Vector2 a, Vector2 b, float t) => UnclampedLerp(a, b, Mathx.EaseIn(Mathx.Clamp01(t)));
	public static Vector2 EaseOut(Vector2 a, Vector2 b, float t) => UnclampedLerp(a, b, Mathx.EaseOut(Mathx.Clamp01(t)));
	public static Vector2 EaseInOut(Vector2 a, Vector2 b, float t) => UnclampedLerp(a, b, Mathx.EaseInOut(Mathx.Clamp01(t)));
	public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y));
	public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y));

	public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
	public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
	public static Vector2 operator -(Vector2 a) => new Vector2(-a.X, -a.Y);
	public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.X * b.X, a.Y * b.Y);
	public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.X * s, a.Y * s);
	public static Vector2 operator *(float s, Vector2 a) => new Vector2(a.X * s, a.Y * s);
	public static Vector2 operator /(Vector2 a, Vector2 b) => new Vector2(a.X / b.X, a.Y / b.Y);
	public static Vector2 operator /(Vector2 a, float s) => new Vector2(a.X / s, a.Y / s);
	public static Vector2 operator /(float s, Vector2 a) => new Vector2(s / a.X, s / a.Y);
	public static Vector2 operator %(Vector2 a, float s) => new Vector2(a.X % s, a.Y % s);
	public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
	public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

	public static explicit operator IntVector2(Vector2 v) => new IntVector2((int)v.X, (int)v.Y);
	public static implicit operator System.Numerics.Vector2(Vector2 v) => new System.Numerics.Vector2(v.X, v.Y);
	public static implicit operator Vector2(System.Numerics.Vector2 v) => new Vector2(v.X, v.Y);
	public static implicit operator Vector2((float X, float Y) t) => new Vector2(t.X, t.Y);

	public readonly void Deconstruct(out float x, out float y) { x = X; y = Y; }
	public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
	public readonly bool Equals(ref Vector2 other) => X == other.X && Y == other.Y;
	public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
	public override readonly int GetHashCode() => HashMix.Combine(X, Y);
	public readonly int CompareTo(Vector2 other)
	{
		int c = X.CompareTo(other.X);
		return c != 0 ? c : Y.CompareTo(other.Y);
	}
	public override readonly string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
	public readonly string ToString(string format) => "(" + X.ToString(format, CultureInfo.InvariantCulture) + ", " + Y.ToString(format, CultureInfo.InvariantCulture) + ")";
}
