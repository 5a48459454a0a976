/*
 * Bullet component that keeps its acceleration rules and is placed in fixed-update bucket -1 when
 * it is constructed.
 */
namespace Garvetix.Bullets.Physics;

using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling.Scene2D;

sealed class BulletAcceleration : BulletComponent
{
	readonly BulletAccelerationRules _rules;

	public BulletAcceleration(Bullet bullet, BulletAccelerationRules rules) : base(bullet)
	{
		_rules = rules;
		FixedUpdateBucket = -1;
	}
}
