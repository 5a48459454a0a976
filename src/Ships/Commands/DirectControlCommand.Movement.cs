using Halfling.Geometry;

namespace Garvetix.Ships.Commands;

internal partial class DirectControlCommand
{
    /// <summary>
    /// The ship-relative linear acceleration from the held movement keys: forward and reverse
    /// along the ship's flight direction, strafing across it, each at the most the thrusters
    /// give that way. Opposite keys cancel; with none held, auto brake opposes the ship's drift.
    /// </summary>
    private Vector2 GetLinearSRA()
    {
        var forward = Vector2.FromAngle(this.Ship.FlightDirection);
        var right = forward.Rotate90();
        var direction = Vector2.Zero;
        if ((Flags & DirectControlFlags.Forward) != 0)
            direction += forward;
        if ((Flags & DirectControlFlags.Reverse) != 0)
            direction -= forward;
        if ((Flags & DirectControlFlags.StrafeRight) != 0)
            direction += right;
        if ((Flags & DirectControlFlags.StrafeLeft) != 0)
            direction -= right;

        if (!direction.IsZero)
        {
            direction = direction.Normalize();
            return direction * this.Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(direction.X, direction.Y).MaxAcceleration * this.Ship.Rules.VelocityCalculateFactor;
        }
        if ((Flags & DirectControlFlags.AutoBrake) != 0)
            return -this.Ship.Thrusters.GetCurrentSRV().XY * this.Ship.Rules.RetroVelocityCalculateFactor;
        return Vector2.Zero;
    }
}
