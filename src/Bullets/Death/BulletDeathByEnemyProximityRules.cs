/*
 * Tuning for proximity death; each bullet it is applied to gets one BulletDeathByEnemyProximity,
 * with no target condition.
 */
using System.Collections.Generic;
using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Bullets.Death;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DeathByEnemyProximity")]
[ReflectivePortableHashing(Explicit = true)]
class BulletDeathByEnemyProximityRules : BaseBulletDeathRules
{
	[Serialize]
	[PortableHash] public BuffableTime Interval;

	[Serialize]
	[PortableHash] public BuffableFloat Range;

	[Serialize]
	[PortableHash] public BuffableFloat StartDelay;

	/// <summary>
	/// With the default threshold and rate of 1, one detection starting from zero kills the bullet.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash] public BuffableFloat AccumulateThreshold = 1;

	[Serialize(Optional = true)]
	[PortableHash] public BuffableFloat AccumulateRate = 1;

	[Serialize(Optional = true)]
	[PortableHash] public BuffableFloat DeaccumulateRate = 1;

	[Serialize(Optional = true)]
	[PortableHash] public bool DetectsShips = true;

	/// <summary>
	/// Nearby bullets count only when this is turned on.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash] public bool DetectsBullets = false;

	/// <summary>
	/// Null lets any targetable bullet the source ship should target count.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash] public ID<BulletTargetableRules>[] DetectsBulletCategories;

	/// <summary>
	/// Maps progress from 0 to 1 onto the factor; the default returns the progress unchanged.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash] public Range<float> OutputFactorRange = new(0, 1);

	public override void AddComponents(
		SimRoot sim,
		Bullet b,
		Dictionary<ID<BulletComponentRules>, IBulletComponent> components,
		BulletParams bp)
	{
		var component = new BulletDeathByEnemyProximity(b, this);
		components.Add(ID, component);
		b.Components.Add(component);
	}
}
