using System;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Cameras
{
	/// <summary>
	/// A moving frame the camera can ride in: the view keeps its place, zoom and selection
	/// rectangle in the frame's coordinates, so the frame's own motion does not move the view.
	/// </summary>
	/// <auxdoc Order="2">/simulation/cameras</auxdoc>
	internal interface IFrameOfReference
	{
		/// <summary>
		/// Raised whenever the frame moves, turns or scales in the world.
		/// </summary>
		event EventHandler<EventArgs> WorldTransformChanged;

		/// <summary>
		/// The frame's rotation.
		/// </summary>
		Direction Rotation { get; }

		/// <summary>
		/// A frame that turns insignificant is left by the view controller.
		/// </summary>
		bool IsSignificant { get; }

		/// <summary>
		/// Whether zooming keeps the point under the cursor in place while in this frame.
		/// </summary>
		bool AllowZoomAtCursor { get; }

		/// <summary>
		/// The frame the selection rectangle is kept in while the view is in this frame.
		/// </summary>
		IFrameOfReference SelectionRectFrameOfReference { get; }

		/// <summary>
		/// Whether the frame is still in the given scene; the view leaves a frame that is not.
		/// </summary>
		bool ExistsInScene(SceneRoot scene);

		/// <summary>
		/// Asked each frame; true makes the view controller leave this frame.
		/// </summary>
		bool ShouldCancel(BaseViewController viewController);

		/// <summary>
		/// The world velocity of the frame at a world point.
		/// </summary>
		Vector2 GetVelocityAtWorldPoint(Vector2 point);

		Vector2 TransformPointToWorld(Vector2 point);
		Vector2 TransformPointFromWorld(Vector2 point);
		Vector2 TransformOffsetToWorld(Vector2 offset);
		Vector2 TransformOffsetFromWorld(Vector2 offset);
		T TransformShapeToWorld<T>(T shape) where T : IShape;
		T TransformShapeFromWorld<T>(T shape) where T : IShape;
		float TransformScaleToWorld(float scale);
		float TransformScaleFromWorld(float scale);
	}
}
