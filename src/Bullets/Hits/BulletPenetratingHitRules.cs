/*
 * Data-driven settings for penetrating hits. They give the penetration budget, which target kinds
 * it passes through, per-kind resistance multipliers, collision filters and the hit effect for
 * each kind of contact. AddComponents builds a BulletPenetratingHit and registers it both by rule
 * ID and in the bullet's component list.
 */
using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using System.Collections.Immutable;

#nullable enable
namespace Garvetix.Bullets.Hits;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "PenetratingHit")]
[ReflectivePortableHashing(Explicit = true)]
internal class BulletPenetratingHitRules : BulletComponentRules
{
	/// <summary>
	/// Starting budget. Values at or below zero still start at float.Epsilon, and Factor then
	/// reports 1.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat Penetration;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat? PenetrationSpeed;

	/// <summary>
	/// When one of these flags is false, touching that part type or a shield zeroes the budget
	/// instead of subtracting resistance.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool PenetratesOperational = true;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool PenetratesStructural = true;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool PenetratesShields = true;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool PenetratesFriendlies;

	[Serialize(Optional = true)]
	[PortableHash]
	public Time? SourcePartCollisionDelay;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool PenetratesBullets;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool PenetratesCrew;

	/// <summary>
	/// Multipliers applied to resistance before subtraction: 2 doubles the cost of each hit, and 0
	/// lets that kind pass for free.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public float OperationalPenetrationFactor = 1f;

	[Serialize(Optional = true)]
	[PortableHash]
	public float StructuralPenetrationFactor = 1f;

	[Serialize(Optional = true)]
	[PortableHash]
	public float ShieldPenetrationFactor = 1f;

	/// <summary>
	/// Also read from the alias SourceShipLowCollisions.
	/// </summary>
	[Serialize(Optional = true, AlternateAliases = new[] { "SourceShipLowCollisions" })]
	[PortableHash]
	public bool FriendlyShipLowCollisions = true;

	/// <summary>
	/// Also read from the alias SourceShipHighCollisions.
	/// </summary>
	[Serialize(Optional = true, AlternateAliases = new[] { "SourceShipHighCollisions" })]
	[PortableHash]
	public bool FriendlyShipHighCollisions = true;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool NonFriendlyShipLowCollisions = true;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool NonFriendlyShipHighCollisions = true;

	/// <summary>
	/// ID of another component on the same bullet whose Factor multiplies this one's. That
	/// component must be built first, or construction throws.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<BulletComponentRules>? FactorEffectsWith;

	/// <summary>
	/// The field is readonly, so serialized data fills this preset instance; defaults not present
	/// in the data remain.
	/// </summary>
	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public readonly EffectFilter ShieldCollisions = new(EffectFilter.Defaults.Enemy)
	{
		TargetedFriendlies = true,
		Self = false
	};

	/// <summary>
	/// Off by default. When AffectsBullets or AffectsCrew is set, the bullet's collision masks
	/// widen once its body is created.
	/// </summary>
	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public readonly EffectFilter BulletCollisions = new(EffectFilter.Defaults.CollisionsOff);

	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public readonly EffectFilter CrewCollisions = new(EffectFilter.Defaults.CollisionsOff);

	/* The Hit Effect triggered the first time the bullet hits an operational
	 * or structural part, respectively.
	 */
	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules? HitOperational;
	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules? HitStructural;
	/* The Hit Effect that triggers each time the bullet has entered an Operational/Structural part,
	 * respectively.
	 */
	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules? PenetratingOperational;
	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules? PenetratingStructural;
	/// <summary>
	/// Used by OnFinishedPenetratingPart after the first contact of that kind.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules? FinishedPenetratingOperational;
	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules? FinishedPenetratingStructural;

	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules? HitShield;
	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules? HitFriendly;
	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules? HitBullet;
	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules? HitCrew;

	/// <summary>
	/// Lets structural effects fire on ships the source ship otherwise could not damage.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool HitsFriendlyStructure;

	/// <summary>
	/// The component is registered twice: in the ID map, where lookups such as FactorEffectsWith
	/// find it, and in b.Components.
	/// </summary>
	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		BulletPenetratingHit bulletPenetratingHit = new BulletPenetratingHit(b, this);
		components.Add(base.ID, bulletPenetratingHit);
		b.Components.Add(bulletPenetratingHit);
	}
}
