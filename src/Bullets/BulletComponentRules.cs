/*
 * Base class for the rule entries in a bullet's Components list. While the bullet is being
 * constructed, each entry attaches its components to the bullet and registers them in the bullet's
 * dictionary. BulletRules assigns ID from the component node's name.
 */
using System.Collections.Generic;

using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;

using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;

using OBJECTTEXT = Halfling.ObjectText;

namespace Garvetix.Bullets
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true, ValueFieldName = "")]
	[ReflectivePortableHashing(Explicit = true)]
	abstract class BulletComponentRules
	{
		[PortableHash]
		public ID<BulletComponentRules> ID;

		/// <summary>
		/// Called once per entry from the Bullet constructor, so one of these entries must set the
		/// bullet's physics.
		/// </summary>
		public abstract void AddComponents(SimRoot sim, Bullet b,
			Dictionary<ID<BulletComponentRules>, IBulletComponent> components,
			BulletParams bp);
	}
}
