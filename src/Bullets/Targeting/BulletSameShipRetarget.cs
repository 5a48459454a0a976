/*
 * Retargets a bullet whose target has left the simulation while the target's ship is still there.
 * It does this by choosing a random part of that ship each fixed update.
 */
using System;

using Garvetix.Bullets.Physics;

using Halfling;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Bullets.Targeting
{
	class BulletSameShipRetarget : BulletComponent
	{
        #region Initialization

        public BulletSameShipRetarget(Bullet bullet) : base(bullet)
		{
			this.FixedUpdateBucket = -3;
		}

        #endregion

        #region Updating

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			// There is nothing to do when the bullet has no target or its target is still in this
			// simulation.
			if (this.Bullet.Target is null
				|| this.Bullet.Target.ExistsInSim(this.Sim, false))
			{
				return;
			}

			// Without a live target ship, there is no part to pick, so the bullet keeps its stale
			// target.
			if (this.Bullet.TargetShip is null
				|| !this.Bullet.TargetShip.ExistsInSim(this.Sim, true, false))
			{
				return;
			}

			// Pick a random part.
			this.Bullet.Target = this.Bullet.TargetShip.Parts[
				this.Sim.Rand.Int32(0, this.Bullet.TargetShip.Parts.Count - 1)];
		}

        #endregion
    }
}
