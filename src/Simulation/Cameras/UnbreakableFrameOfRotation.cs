/*
 * Wraps another frame of rotation and forwards its rotation, zero rotation, scene check and
 * rotation-changed subscriptions. It always reports itself significant and never asks the view
 * controller to cancel it.
 */
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Cameras
{
	internal class UnbreakableFrameOfRotation : IFrameOfRotation
	{
		private readonly IFrameOfRotation _frameOfRotation;

		public event System.EventHandler<System.EventArgs> WorldRotationChanged
		{
			add => _frameOfRotation.WorldRotationChanged += value;
			remove => _frameOfRotation.WorldRotationChanged -= value;
		}

		public Direction WorldRotation => _frameOfRotation.WorldRotation;
		public Direction FRZeroRotation => _frameOfRotation.FRZeroRotation;
		bool IFrameOfRotation.IsSignificant => true;

		public UnbreakableFrameOfRotation(IFrameOfRotation frameOfRotation)
		{
			if (frameOfRotation == null)
				throw new System.ArgumentNullException(nameof(frameOfRotation));

			_frameOfRotation = frameOfRotation;
		}

		bool IFrameOfRotation.ExistsInScene(SceneRoot scene) => _frameOfRotation.ExistsInScene(scene);
		/// <summary>
		/// The wrapped frame's own ShouldCancel is never called.
		/// </summary>
		bool IFrameOfRotation.ShouldCancel(BaseViewController viewController) => false;
	}
}
