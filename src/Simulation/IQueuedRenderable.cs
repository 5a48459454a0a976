using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation
{
	/// <summary>
	/// A batch queued with <see cref="SimRoot.EnqueueRenderable"/> while a render bucket draws; it
	/// is drawn once, after the bucket's own objects.
	/// </summary>
	interface IQueuedRenderable
	{
		void Draw(SceneViewport viewport, SceneCamera camera, RotRect viewRect, int bucket);
	}
}
