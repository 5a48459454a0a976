/*
 * Holds a per-bullet damage count that starts from the buffed rule value and is clamped so it
 * never goes below zero.
 */
using Halfling;

#nullable enable
namespace Garvetix.Bullets.Hits;

class BulletDamagePool : BulletComponent
{
	public int DamageRemaining
	{
		get
		{
			return p_damageRemaining;
		}
		set
		{
			p_damageRemaining = Mathx.Max(value, 0);

		}
	}

	private int p_damageRemaining;

	public BulletDamagePool(Bullet b, BulletDamagePoolRules rules)
		: base(b)
	{
		DamageRemaining = rules.Damage.GetValue(b);
	}
}
