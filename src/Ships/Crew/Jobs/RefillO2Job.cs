/*
 * Sends space crew whose oxygen has fallen to the warning level to an airlock to refill. The job
 * is valid only when such an airlock exists: either on the home ship, or on another ship within
 * LoseHomeShipWarningDistance that the game mode allows for refills. GetDestination tries the
 * nearest airlock on the home ship first, then the nearest on a nearby non-enemy ship. Failing
 * both, it picks a point near the home ship. The job belongs to no part and has no search origin
 * or desired crew count. Its priority is always int.MaxValue, so it outranks any role-based job.
 */
using System.Collections.Immutable;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Simulation;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using static Garvetix.Localization.Strings;

namespace Garvetix.Ships.Crew.Jobs;

/// <summary>
/// A <see cref="Job"/> for refilling a space suit's oxygen tank.
/// </summary>
internal class RefillO2Job : Job
{
	private readonly SimRoot _sim;

	public override Part? Part => null;

	public override int DesiredCrew => throw new NotSupportedException();

	/// <summary>
	/// Creates a new <see cref="RefillO2Job"/> instance.
	/// </summary>
	/// <param name="sim">The <see cref="SimRoot"/> that this job exists in.</param>
	public RefillO2Job(SimRoot sim)
	{
		if (sim == null) throw new ArgumentNullException(nameof(sim));
		_sim = sim;
	}

	/// <summary>
	/// Matches only the SimRoot given to the constructor.
	/// </summary>
	public override bool ExistsInSim(SimRoot sim, bool allowNullSim = false)
	{
		if (sim == null && !allowNullSim) return false;
		return sim == _sim;
	}

	public override bool IsValidFor(CrewSoul crew)
	{
		if (crew.SpaceCrew is { } sc && sc.Oxygen <= crew.Rules.OxygenWarningLevel && HomeShipHasAirlock())
		{
			return true;
		}

		return false;

		bool HomeShipHasAirlock()
		{
			{
				if (crew.HomeShip is { } homeShip && Airlock.HasOnShip(homeShip))
				{
					return true;
				}
			}

			// Ships other than the home ship count only if they lie within
			// LoseHomeShipWarningDistance and the game mode allows refilling on them for this crew
			// member.
			using var nearbyShips = Halfling.Pooling.TempList<Ship>.Alloc();
			var spaceCrewLoc = crew.SpaceCrew.DetWorldLocation;
			crew.Sim.Ships.DetFindIntersectingWith(new Circle(ref spaceCrewLoc, crew.Rules.LoseHomeShipWarningDistance), nearbyShips,
				true, false,
				s => s.Sim.Mode.AllowO2Refill(s, crew));
			foreach (var ship in nearbyShips)
			{
				if (ship != crew.HomeShip && Airlock.HasOnShip(ship))
				{
					return true;
				}
			}
			return false;
		}
	}


	public override Destination GetDestination(CrewSoul crew)
	{
		if (crew.SpaceCrew is not { } sc) return default;
		var crewLoc = sc.DetWorldLocation;

		if (crew.HomeShip is { } homeShip)
		{
			var airlock = Airlock.GetNearestOnShip(homeShip, crewLoc);
			if (airlock != null)
			{
				return new Destination(airlock.Part);
			}
		}

		// The home ship is checked first even when another ship's airlock is closer.
		if (GetNearestAirlockNotSelfShip() is { } airlock2)
		{
			return new Destination(airlock2.Part);
		}

		if (crew.HomeShip is { } homeShip2)
		{
			var homeShipLoc = homeShip2.DetWorldCenter;
			// With no airlock in reach, crew head for the point on a circle around the home ship,
			// sized by its bounding radius plus FollowShipDistance, that ClampPoint gives for the
			// crew's current location.
			var tempCircle = new Circle(ref homeShipLoc, homeShip2.WorldBoundingRadius + crew.Rules.FollowShipDistance);
			var crewFormLoc = crew.Form.DetWorldLocation;
			var loc = tempCircle.ClampPoint(ref crewFormLoc);
			return new Destination(loc, null, 0f);
		}

		return default;

		Airlock? GetNearestAirlockNotSelfShip()
		{
			using var nearbyShips = Halfling.Pooling.TempList<Ship>.Alloc();
			// Only ships not hostile to the crew's player are searched here, a filter separate
			// from the one IsValidFor uses.
			crew.Sim.Ships.DetFindIntersectingWith(
				new Circle(ref crewLoc, crew.Rules.LoseHomeShipWarningDistance),
				nearbyShips,
				true,
				false,
				s => !s.IsEnemiesWith(crew.PlayerIndex));
			
			var nearestSoFar = float.PositiveInfinity;
			Airlock? closest = null;
			foreach (var ship in nearbyShips)
			{
				if (ship == crew.HomeShip)
				{
					continue;
				}

				if (Airlock.GetNearestOnShip(ship, crewLoc) is not { } airlock)
				{
					continue;
				}

				// Squared distances are enough for comparing which airlock is nearest.
				var dist = airlock.DetWorldEnterExitPoint.DistanceSquaredTo(ref crewLoc);
				if (dist < nearestSoFar)
				{
					closest = airlock;
					nearestSoFar = dist;
				}
			}
			return closest;
		}
	}

	public override bool GetSearchOrigin(
		out Destination? origin,
		out float distanceToOrigin,
		List<Ship>? additionalSearchShips
	)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Every crew member gets the same maximum priority, whatever their role.
	/// </summary>
	public override int? GetPriority(CrewSoul c, bool maybeBeingReplaced = false)
	{
		return GetBaseRolePriority(null);
	}

	public override int? GetBaseRolePriority(Role? role)
	{
		return int.MaxValue;
	}

	public override string GetJobName(CrewSoul c)
	{
		return GetText("Jobs/RefillO2");
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		WriteAssignedCrew(writer);
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		ReadAssignedCrew(reader);
	}

	public override void AssignCrew(CrewSoul crew)
	{
		base.AssignCrew(crew);
	}

	public override void UnassignCrew(CrewSoul crew)
	{
		lock (this)
		{
			base.UnassignCrew(crew);
		}
	}
	
	protected override int GetTypeIntegrityHash()
	{
		return 63435;
	}
}
