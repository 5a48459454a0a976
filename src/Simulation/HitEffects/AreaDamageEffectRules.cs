using System;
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

namespace Garvetix.Simulation.HitEffects
{
	/// <summary>
	/// The damage delt to an object of type T is
	/// (Damage * falloff * effectStrength * SimRoot.DamageFactor) where:
	/// Falloff controls how the damage applied to the target decreases based
	/// on its distance to the center of the explosion.
	/// The damage applied to the target is (Damage * falloff).
	/// We can calculate the area under the curve as the upper bound on the
	/// total damage we can apply.
	/// Ex: The area under the curve for Falloff =1:
	///   ^
	///   |\
	///   |~\
	///   |~~\
	/// Ex: The area under the curve for Falloff =2:
	///   ^
	///   |\
	///   |~\
	///   |~~\
	///   |~~~\
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("AreaDamage")]
	[ReflectivePortableHashing(Explicit = true)]
	class AreaDamageEffectRules : HitEffectRules
	{
		[Serialize]
		[PortableHash]
		public BuffableInt Damage;
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat DamagePerTileHealth;
		/// <summary> Controls how the total damage applied to a target is calculated. </summary>
		[Serialize]
		[PortableHash]
		public BuffableFloat Radius;

		[Serialize(Optional = true)]
		[PortableHash]
		public ID<DamageType> DamageType = Garvetix.DamageType.Default;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool SpawnUnderlying = true;

		/// <summary> How quickly damage falls off over the distance of the blast.
		/// Use one for linear, two for quadratic. Higher falloff values will
		/// increase the total damage of the effect. </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat Falloff = 1;

		[Serialize(Optional = true, ReadContentOnly = true)]
		[PortableHash]
		public readonly EffectFilter Filter = new(EffectFilter.Defaults.Enemy)
		{
			Bullets = false,
		};

		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat CrewKillChance = 1;

		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableTime Delay;

		[Serialize(Optional = true)]
		[PortableHash]
		public float RadiusEffectScaleExponent;

		public override async void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException(nameof(effectParams));

			var damage = Damage.GetValue(effectParams);
			var damagePerTileHealth = DamagePerTileHealth.GetValue(effectParams);
			// The area under the curve where:
			// - y measures the percentage of damage dealt to the target.
			// - x measures the distance of the target to the center of the explosion.
			// Has a max value of MaxRadius.
			var effectRadiusExponent = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
			var effectRadius = Radius.GetValue(effectParams) * effectRadiusExponent;
			// Nothing is retained or delayed when the effect would do nothing; a negative radius
			// also exits here, while a negative damage goes on.
			if (damage == 0 || effectRadius <= 0)
				return;

			// Keeps the params alive across the await below, because the caller may release them
			// once this async void method returns.
			using var _ = effectParams.Retain();
			var delay = Delay.GetValue(effectParams);

			// The blast center is only known after the delay, since the hit point can move with
			// the hit ship while waiting.
			var center = await DoDelay(delay, effectParams.WorldPoint, effectParams.HitShip, effectParams.Sim);

			Circle worldCircle = new(center, effectRadius);
			// Sets the acting player for every damage call below; disposing it at method end
			// restores the previous one.
			using var popPlayer = effectParams.Sim.PushCurrentActionSourcePlayer(effectParams);

			var falloff = Falloff.GetValue(effectParams);

			// Shields are damaged before ships, so a shield hit always lands in the same blast
			// before the tiles behind it.
			if (Filter.Shields)
				DamageShields(
					effectParams.Sim, worldCircle,
					effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip,
					damage, falloff,
					effectParams.EffectScale);
			if (Filter.Ships)
				DamageShips(effectParams.Sim, worldCircle,
					effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags,
					damage, damagePerTileHealth, falloff,
					effectParams.EffectScale,
					SpawnUnderlying && (effectParams.Flags & HitEffectFlags.DontSpawnUnderlying) == 0);
			if (Filter.Bullets)
				DamageBullets(
					effectParams.Sim, worldCircle,
					effectParams.SourceShip, damage, falloff,
					effectParams.EffectScale);
			if (Filter.Crew)
				DamageCrew(effectParams.Sim, worldCircle,
					effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip,
					damage, falloff, effectParams.EffectScale, CrewKillChance.GetValue(effectParams));
		}

		void DamageShips(
			SimRoot sim, Circle worldCircle, Ship? sourceShip, int? sourcePlayerIndex, Ship? targetShip, HitEffectFlags flags,
			int damage, float damagePerTileHealth, float falloff, float effectScale, bool spawnUnderlying)
		{
			using var shipsToDamage = TempList<Ship>.Alloc();
			sim.Ships.DetFindIntersectingWith(worldCircle, shipsToDamage);
			foreach (var ship in shipsToDamage)
			{
				if (!Filter.ValidateHitShip(ship, sourceShip, sourcePlayerIndex, targetShip))
					continue;

				// Moves the circle into ship-local space, where one unit is one tile, so tile
				// cells can be tested directly.
				var shipCircle = ship.DetTransformShapeFromWorld(worldCircle);
				DamageShip(sim, ship, shipCircle, sourceShip, sourcePlayerIndex, targetShip, flags, damage, damagePerTileHealth, falloff, effectScale, spawnUnderlying);
			}
		}

		void DamageShip(SimRoot sim, Ship ship, Circle shipCircle,
			Ship? sourceShip, int? sourcePlayerIndex, Ship? targetShip, HitEffectFlags flags,
			int damagePerTile, float damagePerTileHealth,
			float falloff, float effectScale, bool spawnUnderlying)
		{
			// Bounding box of the circle in tile cells; a cell is counted only if its center lies
			// strictly inside the radius.
			int left = (int)Mathx.Floor(shipCircle.Center.X - shipCircle.Radius);
			int right = (int)Mathx.Floor(shipCircle.Center.X + shipCircle.Radius);
			int bottom = (int)Mathx.Floor(shipCircle.Center.Y - shipCircle.Radius);
			int top = (int)Mathx.Floor(shipCircle.Center.Y + shipCircle.Radius);
			var radiusSquared = shipCircle.Radius.Squared();

			// Stores squared distances; the sort order is the same as for plain distances, so the
			// root is taken only for tiles that are hit.
			using var seen = TempList<(IntVector2 cell, float distance)>.Alloc();
			for (var y = bottom; y <= top; y++)
			{
				for (var x = left; x <= right; x++)
				{
					var tileCenter = new Vector2(x + 0.5f, y + 0.5f);
					var distanceSquared = tileCenter.DistanceSquaredTo(shipCircle.Center);
					if (distanceSquared < radiusSquared)
						seen.Add((new IntVector2(x, y), distanceSquared));
				}
			}
			// Sort cells such that the ones closest to the source of the
			// damage get damaged first.
			seen.Sort((a, b) => a.distance.CompareTo(b.distance));
			foreach (var (cell, distanceSquared) in seen)
			{
				// Multi-tile parts are looked up once per covered cell, so a large part is hit
				// once for each of its cells in range.
				var part = ship.Parts[cell, PartRectType.Physical];
				if (part == null || !Filter.ValidateHitShipAndPart(part, sourceShip, sourcePlayerIndex, targetShip, flags))
					continue;

				var distance = Mathx.Sqrt(distanceSquared);
				// The area under the curve where the max value is
				// the radius of the effect.
				var strength = Mathx.Pow(Mathx.InverseLerp(shipCircle.Radius, 0, distance), falloff);
				// Example: damage 100, DamagePerTileHealth 0.5 and 400 health per tile give 100 +
				// 200 = 300 before strength and scaling.
				var damageForPart = damagePerTile + (int)(damagePerTileHealth * part.Rules.HealthPerTile);
				// Truncation toward zero drops fractional damage, so tiles near the edge can end
				// up with none.
				var damage = (int)(damageForPart * strength * effectScale * sim.Mode.GetDamageFactor(sourceShip, ship));
				if (damage == 0)
					continue;

				part.OnHit(damage, DamageType, null, spawnUnderlying);
			}
		}

		void DamageShields(
			SimRoot sim, Circle worldCircle, Ship? sourceShip, int? sourcePlayerIndex,
			Ship? targetShip, int damagePerMeter, float falloff,
			float effectScale)
		{
			var bb = (AABB)worldCircle.BoundingRect;
			using var shieldsToDamage = TempList<(ArcShield shield, float distance)>.Alloc();
			sim.PhysicsWorld.QueryAABB(fixture =>
			{
				// Only enabled shields whose ship blocks ship-to-ship collisions are counted; each
				// shield is recorded with the squared distance to its nearest point on the blast.
				if (fixture.UserData is ArcShield { IsOperational: true, Ship.IsBlockingShipToShipCollisions: true  } shield)
				{
					// The nearest point of the arc: straight toward the blast when that direction is
					// inside the arc, else the nearer of its two ends.
					var sector = shield.DetWorldSector;
					var toBlast = sector.Circle.Center.DirectionTo(worldCircle.Center);
					var nearEnd = sector.Circle.FindPointAtDirection(sector.Arc.NearEdge);
					var farEnd = sector.Circle.FindPointAtDirection(sector.Arc.FarEdge);
					var nearest = sector.Arc.Contains(toBlast) ? sector.Circle.FindPointAtDirection(toBlast) : worldCircle.Center.FindClosest(ref nearEnd, ref farEnd);
					var shieldDistance = worldCircle.Center.DistanceSquaredTo(nearest);
					shieldsToDamage.Add((shield, shieldDistance));
				}
				return true;
			}, ref bb, Category.Cat9);
			shieldsToDamage.Sort((a, b) => a.distance.CompareTo(b.distance));

			float radiusSquare = worldCircle.Radius.Squared();
			for (int i = 0; i < shieldsToDamage.Count; i++)
			{
				var (shield, _) = shieldsToDamage[i];
				var sector = shield.DetWorldSector;

				// dist = arcLength because the shield is one meter thick.
				var arcLength = sector.ArcLength;
				// Splits the arc into about one-meter pieces, each taking damage on its own; an
				// arc of 2.5 gives 3 pieces of 0.833 length.
				int numParts = (int)Mathx.Ceiling(arcLength);
				float partAngle = (float)sector.Arc.Width / numParts;
				float partArcLength = arcLength / numParts;
				for (int n = 0; n < numParts; n++)
				{
					// Each piece is sampled at its angular middle, so a piece counts only if that
					// middle point lies inside the blast.
					Angle angle = sector.Arc.NearEdge + n * partAngle + partAngle / 2;
					Vector2 hitPos = sector.Circle.FindPointAtDirection(angle);
					float distanceSquared = hitPos.DistanceSquaredTo(worldCircle.Center);
					if (distanceSquared >= radiusSquare)
						continue;

					var distance = Mathx.Sqrt(distanceSquared);
					// The area under the curve where the max value is one.
					var strength = Mathx.Pow(Mathx.InverseLerp(worldCircle.Radius, 0, distance), falloff);
					// Damage is scaled by piece length, so the total for a fully covered arc
					// tracks its length in meters.
					var damage = (int)(damagePerMeter * strength * partArcLength * effectScale * sim.Mode.GetDamageFactor(sourceShip, shield.Ship));
					if (damage == 0)
						continue;

					shield.OnHit(
						hitPos,
						damage,
						DamageType);
				}
			}
		}

		void DamageBullets(
			SimRoot sim, Circle worldCircle, Ship? sourceShip,
			int damage, float falloff, float effectScale)
		{
			using var bulletsSeen = TempList<Geo<BulletTargetable, Vector2>>.Alloc();
			sim.Bullets.TargetableBullets.FindIntersectsWith(worldCircle, bulletsSeen);
			var radiusSquare = worldCircle.Radius.Squared();
			foreach (var (targetable, bulletPos) in bulletsSeen)
			{
				var bulletDistanceSquared = bulletPos.DistanceSquaredTo(worldCircle.Center);
				// The spatial query can return bullets outside the exact circle, so the distance
				// is checked again.
				if (bulletDistanceSquared >= radiusSquare)
					continue;
				if (!Filter.ValidateHitBullet(targetable, sourceShip))
					continue;

				var bulletDistance = worldCircle.Center.DistanceTo(bulletPos);
				// The area under the curve where the max value is the radius of the effect.
				var strength = Mathx.Pow(Mathx.InverseLerp(worldCircle.Radius, 0, bulletDistance), falloff);
				var damageForShip = (int)(damage * strength * effectScale * sim.Mode.GetDamageFactor(sourceShip, targetable));
				if (damageForShip == 0)
					continue;

				targetable.OnHit(damageForShip, DamageType);
			}
		}

		void DamageCrew(
			SimRoot sim, Circle worldCircle, Ship? sourceShip, int? sourcePlayerIndex,
			Ship? targetShip, int damage, float falloff, float effectScale, float crewKillChance)
		{
			using var crewToKill = TempList<SpaceCrew>.Alloc();
			sim.Crew.DetFindSpaceCrewIntersectingWith(worldCircle, crewToKill, null);

			var radiusSquare = worldCircle.Radius.Squared();
			foreach (var c in crewToKill)
			{
				var crewPos = c.DetWorldLocation;
				var distanceSquared = crewPos.DistanceSquaredTo(worldCircle.Center);
				if (distanceSquared >= radiusSquare)
					continue;
				if (!Filter.ValidateHitCrew(c, sourceShip, sourcePlayerIndex, targetShip))
					continue;
				// The upper bound stays just below 1, so a chance of 0 always skips and a chance
				// near 1 almost never skips; at 1 or above no roll is made.
				if (crewKillChance < 1 && sim.Rand.Single(0, Mathx.BitDecrement(1)) >= crewKillChance)
					continue;

				var distance = worldCircle.Center.DistanceTo(crewPos);
				// The area under the curve where the max value is the radius of the effect.
				var strength = Mathx.Pow(Mathx.InverseLerp(worldCircle.Radius, 0, distance), falloff);
				// Falloff and scaling match those for tiles, so a crew member at the center takes
				// the full damage.
				var crewDamage = (int)(damage * strength * effectScale * sim.Mode.GetDamageFactor(sourceShip, c));
				if (crewDamage == 0)
					continue;

				c.OnHit(crewDamage);
			}
		}
	}
}
