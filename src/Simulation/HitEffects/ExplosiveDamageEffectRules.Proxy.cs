using System;
using System.Collections.Generic;
using Garvetix.Bullets.Targeting;
using Garvetix.Crew;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Simulation.HitEffects;

internal partial class ExplosiveDamageEffectRules
{
	public readonly partial struct Proxy
	{
		/// <summary>
		/// A positive amount damages the object and a negative one repairs it. A part that takes
		/// damage may catch fire and is pushed away from the blast; crew are killed only by the
		/// kill chance roll.
		/// </summary>
		private void OnHit(SimRoot sim, int amount, in EffectInfo effectInfo, HitEffectParams effectParams, in HitInfo hitInfo)
		{
			switch (_obj)
			{
				case Part part:
				{
					Ship ship = part.Ship;
					Vector2 cellWorldCenter = ship.DetTransformPointToWorld(new Vector2(_cell.X + 0.5f, _cell.Y + 0.5f));
					part.OnHit(amount, hitInfo.DamageType, null, hitInfo.SpawnUnderlying);
					if (amount <= 0)
						break;

					// Fire and push are both per point of damage dealt to this cell.
					float fireChance = hitInfo.FireChancePerDamage * amount * sim.Mode.GetFireChanceFactor(effectParams.SourceShip, ship);
					if (fireChance > 0 && sim.Mode.CanStartFire(ship) && sim.Rand.Single() < fireChance && ship.Fires.CanAddFireAt(_cell))
						ship.Fires.AddFire(_cell);

					float impulse = hitInfo.ImpulsePerDamage * amount;
					if (!impulse.Equals(0f) && ship.Physics.Body is Body body && cellWorldCenter != effectInfo.WorldLoc)
					{
						Vector2 dir = (cellWorldCenter - effectInfo.WorldLoc).Normalize();
						body.ApplyLinearImpulse(dir * impulse, cellWorldCenter);
					}
					break;
				}
				case ArcShield arcShield:
					arcShield.OnHit(_shieldPoint, amount, hitInfo.DamageType);
					break;
				case BulletTargetable bulletTargetable:
					bulletTargetable.OnHit(amount, hitInfo.DamageType);
					break;
				case SpaceCrew spaceCrew:
					if (hitInfo.CrewKillChance >= 1f || sim.Rand.Single() < hitInfo.CrewKillChance)
						spaceCrew.OnHit(amount);
					break;
				default:
					throw new Exception("Internal error.");
			}
		}
	}

	/// <summary>
	/// Adds one proxy per cell of the ship's parts within the radius, each with its own distance
	/// and slices, so near cells shield the cells behind them. A part that the filter spares still
	/// stands in the way: its cells block the blast without taking damage.
	/// </summary>
	private void FindDamageablePartsOnShip(List<Proxy> objects, Ship ship, Ship sourceShip, int? sourcePlayerIndex, Ship targetShip, HitEffectFlags flags, EffectInfo effectInfo, float maxRadius)
	{
		Circle shipCircle = ship.DetTransformShapeFromWorld(new Circle(effectInfo.WorldLoc, maxRadius));
		int left = (int)Mathx.Floor(shipCircle.Center.X - shipCircle.Radius);
		int right = (int)Mathx.Floor(shipCircle.Center.X + shipCircle.Radius);
		int top = (int)Mathx.Floor(shipCircle.Center.Y - shipCircle.Radius);
		int bottom = (int)Mathx.Floor(shipCircle.Center.Y + shipCircle.Radius);
		float radiusSquared = shipCircle.Radius.Squared();
		for (int y = top; y <= bottom; y++)
		{
			for (int x = left; x <= right; x++)
			{
				var cellCenter = new Vector2(x + 0.5f, y + 0.5f);
				if (cellCenter.DistanceSquaredTo(shipCircle.Center) >= radiusSquared)
					continue;
				var cell = new IntVector2(x, y);
				Part part = ship.Parts[cell, PartRectType.Physical];
				if (part == null)
					continue;
				bool blocksAllDamage = !Filter.ValidateHitShipAndPart(part, sourceShip, sourcePlayerIndex, targetShip, flags);
				Vector2 worldCellCenter = ship.DetTransformPointToWorld(cellCenter);
				RotRect worldCellRect = ship.DetTransformShapeToWorld(new RotRect(new Rect(x, y, 1, 1), Direction.Zero));
				objects.Add(new Proxy(part, worldCellCenter.DistanceTo(effectInfo.WorldLoc), GetSliceRange(worldCellRect, effectInfo), cell, default, blocksAllDamage));
			}
		}
	}

	/// <summary>
	/// The physics query's callback for shields: adds the shield whose fixture this is when its
	/// arc comes within the radius, at the point of the arc nearest the blast. Always goes on with
	/// the query.
	/// </summary>
	private bool Test(Fixture fixture, List<Proxy> objects, SimRoot sim, EffectInfo effectInfo, float maxRadius, float sqrMaxRadius, Ship sourceShip, int? sourcePlayerIndex, Ship targetShip)
	{
		if (fixture.UserData is not ArcShield shield || shield.Ship == null || !Filter.ValidateHitShield(shield, sourceShip, sourcePlayerIndex, targetShip))
			return true;

		Sector sector = shield.DetWorldSector;
		Direction dir = sector.Circle.Center.DirectionTo(effectInfo.WorldLoc);
		if (!sector.Arc.Contains(dir))
		{
			// Outside the arc the nearest point is at one of its ends.
			Vector2 nearEnd = sector.Circle.FindPointAtDirection(sector.Arc.NearEdge);
			Vector2 farEnd = sector.Circle.FindPointAtDirection(sector.Arc.FarEdge);
			dir = nearEnd.DistanceSquaredTo(effectInfo.WorldLoc) <= farEnd.DistanceSquaredTo(effectInfo.WorldLoc) ? sector.Arc.NearEdge : sector.Arc.FarEdge;
		}
		Vector2 shieldPoint = sector.Circle.FindPointAtDirection(dir);
		float distanceSquared = shieldPoint.DistanceSquaredTo(effectInfo.WorldLoc);
		if (distanceSquared >= sqrMaxRadius)
			return true;

		var arcSegment = new Segment(sector.Circle.FindPointAtDirection(sector.Arc.NearEdge), sector.Circle.FindPointAtDirection(sector.Arc.FarEdge));
		objects.Add(new Proxy(shield, Mathx.Sqrt(distanceSquared), GetSliceRange(arcSegment, effectInfo), default, shieldPoint));
		return true;
	}
}
