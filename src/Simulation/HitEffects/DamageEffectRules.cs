/*
 * Applies flat damage and optional pooled damage from one hit to whatever the hit touched: a
 * shield, a part, a bullet or a crew member. DoEffect checks each kind against Filter and calls
 * the matching handler, so one hit can damage several targets. Each handler multiplies the
 * incoming effect scale by the game mode's damage factor, then runs a base step and a pooled step
 * in the order DoPooledDamageFirst picks. Pooled damage draws from a BulletDamagePool component on
 * the source bullet, is capped at the target's current health, and the amount spent is subtracted
 * from the pool.
 */
using System;
using Garvetix.Bullets;
using Garvetix.Bullets.Hits;
using Garvetix.Bullets.Targeting;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Parts.Defenses;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Damage")]
[ReflectivePortableHashing(Explicit = true)]
internal class DamageEffectRules : HitEffectRules
{
	/// <summary>
	/// Damage type passed to every OnHit call except crew, whose OnHit takes only an amount.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<DamageType> DamageType = Garvetix.DamageType.Default;

	/// <summary>
	/// Flat base damage, resolved through GetValue against the current hit's params on each use.
	/// </summary>
	[Serialize]
	[PortableHash]
	public BuffableInt Damage;

	/// <summary>
	/// Extra base damage per unit of the hit part's HealthPerTile; only HitPart reads it, so
	/// shields, bullets and crew never get it.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat DamagePerTileHealth;

	/// <summary>
	/// ID of a BulletDamagePool component on the source bullet; when null, no handler does pooled
	/// damage.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<BulletComponentRules>? DamagePool;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool DoPooledDamageFirst;

	/// <summary>
	/// When false, a part hit that also reports a shield gets no part damage, leaving the shield to
	/// take it alone.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool TreatShieldAsPart;

