/*
 * Bullet death rules read under the type name DeathBySpeed. They hold an optional minimum and
 * maximum speed and a frame-of-reference flag, and all three go into the portable hash.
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
	[SerialDerivedType(TypeName = "DeathBySpeed")]
	[ReflectivePortableHashing(Explicit = true)]
	class BulletDeathBySpeedRules : BaseBulletDeathRules
	{
		[Serialize(Optional = true)] [UsedImplicitly] [PortableHash]
		public BuffableFloat? MinSpeed;

		[Serialize(Optional = true)] [UsedImplicitly] [PortableHash]
		public BuffableFloat? MaxSpeed;

		[Serialize(Optional = true)] [UsedImplicitly] [PortableHash]
		public bool RelativeToFrameOfReference;

		public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
		{
			var comp = new BulletDeathBySpeed(b, this);
			// Dictionary.Add throws if a component is already registered under this rule's ID; the
			// component is also added to the bullet itself.
			components.Add(ID, comp);
			b.Components.Add(comp);
		}
	}
}
