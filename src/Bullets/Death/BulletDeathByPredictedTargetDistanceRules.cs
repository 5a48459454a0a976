/*
 * Configures predicted-target-distance death; each bullet it is applied to gets one component,
 * with no target condition.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;

namespace Garvetix.Bullets.Death;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DeathByPredictedTargetDistance")]
[ReflectivePortableHashing(Explicit = true)]
class BulletDeathByPredictedTargetDistanceRules : BaseBulletDeathRules
{
	/// <summary>
	/// Added to the predicted distance, so a negative Min can end the budget before the impact
	/// point.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public Range<BuffableFloat> RandomOffset;

	public override void AddComponents(
		SimRoot sim,
		Bullet b,
		Dictionary<ID<BulletComponentRules>, IBulletComponent> components,
		BulletParams bp)
	{
		var component = new BulletDeathByPredictedTargetDistance(b, this);
		components.Add(ID, component);
		b.Components.Add(component);
	}
}
