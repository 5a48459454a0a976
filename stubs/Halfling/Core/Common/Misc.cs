// Stand-in for the missing Halfling engine: small helpers of namespace Halfling (StringTools, Argument, Deterministic, Trig, LockObject, ICloneable<T>, Access).
using System.Text;
using Halfling.Geometry;
using Halfling.Random;

namespace Halfling;

public static class StringTools
{
	/// <summary>Escapes the characters that XML markup treats specially.</summary>
	public static string EscapeForXml(string? text)
	{
		if (string.IsNullOrEmpty(text))
			return text ?? "";
		var sb = new StringBuilder(text!.Length + 8);
		foreach (char c in text)
		{
			switch (c)
			{
				case '<': sb.Append("&lt;"); break;
				case '>': sb.Append("&gt;"); break;
				case '&': sb.Append("&amp;"); break;
				case '"': sb.Append("&quot;"); break;
				case '\'': sb.Append("&apos;"); break;
				default: sb.Append(c); break;
			}
		}
		return sb.ToString();
	}

	/// <summary>The string cut to at most <paramref name="maxLength"/> characters.</summary>
	public static string Truncate(string text, int maxLength) => text.Length <= maxLength ? text : text.Substring(0, maxLength);
}

public static class Argument
{
	public static void ThrowIfNull(string name, object? value)
	{
		if (value == null)
			throw new ArgumentNullException(name);
	}
}

/// <summary>Random draws for simulation code that must come out the same on every peer: one seeded generator per thread.</summary>
public static class Deterministic
{
	[ThreadStatic] static Rand? t_rand;

	public const ulong DefaultSeed = 0x5EED_1234_ABCD_0001UL;

	/// <summary>The generator the draws come from; set it to reseed.</summary>
	public static Rand Rand
	{
		get => t_rand ??= new FastRand(DefaultSeed);
		set => t_rand = value;
	}

	public static float NextFloat(Range<float> range) => Rand.Single(range.Min, range.Max);
	public static int NextInt(Range<int> range) => Rand.Int32(range);
	public static Angle NextAngle(Range<Angle> range) => Rand.Angle(range.Min, range.Max);
}

public static class Trig
{
	public const float PI = MathF.PI;
	public const float HalfPI = MathF.PI / 2f;
	public const float TwoPI = MathF.PI * 2f;
	public const float DegToRad = MathF.PI / 180f;
	public const float RadToDeg = 180f / MathF.PI;
}

/// <summary>An object to lock on.</summary>
public sealed class LockObject
{
	public override string ToString() => "LockObject";
}

/// <summary>A typed Clone.</summary>
public interface ICloneable<out T> : System.ICloneable
{
	T Clone();
}

/// <summary>Imported with <c>using static</c> by game files; it holds nothing they call.</summary>
public static class Access
{
}
