/*
 * Rules for part sprites, read by a custom constructor that accepts four shapes of sprite data and
 * turns them all into a jagged array of random variants, each holding its damage levels in order.
 * GetAtlasSpriteForDamage then picks a level within one variant by damage fraction.
 */
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using static Halfling.Extensions;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Collections;
using Halfling;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Graphics;

[SerialDerivedType("Sprite")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class PartSpriteRules : OperationalChainablePartComponentRules
{
	/// <summary>
	/// The outer index is the random variant and the inner index is the damage level.
	/// </summary>
	public readonly AtlasSprite[][] RandomDamageLevelSprites;

	/// <summary>
	/// True when at least one variant has more than one level; the components use it to decide
	/// whether to listen for damage changes.
	/// </summary>
	public readonly bool HasDamageLevels;

	[Serialize]
	public ID<ShipRenderLayerRules> Layer;

	[Serialize(Optional = true)]
	public bool RandomUVRotation;

	[Serialize(Optional = true)]
	public bool UseConstructionProgressAsDamage;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? ResetAnimationTrigger;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? GetColorFrom;
	
	[GenericConstructor]
	public PartSpriteRules(GenericSerialReader reader, ProgressTracker pt)
	{
		reader.ReflectiveRead(this, skipMembers: false, pt);
		// The keys are checked in this order and the first one present wins. A single sprite
		// becomes one variant of one level, RandomAtlasSprite gives one single-level variant per
		// sprite, DamageLevels gives one variant holding every level, and RandomDamageLevels is
		// taken as it is.
		if (reader.HasValueAt("AtlasSprite"))
		{
			AtlasSprite sprite = reader.ReadFromPath<AtlasSprite>("AtlasSprite");
			RandomDamageLevelSprites = new AtlasSprite[][] { new AtlasSprite[] { sprite } };
		}
		else if (reader.HasValueAt("RandomAtlasSprite"))
		{
			var array = reader.ReadFromPath<AtlasSprite[]>("RandomAtlasSprite");
			RandomDamageLevelSprites = new AtlasSprite[array.Length][];
			for (int i = 0; i < RandomDamageLevelSprites.Length; ++i)
			{
				RandomDamageLevelSprites[i] = new AtlasSprite[] { array[i] };
			}
		}
		else if (reader.HasValueAt("DamageLevels"))
		{
			var array = reader.ReadFromPath<AtlasSprite[]>("DamageLevels");
			RandomDamageLevelSprites = new[] { array };
		}
		else if (reader.HasValueAt("RandomDamageLevels"))
		{
			RandomDamageLevelSprites = reader.ReadFromPath<AtlasSprite[][]>("RandomDamageLevels");
		}
		else
		{
			throw new DeserializeException("Sprite component must define one of 'AtlasSprite', 'RandomAtlasSprite', 'DamageLevels', or 'RandomDamageLevels'.");
		}

		foreach (AtlasSprite[] spriteGroup in RandomDamageLevelSprites)
		{
			if (spriteGroup.Length > 1)
			{
				HasDamageLevels = true;
				break;
			}
		}
	}

	public override PartComponent CreateComponent()
	{
		return new PartSprite(this);
	}

	public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
	{
		if (layerID == Layer)
		{
			foreach (AtlasSprite[] spriteGroup in RandomDamageLevelSprites)
			{
				foreach (AtlasSprite sprite in spriteGroup)
				{
					yield return sprite;
				}
			}
		}
	}

	public AtlasSprite GetAtlasSpriteForDamage(int randomIndex, float damageFraction)
	{
		var damageLevels = RandomDamageLevelSprites[randomIndex];
		// The fraction is scaled to a level, truncated and then clamped: with 4 levels, 0.6 gives
		// 2.4 and so level 2, while 1.0 gives 4, which is clamped to level 3.
		int damageLevel = (int)(damageFraction * damageLevels.Length);
		damageLevel = Mathx.Min(damageLevels.Length - 1, damageLevel);
		return damageLevels[damageLevel];
	}
}
