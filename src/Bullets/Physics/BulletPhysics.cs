/*
 * Shared physics base for bullets, wrapping a scene physics body. Subclasses supply only the body
 * shape through CreateBody; OnCreateBody then turns that body Dynamic and applies damping,
 * restitution and collision categories taken from the rules and the bullet's buffs. Each fixed
 * tick counts down the frame-of-reference timer and pushes FrameOfReference into the body's
 * velocity-relative damping. Velocity and frame-of-reference state are written and read by path
 * for saving, while only location and rotation feed the integrity hash.
 */
namespace Garvetix.Bullets.Physics;

using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Scene2D.Physics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

abstract partial class BulletPhysics : ScenePhysicsWrapper, IBulletComponent
{
	public interface IBulletMembers
	{
		BulletPhysics Physics { set; }
	}

	readonly BulletPhysicsRules _rules;

	Vector2 _initialFrameOfReference;
	/// <summary>
	/// Counts down by the fixed interval each tick and is saved alongside the initial frame of
	/// reference.
	/// </summary>
	Time _frameOfReferenceTimeRemaining;

	public Bullet Bullet { get; }

	public SimRoot? Sim => RootNode as SimRoot;
	public GameRoot? Game => Sim?.Game;

	public virtual void GetIntegrityHash(IntegrityHash iHash)
	{
		// Velocity and the frame-of-reference timer are not part of this hash.
		Location.GetIntegrityHash(iHash);
		Rotation.GetIntegrityHash(iHash);
	}
	public virtual void WriteTo(GenericSerialWriter writer)
	{
		writer.WriteToPath("Velocity", LinearVelocity);
		writer.WriteToPath("FrameOfReference", _initialFrameOfReference);
		writer.WriteToPath("FrameOfReferenceTimeRemaining", _frameOfReferenceTimeRemaining);
	}
	public virtual void ReadFrom(GenericSerialReader reader)
	{
		LinearVelocity = reader.ReadFromPath<Vector2>("Velocity");
		_initialFrameOfReference = reader.ReadOptionalFromPath("FrameOfReference", Vector2.Zero);
		// When these paths are absent, the frame defaults to zero and the timer to infinite, so
		// the frame never runs out.
		_frameOfReferenceTimeRemaining = reader.ReadOptionalFromPath("FrameOfReferenceTimeRemaining", Time.PositiveInfinity);
	}

	static Body OnCreateBody(ScenePhysicsWrapper spw, Vector2 pos, Direction rot)
	{
		BulletPhysics self = (BulletPhysics)spw;
		var result = self.CreateBody(pos, rot);

		// Overrides the Static type the subclasses create, after the shape exists.
		result.BodyType = BodyType.Dynamic;
		result.LinearDamping = self._rules.LinearDamping.GetValue(self.Bullet.Buffs);
		result.LinearDampingRelativeToVelocity = self.FrameOfReference;
		result.AngularDamping = self._rules.AngularDamping.GetValue(self.Bullet.Buffs);
		// Restitution 1 makes bounces fully elastic.
		result.SetRestitution(1);
		result.SetCollisionCategories(Category.Cat6);
		// Bullets always sit in Cat6 but collide with other bullets only when CollidesWithBullets
		// is set; otherwise this body collides with nothing here.
		Category collidesWith = Category.None;
		if (self._rules.CollidesWithBullets)
		{
			collidesWith |= Category.Cat6;
		}
		result.SetCollidesWith(collidesWith);

		return result;
	}

	protected abstract Body CreateBody(Vector2 pos, Direction rot);

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		base.FixedUpdate(fixedUpdater, root);

		// The damping reference is refreshed every tick, so a change in FrameOfReference as the
		// timer runs down reaches the body at once.
		_frameOfReferenceTimeRemaining -= fixedUpdater.Interval;
		Body.LinearDampingRelativeToVelocity = FrameOfReference;
	}
}
