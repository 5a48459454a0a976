using System;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Cameras
{
	/// <summary>
	/// A turning frame the camera can turn with: the view keeps its rotation relative to the
	/// frame's world rotation.
	/// </summary>
	/// <auxdoc Order="3">/simulation/cameras</auxdoc>
	internal interface IFrameOfRotation
	{
		/// <summary>
		/// Raised whenever the frame's world rotation changes.
		/// </summary>
		event EventHandler<EventArgs> WorldRotationChanged;

		Direction WorldRotation { get; }

		/// <summary>
		/// The view rotation, relative to the frame, that counts as "straight" for this frame (a
		/// ship's flight direction pointing up, for example).
		/// </summary>
		Direction FRZeroRotation { get; }

		/// <summary>
		/// A frame that turns insignificant is left by the view controller.
		/// </summary>
		bool IsSignificant { get; }

		/// <summary>
		/// Whether the frame is still in the given scene; the view leaves a frame that is not.
		/// </summary>
		bool ExistsInScene(SceneRoot scene);

		/// <summary>
		/// Asked each frame; true makes the view controller leave this frame.
		/// </summary>
		bool ShouldCancel(BaseViewController viewController);
	}
}
