/*
 * Rules with no fields of their own. AddComponents creates one BulletSameShipRetarget for the
 * bullet and registers it both under this rules ID and in the bullet's component list.
 */
using Garvetix.Data;
namespace Garvetix.Bullets.Targeting;

using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using System.Collections.Generic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("SameShipRetarget")]
[ReflectivePortableHashing(Explicit = true)]
sealed class BulletSameShipRetargetRules : BulletComponentRules
{
	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		BulletSameShipRetarget component = new BulletSameShipRetarget(b);
		// Adding a second component under the same ID throws, because Dictionary.Add rejects
		// duplicate keys.
		components.Add(ID, component);
		b.Components.Add(component);
	}
}
