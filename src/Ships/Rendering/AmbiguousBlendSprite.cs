using System.Collections.Generic;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Rendering;

/// <summary>
/// A blend sprite as the data gives it: the sprites to draw for a cell whose neighbours match a
/// pattern, where the pattern may leave neighbours open and may hold in every quarter turn. The
/// drawing code looks sprites up by exact situation code (UnambiguousBlendSprite), so
/// CreateUnambiguousSprites expands the patterns into one entry per code they match.
/// <para>
/// A situation code is the AdjacencyFlags of the neighbours the cell blends with, as a byte: one
/// bit per neighbour, clockwise from the top left (bit 0 top-left, 1 top, 2 top-right, 3 right, 4
/// bottom-right, 5 bottom, 6 bottom-left, 7 left). A quarter turn clockwise moves each bit up by
/// two places.
/// </para>
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class AmbiguousBlendSprite
{
	/// <summary>
	/// The neighbours that must blend; the others must not, unless AnyNeighbors leaves them open.
	/// </summary>
	[Serialize]
	[PortableHash]
	public byte SitCode;

	/// <summary>
	/// The neighbours whose blending does not matter.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public byte AnyNeighbors;

	/// <summary>
	/// When set, the pattern also holds turned by one, two and three quarter turns, with the
	/// sprites' textures turned alike.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool Rotatable;

	/// <summary>
	/// Per random variant, the sprites from least to most damaged.
	/// </summary>
	[Serialize]
	public AtlasSprite[][] RandomDamageLevelSprites;

	[Serialize(Optional = true)]
	public float MinDamageFraction = 0f;

	/// <summary>
	/// Above this damage no sprite is drawn.
	/// </summary>
	[Serialize(Optional = true)]
	public float MaxDamageFraction = 1f;

	/// <summary>
	/// Fills the table with one sprite per situation code. Earlier patterns win where patterns
	/// overlap, and a pattern's unturned form wins over its turns. With
	/// allowUndefinedBlendSprites, codes that no pattern matches get UnambiguousBlendSprite.Empty,
	/// which draws nothing; without it they stay out of the table, and looking them up throws.
	/// </summary>
	public static void CreateUnambiguousSprites(AmbiguousBlendSprite[] ambiguousSprites, Dictionary<byte, UnambiguousBlendSprite> unambiguousSprites, bool allowUndefinedBlendSprites = false)
	{
		foreach (AmbiguousBlendSprite ambiguous in ambiguousSprites)
		{
			int turns = ambiguous.Rotatable ? 4 : 1;
			for (int turn = 0; turn < turns; turn++)
			{
				byte required = RotateSitCode(ambiguous.SitCode, turn);
				byte open = RotateSitCode(ambiguous.AnyNeighbors, turn);
				UnambiguousBlendSprite unambiguous = null;
				for (int code = 0; code < 256; code++)
				{
					if ((code & ~open) != (required & ~open) || unambiguousSprites.ContainsKey((byte)code))
						continue;
					// One sprite table per turn, shared by every code the turn matches.
					unambiguous ??= ambiguous.CreateUnambiguous(turn);
					unambiguousSprites.Add((byte)code, unambiguous);
				}
			}
		}

		if (allowUndefinedBlendSprites)
		{
			for (int code = 0; code < 256; code++)
				unambiguousSprites.TryAdd((byte)code, UnambiguousBlendSprite.Empty);
		}
	}

	/// <summary>
	/// Turns a situation code clockwise by quarter turns.
	/// </summary>
	private static byte RotateSitCode(byte sitCode, int quarterTurns)
	{
		int shift = (quarterTurns & 3) * 2;
		return (byte)((sitCode << shift) | (sitCode >> (8 - shift)));
	}

	private UnambiguousBlendSprite CreateUnambiguous(int quarterTurns)
	{
		AtlasSprite[][] sprites = RandomDamageLevelSprites;
		if (quarterTurns != 0 && sprites != null)
		{
			sprites = new AtlasSprite[RandomDamageLevelSprites.Length][];
			for (int i = 0; i < sprites.Length; i++)
			{
				AtlasSprite[] levels = RandomDamageLevelSprites[i];
				sprites[i] = new AtlasSprite[levels.Length];
				for (int j = 0; j < levels.Length; j++)
					sprites[i][j] = levels[j].MakeWithUVRotation(quarterTurns);
			}
		}
		return new UnambiguousBlendSprite
		{
			RandomDamageLevelSprites = sprites,
			MinDamageFraction = MinDamageFraction,
			MaxDamageFraction = MaxDamageFraction,
		};
	}
}
