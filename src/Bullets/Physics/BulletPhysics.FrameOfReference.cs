namespace Garvetix.Bullets.Physics;

using System;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Timing;

abstract partial class BulletPhysics
{
	/// <summary>
	/// Makes the bullet's body and makes it the bullet's physics. The bullet starts at its
	/// rotation at the bullet rules' speed plus a random extra speed, on top of the velocity it
	/// inherits (that of what fired it). frameOfReference is the velocity its motion is damped
	/// relative to, for the rules' FrameOfReferenceDuration.
	/// </summary>
	protected BulletPhysics(SimRoot sim, Bullet bullet, BulletPhysicsRules rules, Vector2 inheritedVelocity, Vector2 frameOfReference)
		: base(OnCreateBody)
	{
		if (sim is null)
			throw new ArgumentNullException(nameof(sim));
		Bullet = bullet ?? throw new ArgumentNullException(nameof(bullet));
		_rules = rules ?? throw new ArgumentNullException(nameof(rules));

		_initialFrameOfReference = frameOfReference;
		_frameOfReferenceTimeRemaining = rules.FrameOfReferenceDuration.GetValue(bullet);

		float speed = bullet.Rules.Speed.GetValue(bullet)
			+ sim.Rand.Single(rules.RandomExtraSpeed.Min.GetValue(bullet), rules.RandomExtraSpeed.Max.GetValue(bullet));
		LinearVelocity = inheritedVelocity + Vector2.FromAngle(bullet.Rotation, speed);

		((IBulletMembers)bullet).Physics = this;
	}

	/// <summary>
	/// The velocity the bullet's motion is damped relative to (that of what fired it), until
	/// the rules' FrameOfReferenceDuration has run out; zero after that.
	/// </summary>
	public Vector2 FrameOfReference => _frameOfReferenceTimeRemaining > Time.Zero ? _initialFrameOfReference : Vector2.Zero;
}
