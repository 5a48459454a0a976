// Stand-in for the missing Halfling engine: Mathx, the engine's math helpers (clamping, interpolation, wrapping, easing, rounding).
using Halfling.Geometry;
using Halfling.Timing;

namespace Halfling;

public static class Mathx
{
	public const float PI = MathF.PI;
	public const float TwoPi = MathF.PI * 2f;
	public const float HalfPi = MathF.PI / 2f;

	public static int Min(int a, int b) => a < b ? a : b;
	public static long Min(long a, long b) => a < b ? a : b;
	public static float Min(float a, float b) => MathF.Min(a, b);
	public static double Min(double a, double b) => Math.Min(a, b);
	public static Time Min(Time a, Time b) => a <= b ? a : b;
	public static Angle Min(Angle a, Angle b) => a.Radians <= b.Radians ? a : b;
	public static int Min(int a, int b, int c) => Min(Min(a, b), c);
	public static float Min(float a, float b, float c) => MathF.Min(MathF.Min(a, b), c);
	public static int Max(int a, int b) => a > b ? a : b;
	public static long Max(long a, long b) => a > b ? a : b;
	public static float Max(float a, float b) => MathF.Max(a, b);
	public static double Max(double a, double b) => Math.Max(a, b);
	public static Time Max(Time a, Time b) => a >= b ? a : b;
	public static int Max(int a, int b, int c) => Max(Max(a, b), c);
	public static float Max(float a, float b, float c) => MathF.Max(MathF.Max(a, b), c);

	public static int Abs(int a) => a < 0 ? -a : a;
	public static long Abs(long a) => a < 0 ? -a : a;
	public static float Abs(float a) => MathF.Abs(a);
	public static double Abs(double a) => Math.Abs(a);
	public static int Sign(int a) => Math.Sign(a);
	public static int Sign(long a) => Math.Sign(a);
	public static float Sign(float a) => MathF.Sign(a);
	public static double Sign(double a) => Math.Sign(a);
	public static float Sqrt(float a) => MathF.Sqrt(a);
	public static double Sqrt(double a) => Math.Sqrt(a);
	public static float Pow(float a, float b) => MathF.Pow(a, b);
	public static double Pow(double a, double b) => Math.Pow(a, b);
	public static float Atan2(float y, float x) => MathF.Atan2(y, x);
	public static void SinCos(float radians, out float sin, out float cos)
	{
		sin = MathF.Sin(radians);
		cos = MathF.Cos(radians);
	}

	public static float Floor(float a) => MathF.Floor(a);
	public static double Floor(double a) => Math.Floor(a);
	public static float Ceiling(float a) => MathF.Ceiling(a);
	public static float Ceiling(Time a) => MathF.Ceiling((float)a);
	public static double Ceiling(double a) => Math.Ceiling(a);
	public static float Round(float a) => MathF.Round(a);
	public static double Round(double a) => Math.Round(a);
	public static float Round(float a, int digits) => MathF.Round(a, digits);
	public static double Round(double a, int digits) => Math.Round(a, digits);
	public static Vector2 Round(Vector2 v) => new Vector2(MathF.Round(v.X), MathF.Round(v.Y));
	/// <summary>The largest multiple of <paramref name="multiple"/> not above the value.</summary>
	public static float MultipleFloor(float value, float multiple) => MathF.Floor(value / multiple) * multiple;
	public static int MultipleFloor(int value, int multiple) => (int)Math.Floor(value / (double)multiple) * multiple;
	/// <summary>The smallest multiple of <paramref name="multiple"/> not below the value.</summary>
	public static float MultipleCeiling(float value, float multiple) => MathF.Ceiling(value / multiple) * multiple;
	public static int MultipleCeiling(int value, int multiple) => (int)Math.Ceiling(value / (double)multiple) * multiple;
	/// <summary>The next representable value below.</summary>
	public static float BitDecrement(float x)
	{
		if (float.IsNaN(x) || float.IsNegativeInfinity(x)) return x;
		if (x == 0f) return -float.Epsilon;
		int bits = BitConverter.ToInt32(BitConverter.GetBytes(x), 0);
		bits += x > 0f ? -1 : 1;
		return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
	}
	public static double BitDecrement(double x)
	{
		if (double.IsNaN(x) || double.IsNegativeInfinity(x)) return x;
		if (x == 0.0) return -double.Epsilon;
		long bits = BitConverter.DoubleToInt64Bits(x);
		bits += x > 0.0 ? -1 : 1;
		return BitConverter.Int64BitsToDouble(bits);
	}

	public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
	public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
	public static ulong Clamp(ulong value, ulong min, ulong max) => value < min ? min : value > max ? max : value;
	public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
	public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
	public static Time Clamp(Time value, Time min, Time max) => value < min ? min : value > max ? max : value;
	public static int Clamp(int value, Range<int> range) => Clamp(value, range.Min, range.Max);
	public static float Clamp(float value, Range<float> range) => Clamp(value, range.Min, range.Max);
	public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
	public static double Clamp01(double value) => value < 0.0 ? 0.0 : value > 1.0 ? 1.0 : value;

