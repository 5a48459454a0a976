/*
 * Kills a bullet once it comes within a buffable distance of its target, checked on each fixed
 * update in bucket 5.
 */
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Halfling;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using JetBrains.Annotations;

namespace Garvetix.Bullets.Death
{
	class BulletDeathByTargetProximity : BaseBulletDeath
	{
		readonly BulletDeathByTargetProximityRules _rules;

		//-----------------------------------------------------------------------------

		public BulletDeathByTargetProximity(Bullet bullet, BulletDeathByTargetProximityRules rules) : base(bullet, rules)
		{
			_rules = rules;
			FixedUpdateBucket = 5;
		}

		//-----------------------------------------------------------------------------

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			Vector2 targetPosition;
			// A bullet with no target never dies from this component; the method returns before
			// reading the proximity.
			if (Bullet.Target != null)
			{
				targetPosition = Bullet.Target.DetWorldCenter;
			}
			else
			{
				return;
			}

			var proximity = _rules.Proximity.GetValue(Bullet);
			var bulletPosition = Bullet.Physics.Location;
			
			// Comparing squares avoids a square root. The test is strict: with proximity 10, a
			// bullet at distance 8 dies (64 < 100), but one at exactly 10 does not.
			if (bulletPosition.DistanceSquaredTo(ref targetPosition) < proximity.Squared())
			{
				Die(new Vector2());
			}
		}
	}
}
