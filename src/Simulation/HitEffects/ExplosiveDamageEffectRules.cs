/*
 * Supplies the pieces BaseExplosiveEffectRules asks for: the total damage, a HitInfo of per-point
 * settings, and a list of objects near the blast, each wrapped in a Proxy. Proxy gives one view of
 * a part, shield, bullet or crew member, covering remaining and max points, absorption, resistance
 * and anchor ship, by switching on the wrapped object's runtime type. FindAffectedObjects gathers
 * candidates for each category Filter allows and records each one's distance from the blast centre
 * and its slice range from GetSliceRange. Values set per NDamage points are turned into per-point
 * rates in GetHitInfo.
 */
using System;
using System.Collections.Generic;
using Garvetix.Bullets.Hits;
using Garvetix.Bullets.Targeting;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Dynamics;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ExplosiveDamage")]
[ReflectivePortableHashing(Explicit = true)]
internal partial class ExplosiveDamageEffectRules : BaseExplosiveEffectRules<ExplosiveDamageEffectRules.Proxy, ExplosiveDamageEffectRules.HitInfo>
{
	/// <summary>
	/// Per-point settings built once by GetHitInfo and handed to each proxy's resistance and hit
	/// calls.
	/// </summary>
	public struct HitInfo
	{
		public float FireChancePerDamage;

		public float ImpulsePerDamage;

		public float CrewKillChance;

		public ID<DamageType> DamageType;

		public bool SpawnUnderlying;
	}

	public readonly partial struct Proxy : IProxy
	{
		private readonly object _obj;

		private readonly Vector2 _shieldPoint;

		private readonly IntVector2 _cell;

		/// <summary>
		/// When true, GetResistance returns 1 whatever the damage type or wrapped object.
		/// </summary>
		private readonly bool _blocksAllDamage;

		public float Distance { get; }

		public Range<int> SliceRange { get; }

		/// <summary>
		/// Any wrapped object that is not a part, shield, bullet or crew member throws here and in
		/// the other switches.
		/// </summary>
		public int RemainingPoints => _obj switch
		{
			Part part => part.Health, 
			ArcShield arcShield => arcShield.EffectiveHealth, 
			BulletTargetable bulletTargetable => bulletTargetable.Health, 
			SpaceCrew spaceCrew => spaceCrew.Health, 
			_ => throw new Exception("Internal error."), 
		};

		public int MaxPoints => _obj switch
		{
			Part part => part.Rules.MaxHealth, 
			ArcShield arcShield => arcShield.MaxEffectiveHealth, 
			BulletTargetable bulletTargetable => bulletTargetable.Rules.Health.GetValue(bulletTargetable.Bullet), 
			SpaceCrew spaceCrew => spaceCrew.Rules.Health, 
			_ => throw new Exception("Internal error."), 
		};

		/// <summary>
		/// Crew always report absorption 1.
		/// </summary>
		public float Absorption => _obj switch
		{
			Part part => part.GetExplosiveDamageAbsorption(), 
			ArcShield arcShield => arcShield.GetExplosiveDamageAbsorption(), 
			BulletTargetable bulletTargetable => bulletTargetable.Rules.ExplosiveDamageAbsorption.GetValue(bulletTargetable.Bullet), 
			SpaceCrew => 1f, 
			_ => throw new Exception("Internal error."), 
		};

		/// <summary>
		/// Only parts and shields belong to a ship; bullets and crew give null.
		/// </summary>
		public Ship AnchorShip => _obj switch
		{
			Part part => part.Ship, 
			ArcShield arcShield => arcShield.Ship, 
			BulletTargetable or SpaceCrew => null, 
			_ => throw new Exception("Internal error."), 
		};

		/// <summary>
		/// Bullets and crew are built with the default cell and shield point, leaving those two
		/// values unused for them.
		/// </summary>
		public Proxy(object obj, float distance, Range<int> sliceRange, IntVector2 cell = default(IntVector2), Vector2 shieldPoint = default(Vector2), bool blocksAllDamage = false)
		{
			_obj = obj;
			_cell = cell;
			_blocksAllDamage = blocksAllDamage;
			_shieldPoint = shieldPoint;
			Distance = distance;
			SliceRange = sliceRange;
		}

		public float GetResistance(in HitInfo hitInfo)
		{
			if (_blocksAllDamage)
			{
				return 1f;
			}
			if (_obj is Part part)
			{
				return part.GetDamageResistance(hitInfo.DamageType, null);
			}
			if (_obj is ArcShield arcShield)
			{
				return arcShield.GetDamageResistance(hitInfo.DamageType);
			}
			if (_obj is BulletTargetable bulletTargetable)
			{
				return bulletTargetable.GetDamageResistance(hitInfo.DamageType);
			}
			// Crew have no resistance, so every damage type counts in full against them.
			if (_obj is SpaceCrew)
			{
				return 0f;
			}
			throw new Exception("Internal error.");
		}

		/// <summary>
		/// Explicit interface members forward to the struct's own methods.
		/// </summary>
		float IProxy.GetResistance(in HitInfo hitInfo)
		{
			return GetResistance(in hitInfo);
		}

		void IProxy.OnHit(SimRoot sim, int amount, in EffectInfo effectInfo, HitEffectParams effectParams, in HitInfo hitInfo)
		{
			OnHit(sim, amount, in effectInfo, effectParams, in hitInfo);
		}
	}

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<DamageType> DamageType = Garvetix.DamageType.Explosive;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool SpawnUnderlying = true;