	/// <summary>Wraps into [0, count).</summary>
	public static int Wrap(int value, int count)
	{
		int r = value % count;
		return r < 0 ? r + count : r;
	}
	/// <summary>Wraps into [min, max] (both inclusive).</summary>
	public static int Wrap(int value, int min, int max) => min + Wrap(value - min, max - min + 1);
	/// <summary>Wraps into [0, length).</summary>
	public static float Wrap(float value, float length)
	{
		float r = value % length;
		return r < 0f ? r + length : r;
	}
	/// <summary>Wraps into [min, max).</summary>
	public static float Wrap(float value, float min, float max) => min + Wrap(value - min, max - min);
	public static float Wrap(float value, Range<float> range) => Wrap(value, range.Min, range.Max);

	public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
	public static double Lerp(double a, double b, double t) => a + (b - a) * Clamp01(t);
	public static Time Lerp(Time a, Time b, float t) => Time.Lerp(a, b, t);
	public static float Lerp(Range<float> range, float t) => Lerp(range.Min, range.Max, t);
	public static float UnclampedLerp(float a, float b, float t) => a + (b - a) * t;
	public static double UnclampedLerp(double a, double b, double t) => a + (b - a) * t;
	public static float UnclampedLerp(Range<float> range, float t) => UnclampedLerp(range.Min, range.Max, t);
	/// <summary>
	/// Where <paramref name="value"/> lies from a (0) to b (1), clamped to 0..1. An empty span (a
	/// equal to b) is a step: 1 from b on, 0 before it (a transition of no length that started at
	/// a time long past, even at -Infinity, is over).
	/// </summary>
	public static float InverseLerp(float a, float b, float value) => a == b ? (value >= b ? 1f : 0f) : Clamp01(UnclampedInverseLerp(a, b, value));
	public static double InverseLerp(double a, double b, double value) => a == b ? (value >= b ? 1.0 : 0.0) : Clamp01(UnclampedInverseLerp(a, b, value));
	public static float InverseLerp(Time a, Time b, Time value) => Clamp01((float)((double)(value - a) / (double)(b - a)));
	public static float InverseLerp(Range<float> range, float value) => InverseLerp(range.Min, range.Max, value);
	public static float UnclampedInverseLerp(float a, float b, float value) => a == b ? 0f : (value - a) / (b - a);
	public static double UnclampedInverseLerp(double a, double b, double value) => a == b ? 0.0 : (value - a) / (b - a);
	public static float UnclampedInverseLerp(Range<float> range, float value) => UnclampedInverseLerp(range.Min, range.Max, value);

	/// <summary>Moves toward the target by at most <paramref name="maxDelta"/>, without overshooting.</summary>
	public static float MoveToward(float current, float target, float maxDelta)
	{
		if (MathF.Abs(target - current) <= maxDelta)
			return target;
		return current + MathF.Sign(target - current) * maxDelta;
	}
	public static double MoveToward(double current, double target, double maxDelta)
	{
		if (Math.Abs(target - current) <= maxDelta)
			return target;
		return current + Math.Sign(target - current) * maxDelta;
	}

	/// <summary>
	/// The fraction of the remaining distance to cover this frame so that a follower closes <paramref name="factor"/>
	/// of the gap each second, whatever the frame rate: 1 - (1 - factor)^dt.
	/// </summary>
	public static float SmoothDamp(float deltaTime, float factor) => 1f - MathF.Pow(1f - Clamp01(factor), deltaTime);

	public static float EaseIn(float t) => t * t;
	public static float EaseOut(float t) => 1f - (1f - t) * (1f - t);
	public static float EaseInOut(float t) => t * t * (3f - 2f * t);
	public static float EaseIn(float a, float b, float t) => UnclampedLerp(a, b, EaseIn(Clamp01(t)));
	public static float EaseOut(float a, float b, float t) => UnclampedLerp(a, b, EaseOut(Clamp01(t)));
	public static float EaseInOut(float a, float b, float t) => UnclampedLerp(a, b, EaseInOut(Clamp01(t)));

	/// <summary>Goes 0 → length → 0 as t runs over 0 → length → 2·length, repeating.</summary>
	public static float PingPong(float t, float length)
	{
		float r = Wrap(t, length * 2f);
		return r <= length ? r : length * 2f - r;
	}
	public static float PingPong(float t, float min, float max) => min + PingPong(t - min, max - min);
	/// <summary>A sine wave from 0 to 1 with the given period, starting at 0.</summary>
	public static float Wave(float t, float period) => (1f - MathF.Cos(t / period * TwoPi)) / 2f;
	/// <summary>A triangle wave from 0 to 1 with the given period, starting at 0.</summary>
	public static float MirrorWave(float t, float period) => PingPong(t / period * 2f, 1f);
	/// <summary>1 while on, 0 while off, for <paramref name="count"/> on/off cycles starting at t = 0; 0 afterwards.</summary>
	public static float Blink(float t, float onDuration, float offDuration, int count)
	{
		if (t < 0f)
			return 0f;
		float cycle = onDuration + offDuration;
		if (cycle <= 0f || t >= cycle * count)
			return 0f;
		return t % cycle < onDuration ? 1f : 0f;
	}
}
