/*
 * Gives a bullet without a live target a new one, searching on a repeating timer. Each fixed tick,
 * if the current target still exists in the simulation, nothing happens and the timer is paused.
 * Otherwise the timer counts down, and when it expires the target types from the rules are tried
 * in priority order within the buffed range until one succeeds. The timer is then reset whatever
 * the result. Ship, part and crew searches need a source ship to judge teams; bullet searches
 * filter by team only when a source ship exists, plus optional rule categories.
 */
namespace Garvetix.Bullets.Targeting;

using Garvetix.Bullets.Physics;
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.PortableHashing;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using System;

sealed class BulletTargetSearch : BulletComponent
{
	readonly BulletTargetSearchRules _rules;

	/// <summary>
	/// Serialized countdown until the next search, started at the full interval in the constructor.
	/// </summary>
	[Serialize] Time _intervalRemaining;

	public BulletTargetSearch(Bullet bullet, BulletTargetSearchRules rules) : base(bullet)
	{
		_rules = rules;
		_intervalRemaining = rules.Interval.GetValue(bullet);
		FixedUpdateBucket = -3;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		_intervalRemaining.GetIntegrityHash(iHash);
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		// Because the timer does not tick while a target is held, losing a target means waiting
		// out the full reset interval; with a 0.5s interval, the next search comes 0.5s after the
		// target vanishes.
		if (Bullet.Target != null && Bullet.Target.ExistsInSim(Sim))
			return; // Still got a target

		_intervalRemaining -= fixedUpdater.Interval;
		if (_intervalRemaining <= 0)
		{
			float range = _rules.Range.GetValue(Bullet);

			// Search for target!
			foreach (var t in _rules.TargetTypesByPriority)
			{
				bool success;
				switch (t)
				{
					case WeaponTargetType.ShipParts:
						success = SearchForPartTarget(range);
						break;
					case WeaponTargetType.ShipCenters:
						success = SearchForShipTarget(range);
						break;
					case WeaponTargetType.Bullets:
						success = SearchForBulletTarget(range);
						break;
					case WeaponTargetType.Crew:
						success = SearchForCrewTarget(range);
						break;
					default: throw new ArgumentOutOfRangeException();
				}

				if (success)
					break;
			}

			// Reset whether or not a target was found, so a failed search retries one interval
			// later.
			_intervalRemaining = _rules.Interval.GetValue(Bullet);
		}
	}

	bool SearchForPartTarget(float range)
	{
		var ship = FindClosestShip(range);
		if (ship != null)
		{
			// Pick a random part on this ship
			Bullet.Target = ship.Parts[Sim.Rand.Int32(0, ship.Parts.Count - 1)];
			// TargetShip is set to the ship owning the part; bullet and crew searches leave
			// TargetShip unchanged.
			Bullet.TargetShip = ship;
			return true;
		}

		return false;
	}

	bool SearchForShipTarget(float range)
	{
		var ship = FindClosestShip(range);
		if (ship is not null)
		{
			Bullet.Target = ship;
			Bullet.TargetShip = ship;
			return true;
		}

		return false;
	}

	Ship? FindClosestShip(float range)
	{
		// Without a source ship there is no team to compare against, so ship and part searches
		// fail.
		if (Bullet.SourceShip is null)
			return null;

		using var ships = TempList<Ship>.Alloc();

		var circle = new Circle(Bullet.Physics.Location, range);
		Sim.Ships.DetFindIntersectingWith(circle, ships, false, false, IsAttackingFromDifferentTeam);

		// FindNearestPointOnShip isn't fast enough for large numbers of ships, so use this simpler test.
		Ship? best = null;
		float nearestDistSq = float.MaxValue;
		foreach (var ship in ships)
		{
			// Ships are ranked by their world bounding circle rather than their exact shape, which
			// is the cheaper test the comment above refers to.
			float distSq = ship.DetWorldBoundingCircle.DistanceTo(circle.Center);

			// Strict comparison means that on a tie the ship listed first is kept.
			if (distSq < nearestDistSq)
			{
				best = ship;
				nearestDistSq = distSq;
			}
		}

		return best;
	}

	bool SearchForBulletTarget(float range)
	{
		using var geoObjs = TempList<Geo<BulletTargetable, Vector2>>.Alloc();
		var circle = new Circle(Bullet.Physics.Location, range);
		Sim.Bullets.TargetableBullets.FindIntersectsWith(circle, geoObjs);

		Bullet? best = null;
		float nearestDistSq = float.MaxValue;
		foreach (var geo in geoObjs)
		{
			var targetable = geo.Object;
			// Bullets that should not be targeted by the source ship are skipped; with no source
			// ship this team filter is skipped entirely.
			if (Bullet.SourceShip != null && !targetable.Bullet.ShouldBeTargetedBy(Bullet.SourceShip))
				continue;
			// A category filter applies only when the rules give a list; a null list accepts any
			// targetable bullet.
			if (_rules.BulletTargetCategories != null && !targetable.MatchesCategories(_rules.BulletTargetCategories))
				continue;

			// This is the point stored in the spatial container, which BulletTargetable moves to
			// the body centre each tick.
			Vector2 pos = geo.Shape;
			float distSq = pos.DistanceSquaredTo(circle.Center);

			if (distSq < nearestDistSq)
			{
				best = targetable.Bullet;
				nearestDistSq = distSq;
			}
		}

		if (best != null)
		{
			Bullet.Target = best;
			return true;
		}
		else
		{
			return false;
		}
	}

	bool SearchForCrewTarget(float range)
	{
		// Crew targeting needs a source ship, because each crew member is checked with
		// ShouldBeTargetedBy against it.
		if (Bullet.SourceShip is null)
			return false;

		using var crews = TempList<SpaceCrew>.Alloc();

		var circle = new Circle(Bullet.Physics.Location, range);
		Sim.Crew.FindSpaceCrewIntersectingWith(circle, crews);

		SpaceCrew? best = null;
		float nearestDistSq = float.MaxValue;
		foreach (var crew in crews)
		{
			if (!crew.ShouldBeTargetedBy(Bullet.SourceShip))
				continue;
			Vector2 pos = crew.DetWorldLocation;
			float distSq = pos.DistanceSquaredTo(circle.Center);

			if (distSq < nearestDistSq)
			{
				best = crew;
				nearestDistSq = distSq;
			}
		}

		if (best != null)
		{
			Bullet.Target = best;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Filter for the spatial ship query, deciding from the source ship whether a ship may be
	/// attacked.
	/// </summary>
	bool IsAttackingFromDifferentTeam(Ship ship) => ship.DefaultToAttackFrom(Bullet.SourceShip);
}
