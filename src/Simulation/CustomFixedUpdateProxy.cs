/*
 * Turns a delegate into a scene component for fixed-step updates: the constructor fixes the
 * bucket, the callback and an optional Ship, and each FixedUpdate call passes the updater and root
 * straight to the callback.
 */
using System;
using Garvetix.Ships;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Simulation
{
    internal class CustomFixedUpdateProxy : SceneComponent
    {
        readonly FixedUpdateCallback _callback;

        public new bool FixedUpdatingEnabled
        {
            get { return base.FixedUpdatingEnabled; }
            set { base.FixedUpdatingEnabled = value; }
        }

        /// <summary>
        /// Null unless one is passed in; this class only stores it.
        /// </summary>
        public Ship Ship { get; }

        public CustomFixedUpdateProxy(int bucket, FixedUpdateCallback callback, Ship ship = null)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            Ship = ship;
            FixedUpdateBucket = bucket;
            _callback = callback;
        }

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            _callback(fixedUpdater, root);
        }
    }
}
