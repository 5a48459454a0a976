namespace Garvetix.Bullets.Death;

using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;

abstract class BaseBulletDeath : BulletComponent
{
	readonly BaseBulletDeathRules _rules;

	protected BaseBulletDeath(Bullet b, BaseBulletDeathRules rules)
		: base(b)
	{
		_rules = rules;
	}

	/// <summary>
	/// Defaults to false. Subclasses override it to place a barrier on death.
	/// </summary>
	protected virtual bool SetsBarrierOnDeath() => false;

	/// <summary>
	/// Kills the bullet from this component. The rules' OnDeath hit happens where the bullet is,
	/// its effects scaled by the factor of the FactorEffectsWith component when there is one: the
	/// hit effects are queued to run deterministically and the media effects are played. The
	/// bullet is then marked for destruction, drawn only up to collisionPoint when one is given.
	/// A bullet already marked dies only once.
	/// </summary>
	protected void Die(Vector2? collisionPoint = null)
	{
		if (Bullet.IsMarkedForDestruction)
			return;

		var sim = Sim;
		if (_rules.OnDeath is { } onDeath && sim is not null)
		{
			float scale = _rules.FactorEffectsWith is { } factorID
				&& Bullet.ComponentsByID.TryGetValue(factorID, out var factorComponent)
				&& factorComponent is IBulletComponentFactor factor
				? factor.Factor
				: 1f;
			var worldPoint = Bullet.Physics.Location;

			if (onDeath.HitEffects is not null)
			{
				var effectParams = HitEffectParams.Alloc(sim, worldPoint, Bullet.Buffs);
				effectParams.WorldVelocity = Bullet.Physics.LinearVelocity;
				effectParams.FrameOfReference = Bullet.Physics.FrameOfReference;
				effectParams.WorldDirection = Bullet.Rotation;
				effectParams.SourceShip = Bullet.SourceShip;
				effectParams.SourcePart = Bullet.SourcePart;
				effectParams.SourceBullet = Bullet;
				effectParams.Target = Bullet.Target;
				effectParams.TargetShip = Bullet.TargetShip;
				effectParams.EffectScale = scale;
				sim.EnqueueDeterministic(Bullet.SourceShip?.UniqueID ?? default, onDeath.HitEffects, effectParams);
				effectParams.Release();
			}

			if (onDeath.MediaEffects is not null)
			{
				var mediaEffect = MultiMediaEffectNode.Alloc(onDeath.MediaEffects, sim, worldPoint, Bullet.Rotation);
				mediaEffect.Parameters.FrameOfReference = Bullet.Physics.FrameOfReference;
				mediaEffect.Parameters.WorldVelocity = Bullet.Physics.LinearVelocity;
				mediaEffect.Parameters.Intensity = scale;
				mediaEffect.PlayOneShot();
			}
		}

		Bullet.MarkForDestruction(collisionPoint, SetsBarrierOnDeath());
	}
}
