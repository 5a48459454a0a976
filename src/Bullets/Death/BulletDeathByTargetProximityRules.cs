/*
 * Bullet death rules read under DeathByTargetProximity; their one setting, the buffable Proximity
 * distance, is part of the portable hash.
 */
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;
using JetBrains.Annotations;
using Halfling;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Simulation;
using Garvetix.Ships.Buffs;

namespace Garvetix.Bullets.Death
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DeathByTargetProximity")]
	[ReflectivePortableHashing(Explicit = true)]
	class BulletDeathByTargetProximityRules : BaseBulletDeathRules
	{
		[Serialize(Optional = true)] [UsedImplicitly] [PortableHash]
		public BuffableFloat Proximity;

		public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
		{
			var comp = new BulletDeathByTargetProximity(b, this);
			// Registers the component both under this rule's ID, where a duplicate ID throws, and
			// on the bullet itself.
			components.Add(ID, comp);
			b.Components.Add(comp);
		}
	}
}
