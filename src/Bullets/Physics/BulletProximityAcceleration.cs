/*
 * Bullet component that keeps its proximity-acceleration rules and is placed in fixed-update
 * bucket -2 when constructed.
 */
namespace Garvetix.Bullets.Physics;

using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling.Scene2D;

sealed class BulletProximityAcceleration : BulletComponent
{
	readonly BulletProximityAccelerationRules _rules;

	public BulletProximityAcceleration(Bullet bullet, BulletProximityAccelerationRules rules) : base(bullet)
	{
		_rules = rules;
		FixedUpdateBucket = -2;
	}
}
