/*
 * Sets a bullet's distance budget to how far it will travel before meeting its target's predicted
 * position, plus a random offset. It is computed once on activation: NaN marks it as not yet
 * computed, and float.MaxValue stands when there is no live target or no impact solution.
 */
using Halfling;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Death;

class BulletDeathByPredictedTargetDistance : BaseBulletDeath
{
	readonly BulletDeathByPredictedTargetDistanceRules _rules;

	[Serialize(Alias = "_distanceRemaining")]
	public float DistanceRemaining { get; set; }

	[Serialize]
	Vector2 _lastBulletLoc;

	public BulletDeathByPredictedTargetDistance(Bullet bullet, BulletDeathByPredictedTargetDistanceRules rules)
		: base(bullet, rules)
	{
		_rules = rules;
		DistanceRemaining = float.NaN;
		_lastBulletLoc = bullet.Location;
		FixedUpdateBucket = 5;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		DistanceRemaining.GetIntegrityHash(iHash);
		_lastBulletLoc.GetIntegrityHash(iHash);
	}

	protected override void OnComponentActivated()
	{
		// Only NaN triggers the computation, so a value already set, such as one restored by
		// serialization, is kept.
		if (!float.IsNaN(DistanceRemaining)) return;

		var target = Bullet.Target;
		if (target != null && target.ExistsInSim(Sim, false))
		{
			var bulletSpeed = Bullet.Rules.Speed.GetValue(Bullet);
			if (Algorithms.TryComputeImpactTime(target.DetWorldCenter, target.WorldVelocity, Bullet.Location, Bullet.Physics.FrameOfReference, bulletSpeed,
					out var t))
			{
				// Current speed times impact time: speed 400 and time 1.5 give 600 before the
				// offset.
				var rangeRemaining = Bullet.Physics.LinearVelocity.Length * t;
				DistanceRemaining = rangeRemaining + Sim.Rand.Single(
					_rules.RandomOffset.Min.GetValue(Bullet),
					_rules.RandomOffset.Max.GetValue(Bullet));
			}
		}

		if (float.IsNaN(DistanceRemaining))
		{
			DistanceRemaining = float.MaxValue;
		}
	}
}
