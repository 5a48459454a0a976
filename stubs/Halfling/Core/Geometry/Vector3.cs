// Stand-in for the missing Halfling engine: the 3D and 4D vectors (Vector3, Vector4, IntVector3, IntVector4).
using System.Globalization;

namespace Halfling.Geometry;

public struct Vector3 : IEquatable<Vector3>
{
	public float X;
	public float Y;
	public float Z;

	public static Vector3 Zero;
	public static readonly Vector3 One = new Vector3(1f, 1f, 1f);

	public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
	public Vector3(in Vector2 xy, float z) { X = xy.X; Y = xy.Y; Z = z; }

	public Vector2 XY
	{
		readonly get => new Vector2(X, Y);
		set { X = value.X; Y = value.Y; }
	}
	public readonly float Length => MathF.Sqrt(X * X + Y * Y + Z * Z);
	public readonly float LengthSquared => X * X + Y * Y + Z * Z;

	public readonly Vector3 Normalize()
	{
		float len = Length;
		return len > 0f ? new Vector3(X / len, Y / len, Z / len) : Zero;
	}
	public readonly float Dot(in Vector3 o) => X * o.X + Y * o.Y + Z * o.Z;
	public readonly Vector3 Cross(in Vector3 o) => new Vector3(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
	public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathx.Clamp01(t);

	public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
	public static Vector3 operator *(Vector3 a, Vector3 b) => new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
	public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
	public static Vector3 operator *(float s, Vector3 a) => new Vector3(a.X * s, a.Y * s, a.Z * s);
	public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
	public static Vector3 operator /(Vector3 a, Vector3 b) => new Vector3(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
	public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
	public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

	public static implicit operator System.Numerics.Vector3(Vector3 v) => new System.Numerics.Vector3(v.X, v.Y, v.Z);
	public static implicit operator Vector3(System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

	public readonly bool Equals(Vector3 o) => X == o.X && Y == o.Y && Z == o.Z;
	public override readonly bool Equals(object? obj) => obj is Vector3 v && Equals(v);
	public override readonly int GetHashCode() => HashMix.Combine(X, Y, Z);
	public override readonly string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
}

public struct Vector4 : IEquatable<Vector4>
{
	public float X;
	public float Y;
	public float Z;
	public float W;

	public static Vector4 Zero;
	public static readonly Vector4 One = new Vector4(1f, 1f, 1f, 1f);

	public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
	public Vector4(in Vector2 xy, float z, float w) { X = xy.X; Y = xy.Y; Z = z; W = w; }
	public Vector4(in Vector2 xy, in Vector2 zw) { X = xy.X; Y = xy.Y; Z = zw.X; W = zw.Y; }
	public Vector4(in Vector3 xyz, float w) { X = xyz.X; Y = xyz.Y; Z = xyz.Z; W = w; }

	public Vector2 XY
	{
		readonly get => new Vector2(X, Y);
		set { X = value.X; Y = value.Y; }
	}
	public readonly Vector2 ZW => new Vector2(Z, W);
	public readonly Vector3 XYZ => new Vector3(X, Y, Z);

	public static Vector4 operator +(Vector4 a, Vector4 b) => new Vector4(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
	public static Vector4 operator -(Vector4 a, Vector4 b) => new Vector4(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
	public static Vector4 operator *(Vector4 a, float s) => new Vector4(a.X * s, a.Y * s, a.Z * s, a.W * s);
	public static bool operator ==(Vector4 a, Vector4 b) => a.Equals(b);
	public static bool operator !=(Vector4 a, Vector4 b) => !a.Equals(b);

	public readonly bool Equals(Vector4 o) => X == o.X && Y == o.Y && Z == o.Z && W == o.W;
	public override readonly bool Equals(object? obj) => obj is Vector4 v && Equals(v);
	public override readonly int GetHashCode() => HashMix.Combine(X, Y, Z, W);
	public override readonly string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", X, Y, Z, W);
}

public struct IntVector3 : IEquatable<IntVector3>
{
	public int X;
	public int Y;
	public int Z;

	public IntVector3(int x, int y, int z) { X = x; Y = y; Z = z; }

	public static IntVector3 operator +(IntVector3 a, IntVector3 b) => new IntVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static IntVector3 operator -(IntVector3 a, IntVector3 b) => new IntVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static bool operator ==(IntVector3 a, IntVector3 b) => a.Equals(b);
	public static bool operator !=(IntVector3 a, IntVector3 b) => !a.Equals(b);

	public readonly bool Equals(IntVector3 o) => X == o.X && Y == o.Y && Z == o.Z;
	public override readonly bool Equals(object? obj) => obj is IntVector3 v && Equals(v);
	public override readonly int GetHashCode() => HashMix.Combine(X, Y, Z);
	public override readonly string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
}

public struct IntVector4 : IEquatable<IntVector4>
{
	public int X;
	public int Y;
	public int Z;
	public int W;

	public IntVector4(int x, int y, int z, int w) { X = x; Y = y; Z = z; W = w; }

	public static bool operator ==(IntVector4 a, IntVector4 b) => a.Equals(b);
	public static bool operator !=(IntVector4 a, IntVector4 b) => !a.Equals(b);

	public readonly bool Equals(IntVector4 o) => X == o.X && Y == o.Y && Z == o.Z && W == o.W;
	public override readonly bool Equals(object? obj) => obj is IntVector4 v && Equals(v);
	public override readonly int GetHashCode() => HashMix.Combine(X, Y, Z, W);
	public override readonly string ToString() => "(" + X + ", " + Y + ", " + Z + ", " + W + ")";
}
