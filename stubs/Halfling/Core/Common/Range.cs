// Stand-in for the missing Halfling engine: Range<T>, a Min..Max pair with interpolation for numeric kinds.
using Halfling.Geometry;
using Halfling.Timing;

namespace Halfling;

/// <summary>A Min..Max pair. Lerp, InverseLerp and Clamp work for the numeric kinds (int, float, double, Time, Angle).</summary>
public struct Range<T> : IEquatable<Range<T>>
{
	public T Min;
	public T Max;

	public Range(T min, T max) { Min = min; Max = max; }
	public Range(T value) { Min = value; Max = value; }

	/// <summary>True if Min and Max differ.</summary>
	public readonly bool IsRanged => !EqualityComparer<T>.Default.Equals(Min, Max);

	public readonly T Lerp(float t) => RangeMath.FromDouble<T>(Mathx.Lerp(RangeMath.ToDouble(Min), RangeMath.ToDouble(Max), (double)t));
	public readonly T UnclampedLerp(float t) => RangeMath.FromDouble<T>(Mathx.UnclampedLerp(RangeMath.ToDouble(Min), RangeMath.ToDouble(Max), t));
	public readonly float InverseLerp(T value) => (float)Mathx.InverseLerp(RangeMath.ToDouble(Min), RangeMath.ToDouble(Max), RangeMath.ToDouble(value));
	public readonly T Clamp(T value) => RangeMath.FromDouble<T>(Mathx.Clamp(RangeMath.ToDouble(value), Math.Min(RangeMath.ToDouble(Min), RangeMath.ToDouble(Max)), Math.Max(RangeMath.ToDouble(Min), RangeMath.ToDouble(Max))));
	public readonly bool Contains(T value)
	{
		double v = RangeMath.ToDouble(value);
		return v >= RangeMath.ToDouble(Min) && v <= RangeMath.ToDouble(Max);
	}
	public readonly T Size => RangeMath.FromDouble<T>(RangeMath.ToDouble(Max) - RangeMath.ToDouble(Min));

	public static implicit operator Range<T>(T value) => new Range<T>(value, value);

	public static bool operator ==(Range<T> a, Range<T> b) => a.Equals(b);
	public static bool operator !=(Range<T> a, Range<T> b) => !a.Equals(b);
	public readonly bool Equals(Range<T> other) => EqualityComparer<T>.Default.Equals(Min, other.Min) && EqualityComparer<T>.Default.Equals(Max, other.Max);
	public override readonly bool Equals(object? obj) => obj is Range<T> r && Equals(r);
	public override readonly int GetHashCode() => HashMix.Combine(Min, Max);
	public override readonly string ToString() => IsRanged ? Min + "-" + Max : Min + "";
}

/// <summary>Numeric conversions behind Range&lt;T&gt; and Interpolated&lt;T&gt;.</summary>
internal static class RangeMath
{
	public static double ToDouble<T>(T value) => value switch
	{
		float f => f,
		double d => d,
		int i => i,
		long l => l,
		uint u => u,
		ulong ul => ul,
		short s => s,
		byte b => b,
		Time t => (double)t,
		Angle a => a.Radians,
		Direction d => d.Radians,
		IConvertible c => c.ToDouble(System.Globalization.CultureInfo.InvariantCulture),
		_ => throw new InvalidOperationException("Range of " + typeof(T).Name + " has no numeric value."),
	};

	public static T FromDouble<T>(double value)
	{
		object o = typeof(T) == typeof(float) ? (float)value
			: typeof(T) == typeof(double) ? value
			: typeof(T) == typeof(int) ? (int)Math.Round(value)
			: typeof(T) == typeof(long) ? (long)Math.Round(value)
			: typeof(T) == typeof(uint) ? (uint)Math.Round(value)
			: typeof(T) == typeof(ulong) ? (ulong)Math.Round(value)
			: typeof(T) == typeof(short) ? (short)Math.Round(value)
			: typeof(T) == typeof(byte) ? (byte)Math.Round(value)
			: typeof(T) == typeof(Time) ? new Time(value)
			: typeof(T) == typeof(Angle) ? new Angle((float)value)
			: typeof(T) == typeof(Direction) ? new Direction((float)value)
			: throw new InvalidOperationException("Range of " + typeof(T).Name + " has no numeric value.");
		return (T)o;
	}
}
