/*
 * Bullet death component created from BulletDeathBySpeedRules; it keeps those rules and is
 * assigned fixed-update bucket 5.
 */
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Halfling;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using JetBrains.Annotations;

namespace Garvetix.Bullets.Death
{
	class BulletDeathBySpeed : BaseBulletDeath
	{
		readonly BulletDeathBySpeedRules _rules;

		public BulletDeathBySpeed(Bullet bullet, BulletDeathBySpeedRules rules) : base(bullet, rules)
		{
			_rules = rules;
			FixedUpdateBucket = 5;
		}
	}
}
