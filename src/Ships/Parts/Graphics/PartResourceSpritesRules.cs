/*
 * Rules for a resource-level sprite: they map a stored amount, measured against a maximum or an
 * explicit range, to one of an ordered list of sprites, and they name the render layer and the
 * optional animation sources. GetAtlasSprite does the mapping, wrapping both counts by Modulus
 * when it is set and rounding by the chosen mode.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Rendering;
using static Halfling.Extensions;
using Halfling.Serialization;
using Halfling.Geometry;
using Halfling;
using Halfling.PortableHashing;
using System;

namespace Garvetix.Ships.Parts.Graphics;

[SerialDerivedType("ResourceSprites")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class PartResourceSpritesRules : ChainablePartComponentRules
{
	public enum RoundMode
	{
		Up,
		Down,
		Nearest,
	}

	[Serialize]
	public ID<PartComponentRules> ResourceStorage;

	[Serialize]
	public AtlasSprite[] ResourceLevels;

	[Serialize]
	public ID<ShipRenderLayerRules> Layer;
	
	[Serialize(Optional = true)]
	public int RangeLow;
	
	[Serialize(Optional = true)]
	public int RangeHigh;

	[Serialize(Optional = true)]
	public int Modulus;

	[Serialize(Optional = true)]
	public bool HasZeroResourceSprite;

	[Serialize(Optional = true)]
	public RoundMode Round;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? AnimationToggle;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? AnimationSpeedFactor;

	[Serialize(Optional = true)]
	public Range<float> AnimationSpeedFactorRenormalize = new Range<float>(0, 1);

	public override PartComponent CreateComponent()
	{
		return new PartResourceSprites(this);
	}

	public AtlasSprite GetAtlasSprite(int resources, int maxResources)
	{
		if (ResourceLevels.Length == 0)
		{
			return null;
		}

		if (Modulus != 0)
		{
			// Both counts are wrapped, so the ratio is taken within the current cycle; a max that
			// wraps to 0 stands for a full cycle of Modulus.
			resources %= Modulus;
			maxResources %= Modulus;
			if (maxResources == 0)
			{
				maxResources = Modulus;
			}
		}

		// With RangeLow and RangeHigh both 0 the ratio is resources over max; otherwise it is the
		// position within the range, so RangeLow 2, RangeHigh 6 and 4 resources give 0.5.
		double longRatio =
			RangeLow == 0 && RangeHigh == 0
				? resources / (double)maxResources
				: (resources - RangeLow) / (double)(RangeHigh - RangeLow);
		int spriteIndex;
		// With a zero sprite, index 0 covers the empty end; without one, a ratio that rounds to 0
		// gives -1 and so no sprite. With 4 levels, Round Up and ratio 0.5, a zero sprite gives
		// ceil(1.5) = 2, otherwise ceil(2) - 1 = 1.
		if (HasZeroResourceSprite)
		{
			spriteIndex = (int)RoundValue(longRatio * (ResourceLevels.Length - 1));
		}
		else
		{
			spriteIndex = (int)RoundValue(longRatio * ResourceLevels.Length) - 1;
		}

		if (spriteIndex < 0)
		{
			return null;
		}
		else if (spriteIndex >= ResourceLevels.Length)
		{
			// Ratios above 1 clamp to the last sprite instead of indexing past the array.
			return ResourceLevels[^1];
		}
		else
		{
			return ResourceLevels[spriteIndex];
		}
	}
	
	public override System.Collections.Generic.IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
	{
		if (layerID == Layer)
		{
			foreach (AtlasSprite sprite in ResourceLevels)
			{
				yield return sprite;
			}
		}
	}
	
	private double RoundValue(double value)
	{
		// Any value outside the three enum members throws.
		return Round switch
		{
			RoundMode.Up => value.Ceiling(),
			RoundMode.Down => value.Floor(),
			RoundMode.Nearest => value.Round(),
			_ => throw new Exception("Unknown rounding mode."),
		};
	}
}
