/*
 * Applies a hit's impulse to a ship, a bullet or a crew member: each method scales Impulse's value
 * for the hit by effectScale and pushes along impulseDir.
 */
using Garvetix.Bullets;
using Garvetix.Crew;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Simulation.HitEffects {

    partial class ImpulseEffectRules
    {
        /// <summary>
        /// Pushes the ship at the hit point, so an off-centre hit also turns it.
        /// </summary>
        private void PushShip (Ship ship, HitEffectParams effectParams, Vector2 impulseDir, float effectScale)
        {
            // A missing ship, or a ship without a physics body, is left where it is.
            if (ship?.Physics.Body is not Body body)
                return;
            body.ApplyLinearImpulse (impulseDir * (Impulse.GetValue (effectParams) * effectScale), effectParams.WorldPoint);
        }

        private void PushBullet (Bullet bullet, HitEffectParams effectParams, Vector2 impulseDir, float effectScale)
        {
            // No point is given, so the impulse acts at the body's centre: bullets and crew are
            // moved but not turned.
            bullet.Physics?.Body?.ApplyLinearImpulse (impulseDir * (Impulse.GetValue (effectParams) * effectScale));
        }

        private void PushCrew (SpaceCrew crew, HitEffectParams effectParams, Vector2 impulseDir, float effectScale)
        {
            crew.Physics.Body?.ApplyLinearImpulse (impulseDir * (Impulse.GetValue (effectParams) * effectScale));
        }
    }
}
