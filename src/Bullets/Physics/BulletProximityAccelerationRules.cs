/*
 * Serializable, hash-tracked settings for BulletProximityAcceleration: a buffed range and
 * acceleration, a falloff value, and flags choosing whether ships, enemies, friendlies or listed
 * bullet categories count. AddComponents creates the component and registers it by rule ID and in
 * the bullet's component list.
 */
using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;

#nullable enable
namespace Garvetix.Bullets.Physics;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ProximityAcceleration")]
[ReflectivePortableHashing(Explicit = true)]
internal class BulletProximityAccelerationRules : BulletComponentRules
{
	/// <summary>
	/// Range and Acceleration have no Optional flag, unlike every other setting here.
	/// </summary>
	[Serialize]
	[PortableHash]
	public BuffableFloat Range;

	[Serialize]
	[PortableHash]
	public BuffableFloat Acceleration;

	[Serialize(Optional = true)]
	[PortableHash]
	public float Falloff = 1f;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool AccelerateTowardsBullets;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<BulletTargetableRules>[]? AccelerateTowardsBulletCategories;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool AccelerateTowardsFriendlies;

	/// <summary>
	/// Ships and enemies count by default; friendlies and bullets must be switched on.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool AccelerateTowardsShips = true;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool AccelerateTowardsEnemies = true;

	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		BulletProximityAcceleration bulletProximityAcceleration = new BulletProximityAcceleration(b, this);
		components.Add(base.ID, bulletProximityAcceleration);
		b.Components.Add(bulletProximityAcceleration);
	}
}
