// Stand-in for the missing Halfling engine: Angle (a signed turn in radians) and Direction (a heading that wraps around).
using System.Globalization;

namespace Halfling.Geometry;

/// <summary>A signed amount of turning, in radians; not wrapped.</summary>
public readonly struct Angle : IEquatable<Angle>, IComparable<Angle>
{
	public readonly float Radians;

	public Angle(float radians) { Radians = radians; }

	public static readonly Angle Zero = new Angle(0f);
	public static readonly Angle Ninety = new Angle(MathF.PI / 2f);
	public static readonly Angle OneEighty = new Angle(MathF.PI);
	public static readonly Angle HalfTurn = new Angle(MathF.PI);
	public static readonly Angle ThreeSixty = new Angle(MathF.PI * 2f);

	public float Degrees => Radians * (180f / MathF.PI);
	public Angle Abs => new Angle(MathF.Abs(Radians));

	public static Angle FromDegrees(float degrees) => new Angle(degrees * (MathF.PI / 180f));
	public static Angle Lerp(Angle a, Angle b, float t) => new Angle(a.Radians + (b.Radians - a.Radians) * Mathx.Clamp01(t));
	public static Angle Min(Angle a, Angle b) => a.Radians <= b.Radians ? a : b;
	public static Angle Max(Angle a, Angle b) => a.Radians >= b.Radians ? a : b;
	/// <summary>The heading halfway between two headings, along the shorter way round.</summary>
	public static Direction AverageOf(Direction a, Direction b) => a + (float)a.AngleTo(b) / 2f;

	public static Angle operator +(Angle a, Angle b) => new Angle(a.Radians + b.Radians);
	public static Angle operator -(Angle a, Angle b) => new Angle(a.Radians - b.Radians);
	public static Angle operator +(Angle a, float b) => new Angle(a.Radians + b);
	public static Angle operator -(Angle a, float b) => new Angle(a.Radians - b);
	public static Angle operator -(Angle a) => new Angle(-a.Radians);
	public static Angle operator *(Angle a, float s) => new Angle(a.Radians * s);
	public static Angle operator *(float s, Angle a) => new Angle(a.Radians * s);
	public static Angle operator /(Angle a, float s) => new Angle(a.Radians / s);
	public static float operator /(Angle a, Angle b) => a.Radians / b.Radians;
	public static Angle operator %(Angle a, Angle b) => new Angle(a.Radians % b.Radians);
	public static bool operator ==(Angle a, Angle b) => a.Radians == b.Radians;
	public static bool operator !=(Angle a, Angle b) => a.Radians != b.Radians;
	public static bool operator <(Angle a, Angle b) => a.Radians < b.Radians;
	public static bool operator >(Angle a, Angle b) => a.Radians > b.Radians;
	public static bool operator <=(Angle a, Angle b) => a.Radians <= b.Radians;
	public static bool operator >=(Angle a, Angle b) => a.Radians >= b.Radians;

	public static implicit operator float(Angle a) => a.Radians;
	public static explicit operator Angle(float radians) => new Angle(radians);
	public static explicit operator Angle(double radians) => new Angle((float)radians);
	public static implicit operator Direction(Angle a) => new Direction(a.Radians);

	public bool Equals(Angle other) => Radians == other.Radians;
	public override bool Equals(object? obj) => obj is Angle a && Equals(a);
	public override int GetHashCode() => Radians.GetHashCode();
	public int CompareTo(Angle other) => Radians.CompareTo(other.Radians);
	public override string ToString() => Degrees.ToString("0.##", CultureInfo.InvariantCulture) + "°";
}

