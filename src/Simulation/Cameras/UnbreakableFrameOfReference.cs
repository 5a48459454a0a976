/*
 * Wraps another frame of reference and forwards to it every transform, velocity query, scene check
 * and transform-changed subscription. It overrides four answers with constants: it is always
 * significant, always allows zoom at the cursor, never asks to be cancelled and names itself as
 * the selection-rect frame. A wrapped frame therefore keeps its geometry but loses any
 * cancellation or selection behaviour of its own.
 */
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Cameras
{
	internal class UnbreakableFrameOfReference : IFrameOfReference
	{
		private readonly IFrameOfReference _frameOfReference;

		public event System.EventHandler<System.EventArgs> WorldTransformChanged
		{
			// The wrapper keeps no handler list; handlers live on the wrapped frame's event, so
			// removal needs the same delegate instance that was added.
			add => _frameOfReference.WorldTransformChanged += value;
			remove => _frameOfReference.WorldTransformChanged -= value;
		}

		public Direction Rotation => _frameOfReference.Rotation;

		bool IFrameOfReference.IsSignificant => true;
		bool IFrameOfReference.AllowZoomAtCursor => true;

		/// <summary>
		/// Returning the wrapper rather than asking the wrapped frame means that frame's own
		/// selection-rect choice is never consulted.
		/// </summary>
		IFrameOfReference IFrameOfReference.SelectionRectFrameOfReference => this;

		public UnbreakableFrameOfReference(IFrameOfReference frameOfReference)
		{
			if (frameOfReference == null)
				throw new System.ArgumentNullException(nameof(frameOfReference));

			_frameOfReference = frameOfReference;
		}

		bool IFrameOfReference.ExistsInScene(SceneRoot scene) => _frameOfReference.ExistsInScene(scene);
		/// <summary>
		/// Always false, whatever the wrapped frame would answer.
		/// </summary>
		bool IFrameOfReference.ShouldCancel(BaseViewController viewController) => false;

		public Vector2 TransformPointToWorld(Vector2 point) => _frameOfReference.TransformPointToWorld(point);
		public Vector2 TransformPointFromWorld(Vector2 point) => _frameOfReference.TransformPointFromWorld(point);
		public Vector2 TransformOffsetToWorld(Vector2 offset) => _frameOfReference.TransformOffsetToWorld(offset);
		public Vector2 TransformOffsetFromWorld(Vector2 offset) => _frameOfReference.TransformOffsetFromWorld(offset);
		public Vector2 GetVelocityAtWorldPoint(Vector2 point) => _frameOfReference.GetVelocityAtWorldPoint(point);
		public T TransformShapeToWorld<T>(T shape) where T : IShape => _frameOfReference.TransformShapeToWorld(shape);
		public T TransformShapeFromWorld<T>(T shape) where T : IShape => _frameOfReference.TransformShapeFromWorld(shape);
		public float TransformScaleToWorld(float scale) => _frameOfReference.TransformScaleToWorld(scale);
		public float TransformScaleFromWorld(float scale) => _frameOfReference.TransformScaleFromWorld(scale);
	}
}
