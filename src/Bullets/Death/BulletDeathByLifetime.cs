/*
 * Kills a bullet after a lifetime counted down by each fixed update's interval.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Death;

class BulletDeathByLifetime : BaseBulletDeath
{
	[Serialize(Alias = "_lifetimeRemaining")]
	public float LifetimeRemaining { get; set; }

	public BulletDeathByLifetime(SimRoot sim, Bullet bullet, BulletDeathByLifetimeRules rules)
		: base(bullet, rules)
	{
		if (rules.Lifetime.HasValue)
		{
			// With Lifetime set, the time is picked at random between the buffed Min and Max.
			LifetimeRemaining = sim.Rand.Single(
				rules.Lifetime.Value.Min.GetValue(bullet),
				rules.Lifetime.Value.Max.GetValue(bullet));
		}
		else
		{
			var range = bullet.Rules.Range.GetValue(bullet.Buffs);
			var speed = bullet.Rules.Speed.GetValue(bullet.Buffs);
			// Otherwise, range over speed is the time needed to cover the full range: range 600 at
			// speed 300 gives 2.
			LifetimeRemaining = range / speed;
		}

		FixedUpdateBucket = 5;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		LifetimeRemaining.GetIntegrityHash(iHash);
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		LifetimeRemaining -= (float)fixedUpdater.Interval;
		if (LifetimeRemaining <= 0)
		{
			Die(default);
		}
	}
}