/// <summary>
/// A heading in radians, kept wrapped to (-π, π]. 0 points right (+X), π/2 down (+Y, screen convention).
/// Adding or subtracting turns wraps around; the difference of two headings is the signed turn between them.
/// </summary>
public readonly struct Direction : IEquatable<Direction>, IComparable<Direction>
{
	const float TwoPi = MathF.PI * 2f;

	public readonly float Radians;

	public Direction(float radians) { Radians = Wrap(radians); }

	public static readonly Direction Zero = new Direction(0f);
	public static readonly Direction Right = new Direction(0f);
	public static readonly Direction DownRight = new Direction(MathF.PI / 4f);
	public static readonly Direction Down = new Direction(MathF.PI / 2f);
	public static readonly Direction DownLeft = new Direction(MathF.PI * 3f / 4f);
	public static readonly Direction Left = new Direction(MathF.PI);
	public static readonly Direction UpLeft = new Direction(-MathF.PI * 3f / 4f);
	public static readonly Direction Up = new Direction(-MathF.PI / 2f);
	public static readonly Direction UpRight = new Direction(-MathF.PI / 4f);

	/// <summary>Wraps radians into (-π, π].</summary>
	public static float Wrap(float radians)
	{
		if (radians > -MathF.PI && radians <= MathF.PI)
			return radians;
		if (float.IsNaN(radians) || float.IsInfinity(radians))
			return radians;
		float r = radians % TwoPi;
		if (r <= -MathF.PI) r += TwoPi;
		else if (r > MathF.PI) r -= TwoPi;
		return r;
	}

	public float Degrees => Radians * (180f / MathF.PI);
	public Vector2 Vector => Vector2.FromAngle(Radians);
	public Vector2 ToVector2() => Vector2.FromAngle(Radians);
	public Direction Opposite => new Direction(Radians + MathF.PI);

	public static Direction FromDegrees(float degrees) => new Direction(degrees * (MathF.PI / 180f));

	/// <summary>The signed shortest turn from this heading to <paramref name="other"/>, in (-π, π].</summary>
	public Angle AngleTo(Direction other) => new Angle(Wrap(other.Radians - Radians));
	/// <summary>The turn from this heading to <paramref name="other"/> going the positive way, in [0, 2π).</summary>
	public Angle PositiveAngleTo(Direction other)
	{
		float d = Wrap(other.Radians - Radians);
		return new Angle(d < 0f ? d + TwoPi : d);
	}
	/// <summary>The way of the shortest turn to <paramref name="other"/>: 1 positive, -1 negative, 0 for the same heading.</summary>
	public float AngularSignTo(Direction other) => MathF.Sign(Wrap(other.Radians - Radians));
	/// <summary>The unsigned shortest turn between the two headings, in [0, π].</summary>
	public Angle AngularDistanceTo(Direction other) => new Angle(MathF.Abs(Wrap(other.Radians - Radians)));
	/// <summary>Turns toward <paramref name="target"/> by at most <paramref name="maxTurn"/> radians, without overshooting.</summary>
	public Direction RotateToward(Direction target, float maxTurn)
	{
		float d = Wrap(target.Radians - Radians);
		if (MathF.Abs(d) <= maxTurn)
			return target;
		return new Direction(Radians + MathF.Sign(d) * maxTurn);
	}
	public Direction RotateToward(Direction target, Angle maxTurn) => RotateToward(target, maxTurn.Radians);
	/// <summary>This heading if the arc holds it, else the arc's edge nearer to it.</summary>
	public Direction Clamp(in Arc arc)
	{
		if (arc.Contains(this))
			return this;
		return AngularDistanceTo(arc.NearEdge).Radians <= AngularDistanceTo(arc.FarEdge).Radians ? arc.NearEdge : arc.FarEdge;
	}

	/// <summary>Turns from a to b along the shorter way round.</summary>
	public static Direction Lerp(Direction a, Direction b, float t) => UnclampedLerp(a, b, Mathx.Clamp01(t));
	public static Direction UnclampedLerp(Direction a, Direction b, float t) => new Direction(a.Radians + Wrap(b.Radians - a.Radians) * t);
	public static Direction EaseIn(Direction a, Direction b, float t) => UnclampedLerp(a, b, Mathx.EaseIn(Mathx.Clamp01(t)));
	public static Direction EaseOut(Direction a, Direction b, float t) => UnclampedLerp(a, b, Mathx.EaseOut(Mathx.Clamp01(t)));
	public static Direction EaseInOut(Direction a, Direction b, float t) => UnclampedLerp(a, b, Mathx.EaseInOut(Mathx.Clamp01(t)));

	public static Direction operator +(Direction a, Direction b) => new Direction(a.Radians + b.Radians);
	public static Direction operator -(Direction a, Direction b) => new Direction(a.Radians - b.Radians);
	public static Direction operator +(Direction a, Angle b) => new Direction(a.Radians + b.Radians);
	public static Direction operator -(Direction a, Angle b) => new Direction(a.Radians - b.Radians);
	public static Direction operator +(Angle a, Direction b) => new Direction(a.Radians + b.Radians);
	public static Direction operator +(Direction a, float b) => new Direction(a.Radians + b);
	public static Direction operator -(Direction a, float b) => new Direction(a.Radians - b);
	public static Direction operator +(float a, Direction b) => new Direction(a + b.Radians);
	public static Direction operator -(float a, Direction b) => new Direction(a - b.Radians);
	public static Direction operator -(Direction a) => new Direction(-a.Radians);
	public static Direction operator *(Direction a, float s) => new Direction(a.Radians * s);
	public static bool operator ==(Direction a, Direction b) => a.Radians == b.Radians;
	public static bool operator !=(Direction a, Direction b) => a.Radians != b.Radians;

	public static explicit operator float(Direction d) => d.Radians;
	public static explicit operator double(Direction d) => d.Radians;
	public static explicit operator Direction(float radians) => new Direction(radians);
	public static explicit operator Direction(double radians) => new Direction((float)radians);
	/// <summary>The heading as a turn from <see cref="Zero"/>, in (-π, π].</summary>
	public static implicit operator Angle(Direction d) => new Angle(d.Radians);

	public bool Equals(Direction other) => Radians == other.Radians;
	public override bool Equals(object? obj) => obj is Direction d && Equals(d);
	public override int GetHashCode() => Radians.GetHashCode();
	public int CompareTo(Direction other) => Radians.CompareTo(other.Radians);
	public override string ToString() => Degrees.ToString("0.##", CultureInfo.InvariantCulture) + "°";
}
