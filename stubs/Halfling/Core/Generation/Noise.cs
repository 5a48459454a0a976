// Stand-in for the missing Halfling engine: gradient noise (PerlinNoise1D, PerlinNoise2D) and MarkovChain<T>.
using System.Text;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Timing;

namespace Halfling.Generation;

static class NoiseHash
{
	/// <summary>A well-mixed 32-bit hash of the inputs.</summary>
	public static uint Hash(uint a, uint b, uint c)
	{
		uint h = a * 0x9E3779B1u ^ b * 0x85EBCA77u ^ c * 0xC2B2AE3Du;
		h ^= h >> 15;
		h *= 0x2C1B3C6Du;
		h ^= h >> 12;
		h *= 0x297A2D39u;
		h ^= h >> 15;
		return h;
	}

	public static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
}

/// <summary>
/// Perlin gradient noise over the unit square, tiling: GridSize cells across and down, wrapping at 1.
/// <see cref="GetValue(float, float, uint)"/> gives about -1..1; octaves add finer layers scaled by Persistence.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class PerlinNoise2D
{
	[Serialize(Optional = true)] public IntVector2 GridSize { get; set; } = new IntVector2(4, 4);
	/// <summary>Cells after which the noise repeats on each axis (doubling with each octave); 0 repeats at the grid's size.</summary>
	[Serialize(Optional = true)] public IntVector2 Repeat { get; set; }
	[Serialize(Optional = true)] public int Octaves { get; set; } = 1;
	[Serialize(Optional = true)] public float Persistence { get; set; } = 0.5f;

	public float GetValue(float u, float v, uint seed)
	{
		float total = 0f, amplitude = 1f, norm = 0f;
		int gx = Math.Max(1, GridSize.X), gy = Math.Max(1, GridSize.Y);
		int px = Repeat.X > 0 ? Repeat.X : gx, py = Repeat.Y > 0 ? Repeat.Y : gy;
		for (int o = 0; o < Math.Max(1, Octaves); o++)
		{
			total += Single(u * gx, v * gy, px, py, seed + (uint)o * 1013u) * amplitude;
			norm += amplitude;
			amplitude *= Persistence;
			gx *= 2;
			gy *= 2;
			px *= 2;
			py *= 2;
		}
		return total / norm;
	}

	public float GetValue(Vector2 uv, uint seed) => GetValue(uv.X, uv.Y, seed);

	static float Single(float x, float y, int periodX, int periodY, uint seed)
	{
		int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
		float fx = x - x0, fy = y - y0;
		float n00 = Grad(x0, y0, fx, fy, periodX, periodY, seed);
		float n10 = Grad(x0 + 1, y0, fx - 1f, fy, periodX, periodY, seed);
		float n01 = Grad(x0, y0 + 1, fx, fy - 1f, periodX, periodY, seed);
		float n11 = Grad(x0 + 1, y0 + 1, fx - 1f, fy - 1f, periodX, periodY, seed);
		float u = NoiseHash.Fade(fx), v = NoiseHash.Fade(fy);
		float nx0 = n00 + (n10 - n00) * u;
		float nx1 = n01 + (n11 - n01) * u;
		// The largest 2D gradient-noise value is √0.5, so scale to about -1..1.
		return (nx0 + (nx1 - nx0) * v) * 1.41421356f;
	}

	static float Grad(int ix, int iy, float dx, float dy, int periodX, int periodY, uint seed)
	{
		uint h = NoiseHash.Hash((uint)Mathx.Wrap(ix, periodX), (uint)Mathx.Wrap(iy, periodY), seed);
		float angle = h * (MathF.PI * 2f / 4294967296f);
		return MathF.Cos(angle) * dx + MathF.Sin(angle) * dy;
	}
}

/// <summary>
/// Smooth 1D gradient noise over time: <see cref="GetValue(float, int)"/> gives about -1..1; each channel is an
/// independent curve. Frequency is in waves per second; octaves add finer layers scaled by Persistence.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class PerlinNoise1D
{
	[Serialize(Optional = true)] public float Frequency { get; set; } = 1f;
	[Serialize(Optional = true)] public int Octaves { get; set; } = 1;
	[Serialize(Optional = true)] public float Persistence { get; set; } = 0.5f;
	[Serialize(Optional = true)] public uint Seed { get; set; }

	public float GetValue(float t, int channel)
	{
		float total = 0f, amplitude = 1f, norm = 0f, freq = Frequency;
		for (int o = 0; o < Math.Max(1, Octaves); o++)
		{
			total += Single(t * freq, Seed + (uint)channel * 7919u + (uint)o * 104729u) * amplitude;
			norm += amplitude;
			amplitude *= Persistence;
			freq *= 2f;
		}
		return total / norm;
	}

	public float GetValue(Time t, int channel) => GetValue((float)t, channel);

	public float GetValue(double t, int channel) => GetValue((float)t, channel);

	static float Single(float x, uint seed)
	{
		int x0 = (int)MathF.Floor(x);
		float f = x - x0;
		float g0 = Grad(x0, seed) * f;
		float g1 = Grad(x0 + 1, seed) * (f - 1f);
		// The largest 1D gradient-noise value with gradients in -1..1 is 0.5, so scale to about -1..1.
		return (g0 + (g1 - g0) * NoiseHash.Fade(f)) * 2f;
	}

	static float Grad(int ix, uint seed) => NoiseHash.Hash((uint)ix, seed, 0x1D1Du) * (2f / 4294967296f) - 1f;
}

/// <summary>
/// A Markov chain over sequences of T: for each run of the last <see cref="Order"/> items it keeps how often each next
/// item followed. default(T) ends a sequence.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class MarkovChain<T>
{
	[Serialize(Optional = true)] public int Order = 2;
	/// <summary>For each context (the last Order items joined as text), the items that followed and their counts.</summary>
	[Serialize(Optional = true)] public Dictionary<string, Dictionary<T, int>> Transitions = new();

	/// <summary>Draws the item that follows the text so far (its last Order characters); default(T) means the end.</summary>
	public T GetNextValue(StringBuilder soFar, Rand rand)
	{
		int take = Math.Min(Order, soFar.Length);
		string key = soFar.ToString(soFar.Length - take, take);
		if (!Transitions.TryGetValue(key, out var next) || next.Count == 0)
			return default!;
		int total = next.Values.Sum();
		int r = rand.Int32(0, total - 1);
		foreach (var kv in next)
		{
			if (r < kv.Value)
				return kv.Key;
			r -= kv.Value;
		}
		return default!;
	}
}
