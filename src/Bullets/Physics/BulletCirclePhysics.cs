/*
 * Circle-shaped bullet physics: the radius and density from BulletCirclePhysicsRules become the
 * bullet's body.
 */
namespace Garvetix.Bullets.Physics;

using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;

sealed class BulletCirclePhysics : BulletPhysics
{
	readonly BulletCirclePhysicsRules _rules;

	public BulletCirclePhysics(SimRoot sim, Bullet bullet, BulletCirclePhysicsRules rules, Vector2 inheritedVelocity, Vector2 frameOfReference)
		: base(sim, bullet, rules, inheritedVelocity, frameOfReference)
	{
		_rules = rules;
	}

	protected override Body CreateBody(Vector2 pos, Direction rot)
	{
		// The body is created Static; OnCreateBody in BulletPhysics, which calls this, switches it
		// to Dynamic afterwards.
		return Sim.PhysicsWorld.CreateCircle(_rules.Radius, _rules.Density, pos, (float)rot, BodyType.Static);
	}
}
