using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Ships.Commands
{
	internal abstract partial class Command
	{
		/// <summary>
		/// Flies the ship towards dest and turns it to rotation there. origin is where the command
		/// leads (dest may have been moved off it to steer round obstacles). Position adjusting
		/// starts once the ship is within the target-reached distance of origin, and rotation
		/// adjusting once it is also slow enough; until then the ship turns to face its travel. A
		/// ship that cannot thrust backwards and has no rotation to take is left to its braking
		/// flight all the way, and comes to rest wherever that stops it.
		/// </summary>
		/// <param name="targetVelocity">World velocity to match at the destination (a moving target's).</param>
		/// <param name="velocityMagnitude">Highest speed to fly at relative to targetVelocity; 0 for no limit.</param>
		/// <param name="noMomentum">Fly through the destination at speed instead of braking to stop on it.</param>
		protected void SetThrusterActivations(Vector2 origin, Vector2 dest, Direction? rotation, ref bool adjustingPosition,
			ref bool adjustingRotation, Vector2 targetVelocity, float velocityMagnitude, bool noMomentum = false)
		{
			Vector2 center = Ship.DetWorldCenter;
			float reachedDist = Ship.WorldBoundingRadius * 2 * Ship.Rules.TargetReachedDistanceSizeRatio;
			// Adjusting, such a ship would hold the heading it comes in with (a move order locks it)
			// while it is still turning round to brake, and every turn back thrusts it off the spot.
			float? turnRoundStoppingSpeed = noMomentum ? null : GetTurnRoundStoppingSpeed(center.DistanceTo(dest));
			bool brakesOnly = rotation == null && turnRoundStoppingSpeed != null;
			if (!adjustingPosition && !brakesOnly && center.DistanceSquaredTo(origin) <= reachedDist.Squared())
				adjustingPosition = true;
			// A ship pushed or drifted far from the spot flies back to it as to a new one.
			else if (adjustingPosition && center.DistanceSquaredTo(origin) > (Ship.WorldBoundingRadius * 2 * Ship.Rules.TargetResetDistanceSizeRatio).Squared())
				adjustingPosition = adjustingRotation = false;
			if (adjustingPosition && !adjustingRotation &&
				(Ship.Thrusters.GetCurrentSRV().XY - ToShipRelative(targetVelocity)).Length <= Ship.Rules.AdjustRotationVelocity)
				adjustingRotation = true;

			// While travelling, the ship faces where it goes (its flight direction forward), or, one
			// that cannot thrust backwards, where its thrust is needed (round, to brake) until it has
			// slowed on the spot, since turning to a rotation at speed would drift it off; once
			// adjusting rotation, it turns to the wanted rotation, or holds its own without one.
			// In between, braking onto the spot, a ship that can thrust backwards holds its heading
			// rather than swing round to face a spot it has overshot.
			Direction? desiredRot;
			bool turns = true;
			if (adjustingRotation || turnRoundStoppingSpeed == null && center.DistanceSquaredTo(dest) <= reachedDist.Squared())
				desiredRot = rotation;
			else if (turnRoundStoppingSpeed is float stoppingSpeed)
				turns = TryGetForwardThrustRotation(dest - center, targetVelocity, stoppingSpeed, rotation, out desiredRot);
			else if (adjustingPosition)
				desiredRot = null;
			else
				desiredRot = center.DirectionTo(dest) - (float)Ship.FlightDirection;

			Angle smartRotOffset = Angle.Zero;
			float rotationalSRA = turns ? GetDesiredRotationalSRA(desiredRot, out smartRotOffset) : 0;
			Vector2 linearSRA = GetDesiredLinearSRA(dest - center, smartRotOffset, adjustingPosition, out _, targetVelocity,
				velocityMagnitude, Vector2.Zero, noMomentum);

			Ship.Thrusters.CalculateDesiredSRA(new Vector3(linearSRA, rotationalSRA), false);
			Ship.Thrusters.CommitActivationLevels();
		}

		/// <summary>
		/// The ship-relative linear acceleration that brings the ship to worldDestOffset (from its
		/// center) moving at targetVelocity: it flies at the speed from which it can still brake in
		/// the distance left (with noMomentum, at full speed), no faster than velocityMagnitude
		/// when that is set, slowed to match the arrival times of its formation, and thrusting
		/// forward less while it still has much turning to do (smartRotOffset). While adjusting
		/// position it brakes on the spot. worldExtraAcceleration is added on top (in the world).
		/// </summary>
		/// <param name="desiredSpeed">The speed, relative to targetVelocity, aimed at.</param>
		protected Vector2 GetDesiredLinearSRA(Vector2 worldDestOffset, Angle smartRotOffset, bool adjustingPosition, out float desiredSpeed,
			Vector2 targetVelocity, float velocityMagnitude, Vector2 worldExtraAcceleration, bool noMomentum)
		{
			float dist = worldDestOffset.Length;
			Vector2 dir = dist > 0 ? worldDestOffset / dist : Vector2.Zero;
			Vector2 worldVelocity = new Vector2(Ship.Physics.Body.LinearVelocity);

			Vector2 shipDir = ToShipRelative(dir);
			// (Not the cached forms: the directions here change every tick, and each would stay cached.)
			float maxAccel = Ship.Thrusters.CalculateMaximumAcceleration(shipDir.X, shipDir.Y);
			// Braking pushes away from dest, so the speed it can still stop from comes from the
			// thrust the other way.
			float maxDecel = Ship.Thrusters.CalculateMaximumAcceleration(-shipDir.X, -shipDir.Y);
			if (noMomentum && !adjustingPosition)
				desiredSpeed = float.PositiveInfinity;
			// A ship with no thrust that way brakes by turning round to its forward thrust.
			else if (maxDecel <= 0)
				desiredSpeed = GetTurnRoundStoppingSpeed(dist) ?? Mathx.Sqrt(2f * Ship.Thrusters.ForwardAcceleration * dist);
			else
				desiredSpeed = Mathx.Sqrt(2f * maxDecel * dist);
			if (velocityMagnitude > 0)
				desiredSpeed = Mathx.Min(desiredSpeed, velocityMagnitude);
			desiredSpeed *= GetArrivalTimeMatchFactor();

			// Forward thrust falls off as the turn still to make grows, and stops past a quarter
			// turn, so the ship does not fly off sideways while it swings round.
			float turnFactor = Mathx.Clamp01(1f - Mathx.Abs((float)smartRotOffset) / (Mathx.PI / 2f));
			Vector2 desiredVelocity = targetVelocity + (float.IsPositiveInfinity(desiredSpeed) ? dir * maxAccel * 1000f : dir * desiredSpeed) * turnFactor;

			Vector2 worldAccel = (desiredVelocity - worldVelocity) * Ship.Rules.VelocityCalculateFactor
				- (worldVelocity - targetVelocity) * Ship.Rules.RetroVelocityCalculateFactor * (adjustingPosition ? 1f : 0f)
				+ worldExtraAcceleration;

			RecordForwardThrustRatio(worldAccel.Dot(dir), maxAccel);
			// As with turning, no more is asked than the thrusters can give that way, so a push
			// they cannot reach does not crowd out the turn.
			Vector2 shipAccel = ToShipRelative(worldAccel);
			float accelLength = shipAccel.Length;
			if (accelLength > 0)
			{
				float maxThatWay = Ship.Thrusters.CalculateMaximumAcceleration(shipAccel.X / accelLength, shipAccel.Y / accelLength);
				if (accelLength > maxThatWay)
					shipAccel *= maxThatWay / accelLength;
			}
			return shipAccel;
		}

		/// <summary>
		/// Where a ship without thrust against its flight direction turns its flight direction (its
		/// only thrust) on the way to worldDestOffset (from its center), given the speed it can
		/// still stop from there: while it closes on it (relative to targetVelocity) faster, it
		/// turns its back to its travel to brake; otherwise it turns where its velocity must
		/// change to close at that speed, so it also takes off its drift sideways. With little to
		/// change, or too near to fly nearer, it turns to the wanted rotation, or without one does
		/// not turn at all (false): every turn of such a ship thrusts it forward.
		/// </summary>
		private bool TryGetForwardThrustRotation(Vector2 worldDestOffset, Vector2 targetVelocity, float stoppingSpeed, Direction? wantedRotation, out Direction? rotation)
		{
			Vector2 dir = worldDestOffset.IsZero ? Vector2.Zero : worldDestOffset.Normalize();
			Vector2 velocity = new Vector2(Ship.Physics.Body.LinearVelocity) - targetVelocity;
			float closing = velocity.Dot(dir);
			Vector2 change = closing > stoppingSpeed ? -velocity : dir * stoppingSpeed - velocity;
			if (stoppingSpeed > 0 ? change.Length <= Ship.Rules.AdjustRotationVelocity : closing <= Ship.Rules.AdjustRotationVelocity)
			{
				rotation = wantedRotation;
				return wantedRotation.HasValue;
			}
			rotation = change.Direction - (float)Ship.FlightDirection;
			return true;
		}

		/// <summary>
		/// For a ship without thrust against its flight direction, the speed from which it can
		/// still stop within dist by turning round (half a turn at its angular acceleration) and
		/// braking at its forward acceleration; nearer than it turns round in (its forward over
		/// its angular acceleration) it can only brake. Null for a ship that has such thrust or
		/// cannot thrust forward or turn.
		/// </summary>
		private float? GetTurnRoundStoppingSpeed(float dist)
		{
			Vector2 back = -Vector2.FromAngle(Ship.FlightDirection);
			float forwardAccel = Ship.Thrusters.ForwardAcceleration;
			float turnAccel = Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(0, 0, 1).MaxAcceleration;
			if (forwardAccel <= 0 || turnAccel <= 0 || Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(back.X, back.Y).MaxAcceleration > 0)
				return null;
			if (dist <= forwardAccel / turnAccel)
				return 0;
			// The speed v at which the way covered while turning, v * turnTime, and braking,
			// v * v / (2 * forwardAccel), is dist.
			float turnTime = 2f * Mathx.Sqrt(Mathx.PI / turnAccel);
			return forwardAccel * (Mathx.Sqrt(turnTime.Squared() + 2f * dist / forwardAccel) - turnTime);
		}

		/// <summary>
		/// About how long the ship takes to reach dest: speeding up at its forward acceleration
		/// from its present speed towards dest, then braking to stop there. Infinite for a ship
		/// that cannot thrust.
		/// </summary>
		protected float PredictArrivalTime(Vector2 dest)
		{
			Vector2 offset = dest - Ship.DetWorldCenter;
			float dist = offset.Length;
			if (dist <= 0)
				return 0;
			float accel = Ship.Thrusters.ForwardAcceleration;
			if (accel <= 0)
				return float.PositiveInfinity;
			float speedTowards = Mathx.Max(0f, new Vector2(Ship.Physics.Body.LinearVelocity).Dot(offset / dist));
			float peakSpeed = Mathx.Sqrt(accel * dist + speedTowards.Squared() / 2f);
			return Mathx.Max((2f * peakSpeed - speedTowards) / accel, dist / Mathx.Max(speedTowards, peakSpeed));
		}

		/// <summary>
		/// A world vector turned into the ship's deterministic frame.
		/// </summary>
		private Vector2 ToShipRelative(Vector2 worldVector) => worldVector.RotateAroundOrigin(-Ship.DetRotation.Radians);

		/// <summary>
		/// Steers dest round the nearest ship or avoidable doodad that stands across the straight
		/// way to it (one the destination lies in is not steered round): dest moves to pass that
		/// obstacle, on the side the ship already is, with the avoid radius buffer to spare. While
		/// steering round, the ship is not yet adjusting its position and flies no faster than
		/// AvoidModeVelocityFactorThreshold allows, and rotation is left to the travel.
		/// </summary>
		protected void AdjustDesiredDestForAvoidance(ref Vector2 dest, ref Direction? rotation, ref Vector2 targetVelocity,
			out float velocityMagnitude, ref bool adjustingPosition, bool adjustingRotation)
		{
			velocityMagnitude = 0;
			Vector2 center = Ship.DetWorldCenter;
			float distToDest = center.DistanceTo(dest);
			if (distToDest <= 0 || adjustingRotation)
				return;
			Vector2 dir = (dest - center) / distToDest;
			float ourRadius = Ship.DetWorldBoundingCircle.Radius;

			Circle? blocking = null;
			float nearestAlong = float.MaxValue;
			using (var found = TempList<(Circle circle, Ship? ship, float mass, Vector2 velocity, bool isDoodad)>.Alloc())
			{
				GetAvoidanceObjects(found, new Circle(center, distToDest + ourRadius), false, (this as BaseFollowCommand)?.Target);
				foreach (var obj in found)
				{
					var avoidCircle = new Circle(obj.circle.Center, obj.circle.Radius + ourRadius + Rules.AvoidRadiusBuffer);
					if (avoidCircle.Contains(dest) || avoidCircle.Contains(center))
						continue;
					Vector2 toObj = avoidCircle.Center - center;
					float along = toObj.Dot(dir);
					if (along < 0 || along > distToDest || Mathx.Abs(Vector2.Cross(dir, toObj)) >= avoidCircle.Radius)
						continue;
					if (along < nearestAlong)
					{
						nearestAlong = along;
						blocking = avoidCircle;
					}
				}
			}
			if (blocking is not Circle block)
				return;

			Vector2 toBlock = block.Center - center;
			float side = Vector2.Cross(dir, toBlock) >= 0 ? -1f : 1f;
			Vector2 sideways = new Vector2(-dir.Y, dir.X) * side;
			dest = block.Center + sideways * block.Radius;
			adjustingPosition = false;
			velocityMagnitude = Mathx.Max(GetAvoidModeMaxVelocity(), Rules.AvoidanceMergeSpeedThreshold);
		}
	}
}
