/*
 * Serialized and hashed settings shared by every bullet physics shape: buffable damping, whether
 * bullets collide with each other, a random extra speed range, and how long the frame of reference
 * lasts.
 */
namespace Garvetix.Bullets.Physics;

using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
abstract class BulletPhysicsRules : BulletComponentRules
{
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat LinearDamping;
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat AngularDamping;
	[Serialize(Optional = true)]
	[PortableHash]
	public bool CollidesWithBullets;
	[Serialize(Optional = true)]
	[PortableHash]
	public Range<BuffableFloat> RandomExtraSpeed;
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableTime FrameOfReferenceDuration = Time.PositiveInfinity;
}
