/*
 * Serializable, hash-tracked settings for BulletTargetHoming: a required buffed turn velocity, an
 * optional buffed delay, and options for targeting and avoidance. AddComponents creates the
 * component and registers it by rule ID and in the bullet's component list.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Immutable;

#nullable enable
namespace Garvetix.Bullets.Physics;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "TargetHoming")]
[ReflectivePortableHashing(Explicit = true)]
internal class BulletTargetHomingRules : BulletComponentRules
{
	[Serialize]
	[PortableHash]
	public BuffableAngle TurnVelocity;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool ModifiesLinearVelocity;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableTime Delay;

	/// <summary>
	/// Zero or less switches avoidance off, so ModifyDirectionForAvoidance returns true without
	/// casting rays.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public float AvoidanceRaycastDistance;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool TargetLeadPrediction;

	[Serialize(Optional = true)]
	[PortableHash]
	public float VelocityCompensation;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool AvoidsEnemies;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool AvoidsFriendlies = true;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool AvoidsJunk;

	/// <summary>
	/// Chooses which part collision layers the avoidance rays test: operational by default,
	/// structural only when enabled.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool AvoidsOperational = true;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool AvoidsStructural;

	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		BulletTargetHoming bulletTargetHoming = new BulletTargetHoming(b, this);
		components.Add(base.ID, bulletTargetHoming);
		b.Components.Add(bulletTargetHoming);
	}
}
