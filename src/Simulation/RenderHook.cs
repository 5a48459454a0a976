using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation;

/// <summary>
/// A scene component that renders nothing. It only occupies a position in the render order,
/// given by its render bucket and layer.
/// </summary>
class RenderHook : SceneComponent
{
    /// <summary>
    /// Bucket and layer are fixed at construction; the hook's only effect is where it sits in the
    /// render order, so changing them moves whatever it marks.
    /// </summary>
    public RenderHook(int bucket, int layer = 0)
    {
        RenderBucket = bucket;
        RenderLayer = layer;
    }


    protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
    {
    }
}
