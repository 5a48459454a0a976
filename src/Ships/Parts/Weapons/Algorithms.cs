using Garvetix.Simulation;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Weapons;

/// <summary>
/// The weapons' own aiming algorithms, over the game's targets; the engine's general ones are in
/// <see cref="Halfling.Algorithms"/>.
/// </summary>
internal static class Algorithms
{
    /// <summary>
    /// Where to aim from startLoc so that a shot at bulletSpeed meets the target. The shot takes on
    /// the shooter's velocity at startLoc (its body's velocity plus its turn about shooterLoc), so
    /// the point is given in that moving frame: aiming at it from startLoc hits. With a delay, both
    /// move on for that long before the shot leaves. False, with the target's center, when the shot
    /// can never catch the target.
    /// </summary>
    public static bool TryComputeAimLocation(ITarget target, Vector2 startLoc, Vector2 shooterLoc, Vector2 shooterVel,
        float shooterAngularVel, float bulletSpeed, out Vector2 aimLoc, out float impactTime, float delay = 0f)
    {
        Vector2 arm = startLoc - shooterLoc;
        Vector2 frameVel = shooterVel + new Vector2(-shooterAngularVel * arm.Y, shooterAngularVel * arm.X);
        Vector2 targetVel = target.WorldVelocity;
        Vector2 targetLoc = target.DetWorldCenter + targetVel * delay;
        Vector2 shotLoc = startLoc + frameVel * delay;

        if (Halfling.Algorithms.TryComputeImpactTime(targetLoc, targetVel, shotLoc, frameVel, bulletSpeed, out impactTime))
        {
            aimLoc = targetLoc + (targetVel - frameVel) * impactTime + (startLoc - shotLoc);
            return true;
        }

        aimLoc = target.DetWorldCenter;
        return false;
    }
}
