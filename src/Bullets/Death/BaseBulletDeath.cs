namespace Garvetix.Bullets.Death;

abstract class BaseBulletDeath : BulletComponent
{
	readonly BaseBulletDeathRules _rules;

	protected BaseBulletDeath(Bullet b, BaseBulletDeathRules rules)
		: base(b)
	{
		_rules = rules;
	}

	/// <summary>
	/// Defaults to false. Subclasses override it to place a barrier on death.
	/// </summary>
	protected virtual bool SetsBarrierOnDeath() => false;
}