	/// <summary>
	/// HitPart also requires the DontSpawnUnderlying flag to be clear, so both must allow spawning.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool SpawnUnderlying = true;

	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy);

	/// <summary>
	/// Handlers run in the order shield, part, bullet, crew, each only when its own filter check
	/// passes.
	/// </summary>
	public override void DoEffect(HitEffectParams effectParams)
	{
		if (effectParams == null)
		{
			throw new ArgumentNullException("effectParams");
		}
		// The pushed source player covers all four handlers; the scope is disposed when the block
		// exits, also on an exception.
		using (effectParams.Sim.PushCurrentActionSourcePlayer(effectParams))
		{
			if (Filter.ValidateHitShield(effectParams.HitShield, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip))
			{
				HitShield(effectParams.HitShield, effectParams.EffectScale, effectParams);
			}
			if (Filter.ValidateHitShipAndPart(effectParams.HitPart, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags))
			{
				HitPart(effectParams.HitPart, effectParams.HitCollider, effectParams.HitShield, effectParams.EffectScale, effectParams);
			}
			if (Filter.ValidateHitBullet(effectParams.HitBullet, effectParams.SourceShip))
			{
				HitBullet(effectParams.HitBullet, effectParams.EffectScale, effectParams);
			}
			if (Filter.ValidateHitCrew(effectParams.HitCrew, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip))
			{
				HitCrew(effectParams.HitCrew, effectParams.EffectScale, effectParams);
			}
		}
	}

	private void HitPart(Part hitPart, BaseCollider hitCollider, ArcShield hitShield, float effectScale, HitEffectParams effectParams)
	{
		if (!TreatShieldAsPart && hitShield != null)
		{
			return;
		}
		// The local functions below capture effectScale, so they use this scaled value.
		effectScale *= effectParams.Sim.Mode.GetDamageFactor(effectParams.SourceShip, hitPart.Ship);
		bool spawnsUnderlying = SpawnUnderlying && (effectParams.Flags & HitEffectFlags.DontSpawnUnderlying) == 0;
		void _DoBaseDamage()
		{
			if (hitPart.Health > 0)
			{
				// E.g. Damage 10, DamagePerTileHealth 0.5 and HealthPerTile 40 give 10 + 20 = 30;
				// at effectScale 1.5 the part takes 45.
				int value = Damage.GetValue(effectParams) + (int)(DamagePerTileHealth.GetValue(effectParams) * (float)hitPart.Rules.HealthPerTile);
				hitPart.OnHit((int)((float)value * effectScale), DamageType, hitCollider, spawnsUnderlying);
			}
		}
		void _DoPooledDamage()
		{
			if (DamagePool.HasValue && hitPart.Health > 0)
			{
				BulletDamagePool bulletDamagePool = (BulletDamagePool)effectParams.SourceBullet.ComponentsByID[DamagePool.Value];
				if (bulletDamagePool.DamageRemaining > 0)
				{
					// E.g. pool 100, effectScale 0.5, part health 30: damage is min(30, 50) = 30.
					int damage = Mathx.Min(hitPart.Health, (int)((float)bulletDamagePool.DamageRemaining * effectScale));
					hitPart.OnHit(damage, DamageType, hitCollider, spawnsUnderlying);
					// Dividing by effectScale charges the pool in unscaled units, rounded up; in
					// the example 30 / 0.5 = 60 is spent, leaving 40.
					bulletDamagePool.DamageRemaining -= (int)Mathx.Ceiling((float)damage / effectScale);
				}
			}
		}
		// Order matters because the first step lowers health and the second rechecks Health > 0
		// and, for pooled damage, caps at what is left.
		if (DoPooledDamageFirst)
		{
			_DoPooledDamage();
			_DoBaseDamage();
		}
		else
		{
			_DoBaseDamage();
			_DoPooledDamage();
		}
	}

	private void HitShield(ArcShield hitShield, float effectScale, HitEffectParams effectParams)
	{
		void _DoBaseDamage()
		{
			// Base shield damage needs IsOperational, while the pooled step checks only
			// EffectiveHealth.
			if (hitShield.IsOperational)
			{
				hitShield.OnHit(effectParams.WorldPoint, (int)((float)Damage.GetValue(effectParams) * effectScale), DamageType);
			}
		}
		void _DoPooledDamage()
		{
			if (DamagePool.HasValue && hitShield.EffectiveHealth > 0)
			{
				BulletDamagePool bulletDamagePool = (BulletDamagePool)effectParams.SourceBullet.ComponentsByID[DamagePool.Value];
				if (bulletDamagePool.DamageRemaining > 0)
				{
					// Pooled shield damage ignores effectScale both when dealing and when
					// charging, so the pool loses exactly what the shield takes.
					int damage = Mathx.Min(hitShield.EffectiveHealth, bulletDamagePool.DamageRemaining);
					hitShield.OnHit(effectParams.WorldPoint, damage, DamageType);
					bulletDamagePool.DamageRemaining -= damage;
				}
			}
		}
		// Done after the local functions are declared but before either runs, so both see the
		// scaled value.
		effectScale *= effectParams.Sim.Mode.GetDamageFactor(effectParams.SourceShip, hitShield.Ship);
		if (DoPooledDamageFirst)
		{
			_DoPooledDamage();
			_DoBaseDamage();
		}
		else
		{
			_DoBaseDamage();
			_DoPooledDamage();
		}
	}

	private void HitBullet(BulletTargetable hitBullet, float effectScale, HitEffectParams effectParams)
	{
		void _DoBaseDamage()
		{
			if (hitBullet.Health > 0)
			{
				hitBullet.OnHit((int)((float)Damage.GetValue(effectParams) * effectScale), DamageType);
			}
		}
		void _DoPooledDamage()
		{
			if (DamagePool.HasValue && hitBullet.Health > 0)
			{
				BulletDamagePool bulletDamagePool = (BulletDamagePool)effectParams.SourceBullet.ComponentsByID[DamagePool.Value];
				if (bulletDamagePool.DamageRemaining > 0)
				{
					int damage = Mathx.Min(hitBullet.Health, (int)((float)bulletDamagePool.DamageRemaining * effectScale));
					hitBullet.OnHit(damage, DamageType);
					bulletDamagePool.DamageRemaining -= (int)Mathx.Ceiling((float)damage / effectScale);
				}
			}
		}
		effectScale *= effectParams.Sim.Mode.GetDamageFactor(effectParams.SourceShip, hitBullet);
		if (DoPooledDamageFirst)
		{
			_DoPooledDamage();
			_DoBaseDamage();
		}
		else
		{
			_DoBaseDamage();
			_DoPooledDamage();
		}
	}

	private void HitCrew(SpaceCrew hitCrew, float effectScale, HitEffectParams effectParams)
	{
		void _DoBaseDamage()
		{
			if (hitCrew.Health > 0)
			{
				// Crew damage carries no damage type.
				hitCrew.OnHit((int)((float)Damage.GetValue(effectParams) * effectScale));
			}
		}
		void _DoPooledDamage()
		{
			if (DamagePool.HasValue && hitCrew.Health > 0)
			{
				BulletDamagePool bulletDamagePool = (BulletDamagePool)effectParams.SourceBullet.ComponentsByID[DamagePool.Value];
				if (bulletDamagePool.DamageRemaining > 0)
				{
					int damage = Mathx.Min(hitCrew.Health, (int)((float)bulletDamagePool.DamageRemaining * effectScale));
					hitCrew.OnHit(damage);
					bulletDamagePool.DamageRemaining -= (int)Mathx.Ceiling((float)damage / effectScale);
				}
			}
		}
		effectScale *= effectParams.Sim.Mode.GetDamageFactor(effectParams.SourceShip, hitCrew);
		if (DoPooledDamageFirst)
		{
			_DoPooledDamage();
			_DoBaseDamage();
		}
		else
		{
			_DoBaseDamage();
			_DoPooledDamage();
		}
	}
}
