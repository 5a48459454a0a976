/*
 * Serialized and hashed rules for a box-shaped bullet body. AddComponents builds a
 * BulletBoxPhysics that starts from the bullet parameters' inherited velocity and frame of
 * reference, and registers it in the map and in the bullet's component list.
 */
using Garvetix.Data;
namespace Garvetix.Bullets.Physics;

using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using System.Collections.Generic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("BoxPhysics")]
[ReflectivePortableHashing(Explicit = true)]
sealed class BulletBoxPhysicsRules : BulletPhysicsRules
{
	/// <summary>
	/// X is passed to CreateRectangle as the width and Y as the height.
	/// </summary>
	[Serialize]
	[PortableHash]
	public Vector2 Size;
	[Serialize]
	[PortableHash]
	public float Density;

	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		BulletBoxPhysics component = new BulletBoxPhysics(sim, b, this, bp.InheritedVelocity, bp.FrameOfReference);
		components.Add(ID, component);
		b.Components.Add(component);
	}
}
