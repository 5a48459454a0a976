/*
 * Turns a delegate into a scene component: the constructor fixes the render bucket and callback,
 * and each Draw call from the scene forwards its viewport, camera, root and view rectangle to the
 * callback unchanged.
 */
using System;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation
{
    internal class CustomDrawProxy : SceneComponent
    {
        readonly DrawCallback _callback;

        public new bool RenderingEnabled
        {
            get { return base.RenderingEnabled; }
            set { base.RenderingEnabled = value; }
        }

        public CustomDrawProxy(int bucket, DrawCallback callback)
        {
            // A null callback fails here rather than at the first Draw.
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            RenderBucket = bucket;
            _callback = callback;
        }

        protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            _callback(viewport, camera, root, viewRect);
        }
    }
}
