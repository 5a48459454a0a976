/*
 * Provides a focus target pinned to a point stored in an optional frame of reference. WorldCenter
 * maps the point to the world, or uses it unchanged when there is no frame, and velocity comes
 * from the frame at that point. When given a view controller, the target weakly subscribes to its
 * frame changes and re-expresses the point in the new frame, so its world position holds still.
 */
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Events;

namespace Garvetix.Simulation.Cameras
{
	internal class FixedPointFocusTarget : IFocusTarget
	{
		public Vector2 Location { get; private set; }

		public IFrameOfReference FrameOfReference { get; private set; }

		public Vector2 WorldCenter => FrameOfReference?.TransformPointToWorld(Location) ?? Location;

		public Vector2 WorldVelocity => FrameOfReference?.GetVelocityAtWorldPoint(WorldCenter) ?? Vector2.Zero;

		bool IFocusTarget.IsSignificant => true;

		public FixedPointFocusTarget(Vector2 location, IFrameOfReference frameOfReference = null, BaseViewController viewController = null)
		{
			Location = location;
			FrameOfReference = frameOfReference;
			if (viewController != null)
				WeakEventHandler.Subscribe<BaseViewController, ValueChangedEventArgs<IFrameOfReference>>(viewController, "FrameOfReferenceChanged", OnFrameOfReferenceChanged, false);
		}

		bool IFocusTarget.ExistsInScene(SceneRoot scene) => true;

		private void OnFrameOfReferenceChanged(object sender, ValueChangedEventArgs<IFrameOfReference> e)
		{
			// Old frame to world, then world into the new frame; a null frame on either side means
			// world coordinates are used directly.
			Vector2 newLoc = e.OldValue?.TransformPointToWorld(Location) ?? Location;
			Location = e.NewValue?.TransformPointFromWorld(newLoc) ?? newLoc;
			FrameOfReference = e.NewValue;
		}
	}
}
