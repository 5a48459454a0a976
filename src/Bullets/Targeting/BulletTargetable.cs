/*
 * Makes a bullet able to be hit and destroyed by other attacks. Health starts from the buffed
 * maximum scaled by the bullet parameters' health fraction. Body events tag the physics fixtures
 * with extra collision categories and keep a position in the simulation's targetable-bullet
 * container, so that target searches can find the bullet. Hits lower health after a
 * per-damage-type resistance that grows with damage taken, and the bullet dies at zero or below.
 */
using Garvetix.Data;
namespace Garvetix.Bullets.Targeting;

using Garvetix.Bullets.Death;
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers2D;
using Halfling.Graphics;
using Halfling.Physics2D.Dynamics;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;

sealed class BulletTargetable : BaseBulletDeath, IBulletComponentFactor
{
	/// <summary>
	/// Key into TargetableBullets; null until the physics body has been created.
	/// </summary>
	int? _geoKey;

	[Serialize(Alias = "_health")]
	public int Health { get; private set; }

	/// <summary>
	/// With a maximum of 100 and Health 25 this gives 0.75; it exceeds 1 once Health goes negative.
	/// </summary>
	public float DamageFraction => 1f - (float)Health / Rules.Health.GetValue(Bullet);

	public BulletTargetableRules Rules { get; }

	/// <summary>
	/// Remaining health as a fraction, clamped at zero so overkill never gives a negative factor.
	/// </summary>
	float IBulletComponentFactor.Factor => Mathx.Max((float)Health / Rules.Health.GetValue(Bullet), 0f);

	public BulletTargetable(Bullet b, BulletTargetableRules rules, BulletParams bp) : base(b, rules)
	{
		Rules = rules;
		// Rounded up, so a maximum of 10 with a health fraction of 0.25 gives 2.5, which becomes
		// 3.
		Health = (int)Math.Ceiling(rules.Health.GetValue(b.Buffs) * bp.HealthFraction);
		FixedUpdateBucket = 2;

		Bullet.Physics.CreatedBody += OnCreatedBody;
		// These handlers register the bullet in the spatial container and remove it again,
		// following the body's lifetime.
		Bullet.Physics.DestroyingBody += OnDestroyingBody;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		Health.GetIntegrityHash(iHash);
	}

	public void OnHit(int damage, ID<DamageType>? damageType = null)
	{
		// Hits after the bullet is marked for destruction are ignored, so Die is not reached
		// again.
		if (!Bullet.IsMarkedForDestruction)
		{
			float resist = damageType is not null ? GetDamageResistance(damageType.Value) : 0f;
			// Rounded up after resistance: 10 damage at 0.25 resistance is 7.5, which becomes 8.
			int dmg = (int)Math.Ceiling(damage * (1f - resist));
			Health -= dmg;

			if (Health <= 0)
			{
				Die();
			}
		}
	}

	public bool MatchesCategories(ID<BulletTargetableRules>[] categories)
	{
		if (categories == null) throw new ArgumentNullException(nameof(categories));

		if (Rules.TargetCategory is null) return false;
		for (int i = 0; i < categories.Length; ++i)
		{
			if (Rules.TargetCategory.Value == categories[i]) return true;
		}
		return false;
	}
	public bool MatchesCategories(HashSet<ID<BulletTargetableRules>> categories)
	{
		if (categories == null) throw new ArgumentNullException(nameof(categories));

		if (Rules.TargetCategory is null) return false;
		return categories.Contains(Rules.TargetCategory.Value);
	}

	void OnCreatedBody(object? sender, EventArgs e)
	{
		Bullet.Physics.Body.UserData = this;
		for (int i = 0; i < Bullet.Physics.Body.FixtureList.Count; i++)
		{
			var fixture = Bullet.Physics.Body.FixtureList[i];
			// Cat7 is added on top of the bullet's existing category, and Cat8 on top of whatever
			// it already collides with.
			fixture.CollisionCategories |= Category.Cat7;
			fixture.CollidesWith |= Category.Cat8;
		}
		_geoKey = Sim.Bullets.TargetableBullets.AddGetKey(this, (Vector2)Bullet.Physics.Body.WorldCenter);
	}
	void OnDestroyingBody(object? sender, EventArgs e)
	{
		Bullet.Physics.Body.UserData = null!;
		Sim.Bullets.TargetableBullets.Remove(_geoKey!.Value);
	}
	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		if (_geoKey is not null)
		{
			// Keeps the container position at the body centre so target searches measure from the
			// current location.
			Sim.Bullets.TargetableBullets.Move(_geoKey!.Value, (Vector2)Bullet.Physics.Body.WorldCenter);
		}
	}
	protected override bool SetsBarrierOnDeath() => true;

	public float GetDamageResistance(ID<DamageType> damageType)
	{
		if (Rules.DamageResistances.TryGetValue(damageType, out var resist))
		{
			// Interpolates from Min at full health toward Max as DamageFraction rises, so a bullet
			// at half health gets the midpoint.
			return Mathx.Lerp(resist.Min.GetValue(Bullet), resist.Max.GetValue(Bullet), DamageFraction);
		}
		return 0f;
	}
}
