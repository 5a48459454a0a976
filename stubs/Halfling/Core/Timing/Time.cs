// Stand-in for the missing Halfling engine: Time, a span or point of time in seconds (double precision).
using System.Globalization;

namespace Halfling.Timing;

/// <summary>
/// Seconds, held as a double. A float or double converts to it implicitly; getting a number back out is explicit.
/// Time / Time gives the ratio as a float.
/// </summary>
public readonly struct Time : IEquatable<Time>, IComparable<Time>, IComparable
{
	readonly double _seconds;

	public Time(double seconds) { _seconds = seconds; }

	public static readonly Time Zero = new Time(0.0);
	public static readonly Time MinValue = new Time(double.MinValue);
	public static readonly Time MaxValue = new Time(double.MaxValue);
	public static readonly Time PositiveInfinity = new Time(double.PositiveInfinity);
	public static readonly Time NegativeInfinity = new Time(double.NegativeInfinity);

	public static Time FromSeconds(double seconds) => new Time(seconds);
	public static Time FromMilliseconds(double milliseconds) => new Time(milliseconds / 1000.0);
	public static Time FromMinutes(double minutes) => new Time(minutes * 60.0);
	public static Time FromHours(double hours) => new Time(hours * 3600.0);
	/// <summary>Real time since the process started.</summary>
	public static Time Now => new Time(s_stopwatch.Elapsed.TotalSeconds);
	static readonly System.Diagnostics.Stopwatch s_stopwatch = System.Diagnostics.Stopwatch.StartNew();

	/// <summary>The whole span in seconds.</summary>
	public float Seconds => (float)_seconds;
	public double TotalSeconds => _seconds;
	/// <summary>The whole span in milliseconds.</summary>
	public float Milliseconds => (float)(_seconds * 1000.0);
	public double TotalMilliseconds => _seconds * 1000.0;
	/// <summary>The whole span in minutes.</summary>
	public float Minutes => (float)(_seconds / 60.0);
	public double TotalMinutes => _seconds / 60.0;
	public bool IsInfinity => double.IsInfinity(_seconds);
	public bool IsNaN => double.IsNaN(_seconds);

	public static Time Min(Time a, Time b) => a._seconds <= b._seconds ? a : b;
	public static Time Max(Time a, Time b) => a._seconds >= b._seconds ? a : b;
	public static Time Abs(Time a) => new Time(Math.Abs(a._seconds));
	public static Time Lerp(Time a, Time b, float t) => new Time(a._seconds + (b._seconds - a._seconds) * Mathx.Clamp01(t));

	public static Time operator +(Time a, Time b) => new Time(a._seconds + b._seconds);
	public static Time operator -(Time a, Time b) => new Time(a._seconds - b._seconds);
	public static Time operator -(Time a) => new Time(-a._seconds);
	public static Time operator *(Time a, float s) => new Time(a._seconds * s);
	public static Time operator *(float s, Time a) => new Time(a._seconds * s);
	public static Time operator *(Time a, double s) => new Time(a._seconds * s);
	public static Time operator *(double s, Time a) => new Time(a._seconds * s);
	public static Time operator /(Time a, float s) => new Time(a._seconds / s);
	public static Time operator /(Time a, double s) => new Time(a._seconds / s);
	/// <summary>The ratio of two times.</summary>
	public static float operator /(Time a, Time b) => (float)(a._seconds / b._seconds);
	public static Time operator %(Time a, Time b) => new Time(a._seconds % b._seconds);
	public static bool operator ==(Time a, Time b) => a._seconds == b._seconds;
	public static bool operator !=(Time a, Time b) => a._seconds != b._seconds;
	public static bool operator <(Time a, Time b) => a._seconds < b._seconds;
	public static bool operator >(Time a, Time b) => a._seconds > b._seconds;
	public static bool operator <=(Time a, Time b) => a._seconds <= b._seconds;
	public static bool operator >=(Time a, Time b) => a._seconds >= b._seconds;

	public static implicit operator Time(float seconds) => new Time(seconds);
	public static implicit operator Time(double seconds) => new Time(seconds);
	public static explicit operator float(Time t) => (float)t._seconds;
	public static explicit operator double(Time t) => t._seconds;
	public static explicit operator TimeSpan(Time t) => TimeSpan.FromTicks((long)(t._seconds * TimeSpan.TicksPerSecond));
	public static explicit operator Time(TimeSpan t) => new Time(t.TotalSeconds);

	public bool Equals(Time other) => _seconds.Equals(other._seconds);
	public override bool Equals(object? obj) => obj is Time t && Equals(t);
	public override int GetHashCode() => _seconds.GetHashCode();
	public int CompareTo(Time other) => _seconds.CompareTo(other._seconds);
	int IComparable.CompareTo(object? obj) => obj is Time t ? CompareTo(t) : 1;
	public override string ToString() => _seconds.ToString("0.###", CultureInfo.InvariantCulture) + "s";
	public string ToString(string format) => _seconds.ToString(format, CultureInfo.InvariantCulture);
}
