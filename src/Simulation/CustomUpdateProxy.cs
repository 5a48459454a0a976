/*
 * Scene component that forwards each Update call's root to a stored callback, runs in the given
 * update bucket and may carry a Ship, which this class only stores.
 */
using System;
using Garvetix.Ships;
using Halfling.Scene2D;

namespace Garvetix.Simulation
{
    internal class CustomUpdateProxy : SceneComponent
    {
        readonly UpdateCallback _callback;

        public new bool UpdatingEnabled
        {
            get { return base.UpdatingEnabled; }
            set { base.UpdatingEnabled = value; }
        }

        public Ship Ship { get; }

        public CustomUpdateProxy(int bucket, UpdateCallback callback, Ship ship = null)
        {
            // A null callback fails here rather than at the first Update.
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            Ship = ship;
            UpdateBucket = bucket;
            _callback = callback;
        }

        protected override void Update(SceneRoot root)
        {
            _callback(root);
        }
    }
}
