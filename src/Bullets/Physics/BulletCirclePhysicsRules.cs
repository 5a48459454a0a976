/*
 * Serialized and hashed rules for a circular bullet body. AddComponents builds a
 * BulletCirclePhysics from the bullet parameters' inherited velocity and frame of reference. It
 * adds that component both to the rules-ID map and to the bullet's components.
 */
using Garvetix.Data;
namespace Garvetix.Bullets.Physics;

using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using System.Collections.Generic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("CirclePhysics")]
[ReflectivePortableHashing(Explicit = true)]
sealed class BulletCirclePhysicsRules : BulletPhysicsRules
{
	[Serialize]
	[PortableHash]
	public float Radius;
	[Serialize]
	[PortableHash]
	public float Density;

	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		BulletCirclePhysics component = new BulletCirclePhysics(sim, b, this, bp.InheritedVelocity, bp.FrameOfReference);
		components.Add(ID, component);
		b.Components.Add(component);
	}
}
