// Stands in for the missing Halfling engine: conversions between scalar values (text or typed) and .NET and engine value types.
using System.Globalization;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Timing;

namespace Halfling.Serialization;

/// <summary>Converts scalar values (numbers, bools, text, enums, bytes) between their stored forms and .NET types.</summary>
internal static class Scalars
{
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	/// <summary>The value of <paramref name="type"/> held by a stored scalar (text from ObjectText, or a typed value).</summary>
	public static object FromScalar(object scalar, Type type)
	{
		if (type.IsInstanceOfType(scalar) && !type.IsEnum)
			return scalar;
		if (scalar is string text)
			return FromText(text, type);
		if (type.IsEnum)
			return Enum.ToObject(type, Convert.ChangeType(scalar, Enum.GetUnderlyingType(type), Inv)!);
		if (type == typeof(string))
			return Convert.ToString(scalar, Inv)!;
		if (scalar is Enum e)
			return Convert.ChangeType(Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()), Inv), type, Inv)!;
		return Convert.ChangeType(scalar, type, Inv)!;
	}

	/// <summary>Parses text as <paramref name="type"/> (invariant culture).</summary>
	public static object FromText(string text, Type type)
	{
		if (type == typeof(string) || type == typeof(object))
			return text;
		string t = text.Trim();
		if (type == typeof(bool))
		{
			if (string.Equals(t, "true", StringComparison.OrdinalIgnoreCase))
				return true;
			if (string.Equals(t, "false", StringComparison.OrdinalIgnoreCase))
				return false;
			throw new FormatException($"'{text}' is not true or false.");
		}
		if (type.IsEnum)
		{
			if (long.TryParse(t, NumberStyles.Integer, Inv, out long number))
				return Enum.ToObject(type, number);
			return Enum.Parse(type, t.Replace('|', ','));
		}
		if (type == typeof(char))
		{
			if (text.Length != 1)
				throw new FormatException($"'{text}' is not one character.");
			return text[0];
		}
		if (type == typeof(byte[]))
			return Convert.FromBase64String(t);
		if (type == typeof(float))
			return (float)ParseDouble(t);
		if (type == typeof(double))
			return ParseDouble(t);
		if (type == typeof(decimal))
			return decimal.Parse(t, NumberStyles.Float, Inv);
		if (type.IsPrimitive)
		{
			if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				return Convert.ChangeType(ulong.Parse(t.Substring(2), NumberStyles.HexNumber, Inv), type, Inv)!;
			if (t.StartsWith("-", StringComparison.Ordinal))
				return Convert.ChangeType(long.Parse(t, NumberStyles.Integer, Inv), type, Inv)!;
			return Convert.ChangeType(ulong.Parse(t, NumberStyles.Integer, Inv), type, Inv)!;
		}
		throw new FormatException($"Text can't be read as {type}.");
	}

	static double ParseDouble(string t)
	{
		switch (t.ToLowerInvariant())
		{
			case "inf":
			case "+inf":
			case "infinity":
			case "+infinity":
				return double.PositiveInfinity;
			case "-inf":
			case "-infinity":
				return double.NegativeInfinity;
			case "nan":
				return double.NaN;
		}
		return double.Parse(t, NumberStyles.Float, Inv);
	}

	/// <summary>The text ObjectText writes for a scalar (floats in round-trip form).</summary>
	public static string ToText(object value) => value switch
	{
		string s => s,
		bool b => b ? "true" : "false",
		float f => f.ToString("R", Inv),
		double d => d.ToString("R", Inv),
		byte[] bytes => Convert.ToBase64String(bytes),
		Enum e => e.ToString().Replace(", ", "|"),
		IFormattable formattable => formattable.ToString(null, Inv),
		_ => value.ToString()!,
	};
}

/// <summary>
/// The engine value types kept as one scalar: Time (seconds), Angle and Direction (degrees in text,
/// radians in binary), AbsolutePath and FilePath (text), DateTime (round-trip text, or its binary
/// form in binary). Color and IntColor are plain structs but also read from "#RRGGBB[AA]" text.
/// </summary>
internal static class ValueCodec
{
	public static bool Handles(Type type) => type == typeof(Time) || type == typeof(Angle) || type == typeof(Direction)
		|| type == typeof(AbsolutePath) || type == typeof(FilePath) || type == typeof(DateTime);

	public static object ToScalar(object value, bool humanUnits) => value switch
	{
		Time time => time.TotalSeconds,
		Angle angle => humanUnits ? angle.Degrees : angle.Radians,
		Direction direction => humanUnits ? direction.Degrees : direction.Radians,
		AbsolutePath path => path.Path,
		FilePath path => path.Path,
		DateTime date => humanUnits ? date.ToString("o", CultureInfo.InvariantCulture) : date.ToBinary(),
		_ => value,
	};

	/// <param name="resolvePath">Makes a relative AbsolutePath text absolute (from the folder of the data it came from).</param>
	public static object FromScalar(object scalar, Type type, bool humanUnits, Func<string, string> resolvePath)
	{
		if (type == typeof(Time))
			return Time.FromSeconds((double)Scalars.FromScalar(scalar, typeof(double)));
		if (type == typeof(Angle))
		{
			float value = (float)Scalars.FromScalar(scalar, typeof(float));
			return humanUnits ? Angle.FromDegrees(value) : new Angle(value);
		}
		if (type == typeof(Direction))
		{
			float value = (float)Scalars.FromScalar(scalar, typeof(float));
			return new Direction(humanUnits ? value * (MathF.PI / 180f) : value);
		}
		if (type == typeof(DateTime))
			return scalar is string date ? DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
				: DateTime.FromBinary((long)Scalars.FromScalar(scalar, typeof(long)));
		string text = (string)Scalars.FromScalar(scalar, typeof(string));
		if (type == typeof(AbsolutePath))
			return new AbsolutePath(resolvePath(text));
		return new FilePath(text);
	}

	/// <summary>Colors written as hex text.</summary>
	public static bool TryFromText(string text, Type type, out object value)
	{
		if (type == typeof(Color) && IsHex(text))
		{
			value = Color.FromHex(text);
			return true;
		}
		if (type == typeof(IntColor) && IsHex(text))
		{
			value = IntColor.FromHex(text);
			return true;
		}
		value = null!;
		return false;
	}

	static bool IsHex(string text)
	{
		string t = text.TrimStart('#');
		return t.Length is 6 or 8 && t.All(Uri.IsHexDigit);
	}
}
