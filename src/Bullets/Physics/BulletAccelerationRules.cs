/*
 * Serialized and hashed rules for accelerating a bullet: a required acceleration range, plus an
 * optional over-time range and direction. AddComponents builds one BulletAcceleration per bullet.
 * It registers that component under this rules ID in the shared map and also in the bullet's own
 * component list.
 */
using Garvetix.Data;
namespace Garvetix.Bullets.Physics;

using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using System.Collections.Generic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("Acceleration")]
[ReflectivePortableHashing(Explicit = true)]
sealed class BulletAccelerationRules : BulletComponentRules
{
	[Serialize]
	[PortableHash]
	public Range<BuffableFloat> Acceleration;
	[Serialize(Optional = true)]
	[PortableHash]
	public Range<BuffableTime> AccelerationOverTime;
	[Serialize(Optional = true)]
	[PortableHash]
	public AccelerationDirection Direction;

	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		BulletAcceleration component = new BulletAcceleration(b, this);
		// Dictionary.Add throws if this rules ID is already in the map, so each rules entry can
		// add only one component per bullet.
		components.Add(ID, component);
		b.Components.Add(component);
	}
}
