using Halfling.Geometry;

namespace Garvetix.Ships.Commands;

internal abstract partial class BaseFollowCommand
{
	/// <summary>
	/// Where the simulation takes the ship: FollowRadius from the target's center along the world
	/// follow angle (without a radius, at the ship's present distance), and the rotation it is
	/// to have there (null when it has none to keep). Uses deterministic positions.
	/// </summary>
	protected void GetDestination(out Vector2 dest, out Direction? rot)
	{
		Vector2 targetCenter = Target.DetWorldCenter;
		Direction followAngle = GetWorldFollowAngle();
		float radius = FollowRadius ?? targetCenter.DistanceTo(base.Ship.DetWorldCenter);
		dest = targetCenter + Vector2.FromAngle(followAngle, radius);
		rot = GetWorldRotation(followAngle, dest);
	}

	/// <summary>
	/// Where the local player sees the ship going, from origin (where it stands when this command
	/// begins): as GetDestination, from the drawn positions, and with a rotation always given
	/// (without one to keep, the ship faces its travel from origin). overrideTargetLoc and
	/// overrideTargetRot stand in for the target's center and rotation, e.g. where the target
	/// itself is ordered to go.
	/// </summary>
	public void GetVisualDestination(Vector2 origin, out Vector2 dest, out Direction rot, Vector2? overrideTargetLoc = null, Direction? overrideTargetRot = null)
	{
		Vector2 targetCenter = overrideTargetLoc ?? Target.WorldCenter;
		Direction followAngle = FollowAngle.HasValue ? GetWorldVisualFollowAngle(overrideTargetRot) : targetCenter.DirectionTo(origin);
		float radius = FollowRadius ?? targetCenter.DistanceTo(origin);
		dest = targetCenter + Vector2.FromAngle(followAngle, radius);
		rot = GetWorldVisualRotation(followAngle, dest, overrideTargetRot)
			?? (origin == dest ? base.Ship.WorldRotation : origin.DirectionTo(dest)) - (float)base.Ship.FlightDirection;
	}

	/// <summary>
	/// Flies the ship to its place by the target and keeps it there, matching the target's
	/// velocity, as a move order does with a fixed point.
	/// </summary>
	public override void SetThrusterActivations()
	{
		GetDestination(out var origin, out var rotation);
		var dest = origin;
		Vector2 targetVelocity = new Vector2(Target.Physics.Body.LinearVelocity);
		float velocityMagnitude = 0;
		if (CollisionAvoidance)
			AdjustDesiredDestForAvoidance(ref dest, ref rotation, ref targetVelocity, out velocityMagnitude, ref _adjustingPosition, _adjustingRotation);
		// As with a move order, the ship holds its place until no off-ship crew are left.
		if (WaitForCrew)
		{
			if (Ship.Crew.OffShipAssigned.Count == 0)
				WaitForCrew = false;
			else
				dest = Ship.DetWorldCenter;
		}
		SetThrusterActivations(origin, dest, rotation, ref _adjustingPosition, ref _adjustingRotation, targetVelocity, velocityMagnitude);
	}

	protected override float GetPredictedArrivalTime(Command whoIsAsking)
	{
		GetDestination(out var dest, out _);
		return PredictArrivalTime(dest);
	}
}
