// Stand-in for the missing Halfling engine: Color (float RGBA) and IntColor (byte RGBA), with HSV conversion.
using System.Globalization;

namespace Halfling.Graphics;

public struct Color : IEquatable<Color>
{
	public float R;
	public float G;
	public float B;
	public float A;

	public Color(float r, float g, float b, float a = 1f)
	{
		R = r;
		G = g;
		B = b;
		A = a;
	}

	public static readonly Color White = new(1f, 1f, 1f, 1f);
	public static readonly Color TransparentWhite = new(1f, 1f, 1f, 0f);
	public static readonly Color Zero = new(0f, 0f, 0f, 0f);
	public static readonly Color TransparentBlack = new(0f, 0f, 0f, 0f);
	public static readonly Color Black = new(0f, 0f, 0f, 1f);
	public static readonly Color Gray = new(0.5f, 0.5f, 0.5f, 1f);
	public static readonly Color Red = new(1f, 0f, 0f, 1f);
	public static readonly Color Green = new(0f, 1f, 0f, 1f);
	public static readonly Color Blue = new(0f, 0f, 1f, 1f);
	public static readonly Color Cyan = new(0f, 1f, 1f, 1f);
	public static readonly Color Yellow = new(1f, 1f, 0f, 1f);
	public static readonly Color Orange = new(1f, 0.5f, 0f, 1f);

	public static Color Lerp(Color a, Color b, float t)
	{
		return new Color(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);
	}

	/// <summary>Lerps in HSV space, hue along the shorter way round the circle.</summary>
	public static Color LerpHSVA(Color a, Color b, float t)
	{
		a.ToHSVA(out float h1, out float s1, out float v1, out float a1);
		b.ToHSVA(out float h2, out float s2, out float v2, out float a2);
		float dh = h2 - h1;
		if (dh > 180f)
			dh -= 360f;
		else if (dh < -180f)
			dh += 360f;
		float h = h1 + dh * t;
		h %= 360f;
		if (h < 0f)
			h += 360f;
		return FromHSVA(h, s1 + (s2 - s1) * t, v1 + (v2 - v1) * t, a1 + (a2 - a1) * t);
	}

	/// <summary>Hue in degrees [0, 360), saturation and value in [0, 1].</summary>
	public static Color FromHSV(float h, float s, float v) => FromHSVA(h, s, v, 1f);

	public static Color FromHSVA(float h, float s, float v, float a)
	{
		h %= 360f;
		if (h < 0f)
			h += 360f;
		float c = v * s;
		float hp = h / 60f;
		float x = c * (1f - Math.Abs(hp % 2f - 1f));
		float r, g, b;
		switch ((int)hp)
		{
			case 0: r = c; g = x; b = 0; break;
			case 1: r = x; g = c; b = 0; break;
			case 2: r = 0; g = c; b = x; break;
			case 3: r = 0; g = x; b = c; break;
			case 4: r = x; g = 0; b = c; break;
			default: r = c; g = 0; b = x; break;
		}
		float m = v - c;
		return new Color(r + m, g + m, b + m, a);
	}

	public void ToHSV(out float h, out float s, out float v)
	{
		float max = Math.Max(R, Math.Max(G, B));
		float min = Math.Min(R, Math.Min(G, B));
		float d = max - min;
		v = max;
		s = max > 0f ? d / max : 0f;
		if (d <= 0f)
			h = 0f;
		else if (max == R)
			h = 60f * ((G - B) / d);
		else if (max == G)
			h = 60f * ((B - R) / d + 2f);
		else
			h = 60f * ((R - G) / d + 4f);
		if (h < 0f)
			h += 360f;
		if (h >= 360f)
			h -= 360f;
	}

	public void ToHSVA(out float h, out float s, out float v, out float a)
	{
		ToHSV(out h, out s, out v);
		a = A;
	}

	/// <summary>Reads "RRGGBB" or "RRGGBBAA", with or without a leading '#'.</summary>
	public static Color FromHex(string hex) => (Color)IntColor.FromHex(hex);

	/// <summary>The red, green and blue channels, without alpha.</summary>
	public readonly Geometry.Vector3 RGB => new Geometry.Vector3(R, G, B);

	public IntColor ToIntColor() => (IntColor)this;

	public string ToHex() => ((IntColor)this).ToHex();

