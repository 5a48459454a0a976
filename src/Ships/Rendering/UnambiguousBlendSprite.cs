/*
 * Picks a damage-stage sprite from one of several random variant arrays by mapping the damage
 * fraction onto an array index.
 */
using Halfling;

namespace Garvetix.Ships.Rendering;

internal class UnambiguousBlendSprite
{
	public static readonly UnambiguousBlendSprite Empty = new UnambiguousBlendSprite();

	public AtlasSprite[][] RandomDamageLevelSprites;

	public float MinDamageFraction;

	public float MaxDamageFraction;

	public AtlasSprite GetAtlasSpriteForDamage(int randomIndex, float damageFraction)
	{
		// Returns null when there are no variants or the damage is above MaxDamageFraction.
		if (RandomDamageLevelSprites == null || RandomDamageLevelSprites.Length == 0 || damageFraction > MaxDamageFraction)
		{
			return null;
		}
		AtlasSprite[] damageLevelSprites = RandomDamageLevelSprites[randomIndex];
		if (damageLevelSprites.Length == 0)
		{
			return null;
		}
		damageFraction = Mathx.InverseLerp(MinDamageFraction, MaxDamageFraction, damageFraction);
		// For example, with Min 0, Max 1 and 4 sprites, damage 0.5 gives index 2. Damage equal to
		// Max gives 4, which is clamped to 3.
		int index = (int)(damageFraction * (float)damageLevelSprites.Length);
		index = Mathx.Min(damageLevelSprites.Length - 1, index);
		return damageLevelSprites[index];
	}
}
