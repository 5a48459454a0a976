/*
 * Kills a bullet once it has covered a distance budget, adding up the straight-line distance
 * between its locations at successive fixed updates.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Death;

class BulletDeathByDistanceTraveled : BaseBulletDeath
{
	[Serialize(Alias = "_distanceRemaining")]
	public float DistanceRemaining { get; set; }

	[Serialize]
	Vector2 _lastBulletLoc;

	public BulletDeathByDistanceTraveled(SimRoot sim, Bullet bullet, BulletDeathByDistanceTraveledRules rules)
		: base(bullet, rules)
	{
		if (rules.Distance.HasValue)
		{
			// With Distance set, the budget is picked at random between the buffed Min and Max;
			// otherwise it is the bullet's buffed Range.
			DistanceRemaining = sim.Rand.Single(
				rules.Distance.Value.Min.GetValue(bullet),
				rules.Distance.Value.Max.GetValue(bullet));
		}
		else
		{
			DistanceRemaining = bullet.Rules.Range.GetValue(bullet.Buffs);
		}

		// Seeding the last location at spawn makes the first update count only the movement since
		// then.
		_lastBulletLoc = bullet.Location;
		FixedUpdateBucket = 5;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		DistanceRemaining.GetIntegrityHash(iHash);
		_lastBulletLoc.GetIntegrityHash(iHash);
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		// Counts down by the distance moved since the last update. The bullet dies on the update
		// where the remainder reaches 0 or less.
		var loc = Bullet.Physics.Location;
		DistanceRemaining -= loc.DistanceTo(_lastBulletLoc);
		_lastBulletLoc = loc;
		if (DistanceRemaining <= 0)
		{
			Die(default);
		}
	}
}