	/// <summary>Wraps text in the colour tag that the text renderer reads.</summary>
	public string FormatWithXml(string inner) => $"<color value='#{ToHex()}'>{inner}</color>";

	public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
	public static Color operator *(Color a, float f) => new(a.R * f, a.G * f, a.B * f, a.A * f);
	public static Color operator *(float f, Color a) => a * f;
	public static Color operator /(Color a, float f) => new(a.R / f, a.G / f, a.B / f, a.A / f);
	public static Color operator +(Color a, Color b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
	public static Color operator -(Color a, Color b) => new(a.R - b.R, a.G - b.G, a.B - b.B, a.A - b.A);
	public static bool operator ==(Color a, Color b) => a.Equals(b);
	public static bool operator !=(Color a, Color b) => !a.Equals(b);

	public static explicit operator IntColor(Color c)
	{
		return new IntColor(ToByte(c.R), ToByte(c.G), ToByte(c.B), ToByte(c.A));
	}

	public static explicit operator Color(IntColor c)
	{
		return new Color(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
	}

	private static int ToByte(float f)
	{
		int v = (int)Math.Round(f * 255f);
		return v < 0 ? 0 : v > 255 ? 255 : v;
	}

	public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
	public bool Equals(ref Color other) => Equals(other);
	public override bool Equals(object? obj) => obj is Color c && Equals(c);
	public override int GetHashCode() => HashCode.Combine(R, G, B, A);

	public override string ToString()
	{
		var ci = CultureInfo.InvariantCulture;
		return $"({R.ToString(ci)}, {G.ToString(ci)}, {B.ToString(ci)}, {A.ToString(ci)})";
	}
}

public struct IntColor : IEquatable<IntColor>
{
	public byte R;
	public byte G;
	public byte B;
	public byte A;

	public IntColor(int r, int g, int b, int a = 255)
	{
		R = (byte)r;
		G = (byte)g;
		B = (byte)b;
		A = (byte)a;
	}

	public static readonly IntColor White = new(255, 255, 255, 255);
	public static readonly IntColor Black = new(0, 0, 0, 255);
	public static readonly IntColor Zero = new(0, 0, 0, 0);
	public static readonly IntColor TransparentWhite = new(255, 255, 255, 0);
	public static readonly IntColor Red = new(255, 0, 0, 255);
	public static readonly IntColor Green = new(0, 255, 0, 255);
	public static readonly IntColor Blue = new(0, 0, 255, 255);

	public static IntColor Lerp(IntColor a, IntColor b, float t)
	{
		return new IntColor(L(a.R, b.R, t), L(a.G, b.G, t), L(a.B, b.B, t), L(a.A, b.A, t));
	}

	private static int L(byte a, byte b, float t)
	{
		int v = (int)Math.Round(a + (b - a) * t);
		return v < 0 ? 0 : v > 255 ? 255 : v;
	}

	/// <summary>"RRGGBBAA" in upper-case hex.</summary>
	public string ToHex() => $"{R:X2}{G:X2}{B:X2}{A:X2}";

	public static IntColor FromHex(string hex)
	{
		if (hex == null)
			throw new ArgumentNullException(nameof(hex));
		hex = hex.Trim();
		if (hex.StartsWith("#"))
			hex = hex.Substring(1);
		if (hex.Length != 6 && hex.Length != 8)
			throw new FormatException($"'{hex}' is not a colour in hex (RRGGBB or RRGGBBAA).");
		int P(int i) => int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		return new IntColor(P(0), P(2), P(4), hex.Length == 8 ? P(6) : 255);
	}

	/// <summary>Packs as 0xAARRGGBB.</summary>
	public uint ToArgb() => ((uint)A << 24) | ((uint)R << 16) | ((uint)G << 8) | B;

	public static IntColor FromArgb(uint argb) => new((int)((argb >> 16) & 0xFF), (int)((argb >> 8) & 0xFF), (int)(argb & 0xFF), (int)(argb >> 24));

	public static bool operator ==(IntColor a, IntColor b) => a.Equals(b);
	public static bool operator !=(IntColor a, IntColor b) => !a.Equals(b);

	public bool Equals(IntColor other) => R == other.R && G == other.G && B == other.B && A == other.A;
	public override bool Equals(object? obj) => obj is IntColor c && Equals(c);
	public override int GetHashCode() => (int)ToArgb();
	public override string ToString() => $"({R}, {G}, {B}, {A})";
}