	[Serialize]
	[PortableHash]
	public BuffableInt TotalDamage;

	/// <summary>
	/// Divisor for the per-NDamage fields; e.g. FireChancePerNDamage 0.2 with NDamage 10 gives 0.02
	/// fire chance per damage point.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public int NDamage = 1;

	/// <summary>
	/// Unlike DamageEffectRules, bullets are excluded by default.
	/// </summary>
	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy)
	{
		Bullets = false
	};

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat FireChancePerNDamage;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat ImpulsePerNDamage;

	/// <summary>
	/// Defaults to 1, copied straight into HitInfo without the NDamage division.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat CrewKillChance = 1f;

	protected override int GetTotalAmount(HitEffectParams effectParams)
	{
		// The factor comes from the hit ship if any, else the hit bullet, else the hit crew, else
		// 1; e.g. TotalDamage 200 with factor 0.75 gives 150.
		float damageFactor = ((effectParams.HitShip != null) ? effectParams.Sim.Mode.GetDamageFactor(effectParams.SourceShip, effectParams.HitShip) : ((effectParams.HitBullet != null) ? effectParams.Sim.Mode.GetDamageFactor(effectParams.SourceShip, effectParams.HitBullet) : ((effectParams.HitCrew == null) ? 1f : effectParams.Sim.Mode.GetDamageFactor(effectParams.SourceShip, effectParams.HitCrew))));
		return (int)((float)TotalDamage.GetValue(effectParams) * damageFactor);
	}

	protected override HitInfo GetHitInfo(HitEffectParams effectParams)
	{
		HitInfo result = default(HitInfo);
		result.FireChancePerDamage = FireChancePerNDamage.GetValue(effectParams) / (float)NDamage;
		result.ImpulsePerDamage = ImpulsePerNDamage.GetValue(effectParams) / (float)NDamage;
		result.CrewKillChance = CrewKillChance.GetValue(effectParams);
		result.DamageType = DamageType;
		result.SpawnUnderlying = SpawnUnderlying;
		return result;
	}

	protected override void FindAffectedObjects(List<Proxy> objects, EffectInfo effectInfo, float maxRadius, HitEffectParams effectParams)
	{
		// Every allowed category appends to the same list, so one object list mixes parts,
		// shields, bullets and crew.
		if (Filter.Ships)
		{
			FindDamageableParts(objects, effectParams.Sim, effectInfo, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags, maxRadius);
		}
		if (Filter.Shields)
		{
			FindDamageableShields(objects, effectParams.Sim, effectInfo, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, maxRadius);
		}
		if (Filter.Bullets)
		{
			FindDamageableBullets(objects, effectParams.Sim, effectInfo, effectParams.SourceShip, maxRadius);
		}
		if (Filter.Crew)
		{
			FindDamageableCrew(objects, effectParams.Sim, effectInfo, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, maxRadius);
		}
	}

	private void FindDamageableParts(List<Proxy> objects, SimRoot sim, EffectInfo effectInfo, Ship sourceShip, int? sourcePlayerIndex, Ship targetShip, HitEffectFlags flags, float maxRadius)
	{
		Circle circle = new Circle(effectInfo.WorldLoc, maxRadius);
		using TempList<Ship> ships = TempList<Ship>.Alloc();
		// Broad query for ships touching the blast circle; each ship that passes the filter is
		// searched part by part.
		sim.Ships.DetFindIntersectingWith(circle, ships);
		foreach (Ship ship in ships)
		{
			if (Filter.ValidateHitShip(ship, sourceShip, sourcePlayerIndex, targetShip))
			{
				FindDamageablePartsOnShip(objects, ship, sourceShip, sourcePlayerIndex, targetShip, flags, effectInfo, maxRadius);
			}
		}
	}

	private void FindDamageableShields(List<Proxy> objects, SimRoot sim, EffectInfo effectInfo, Ship sourceShip, int? sourcePlayerIndex, Ship targetShip, float maxRadius)
	{
		float sqrMaxRadius = maxRadius.Squared();
		Rect boundingRect = new Circle(effectInfo.WorldLoc, maxRadius).BoundingRect;
		AABB queryBox = boundingRect;
		// Queries physics fixtures in category Cat9 inside the square that bounds the blast
		// circle, passing each one to Test along with the exact radius and its square.
		sim.PhysicsWorld.QueryAABB((Fixture fixture) => Test(fixture, objects, sim, effectInfo, maxRadius, sqrMaxRadius, sourceShip, sourcePlayerIndex, targetShip), ref queryBox, Category.Cat9);
	}

	private void FindDamageableBullets(List<Proxy> objects, SimRoot sim, EffectInfo effectInfo, Ship sourceShip, float maxRadius)
	{
		Circle circle = new Circle(effectInfo.WorldLoc, maxRadius);
		using TempList<Geo<BulletTargetable, Vector2>> bullets = TempList<Geo<BulletTargetable, Vector2>>.Alloc();
		// The tree query is only a broad pass; the strict squared-distance test below drops
		// bullets that fall outside the circle.
		sim.Bullets.TargetableBullets.FindIntersectsWith(circle, bullets, uint.MaxValue);
		float sqrMaxRadius = maxRadius.Squared();
		foreach (var (bulletTargetable, bulletLoc) in bullets)
		{
			float distanceSquared = bulletLoc.DistanceSquaredTo(effectInfo.WorldLoc);
			if (!(distanceSquared < sqrMaxRadius) || !Filter.ValidateHitBullet(bulletTargetable, sourceShip))
			{
				continue;
			}
			// The square root is taken only for bullets that pass both checks.
			float distance = effectInfo.WorldLoc.DistanceTo(bulletLoc);
			Range<int> sliceRange = GetSliceRange(bulletLoc, effectInfo);
			objects.Add(new Proxy(bulletTargetable, distance, sliceRange, default(IntVector2), default(Vector2)));
		}
	}

	private void FindDamageableCrew(List<Proxy> objects, SimRoot sim, EffectInfo effectInfo, Ship sourceShip, int? sourcePlayerIndex, Ship targetShip, float maxRadius)
	{
		Circle circle = new Circle(effectInfo.WorldLoc, maxRadius);
		using TempList<SpaceCrew> spaceCrew = TempList<SpaceCrew>.Alloc();
		sim.Crew.DetFindSpaceCrewIntersectingWith(circle, spaceCrew);
		float sqrMaxRadius = maxRadius.Squared();
		foreach (SpaceCrew crew in spaceCrew)
		{
			Vector2 detWorldLocation = crew.DetWorldLocation;
			float distanceSquared = detWorldLocation.DistanceSquaredTo(effectInfo.WorldLoc);
			// Crew are measured from DetWorldLocation and need to lie strictly inside the radius
			// and pass the crew filter.
			if (distanceSquared < sqrMaxRadius && Filter.ValidateHitCrew(crew, sourceShip, sourcePlayerIndex, targetShip))
			{
				objects.Add(new Proxy(crew, effectInfo.WorldLoc.DistanceTo(detWorldLocation), GetSliceRange(detWorldLocation, effectInfo)));
			}
		}
	}
}
