/*
 * Configures lifetime death and attaches one such component to each bullet it is applied to,
 * optionally only to bullets with or without a target.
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
[SerialDerivedType(TypeName = "DeathByLifetime")]
[ReflectivePortableHashing(Explicit = true)]
class BulletDeathByLifetimeRules : BaseBulletDeathRules
{
	[Serialize(Optional = true)]
	[PortableHash]
	public Range<BuffableFloat>? Lifetime;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool? HasTarget;

	public override void AddComponents(
		SimRoot sim,
		Bullet b,
		Dictionary<ID<BulletComponentRules>, IBulletComponent> components,
		BulletParams bp)
	{
		// With HasTarget set, bullets whose having a target differs from it get no component;
		// HasTarget true skips bullets spawned without one.
		if (HasTarget != null)
		{
			var bulletHasTarget = bp.Target != null;
			if (bulletHasTarget != HasTarget.Value) return;
		}

		var component = new BulletDeathByLifetime(sim, b, this);
		components.Add(ID, component);
		b.Components.Add(component);
	}
}
