using Halfling.Scene2D;

namespace Garvetix.Backgrounds
{
	/// <summary>
	/// A scene that draws a <see cref="BackgroundRenderer"/> behind its content: the simulation,
	/// the galaxy map or the background editor.
	/// </summary>
	interface IBackgroundScene
	{
		/// <summary>
		/// How much the scene dims its background (0 for none); a dimmed background is not
		/// animated.
		/// </summary>
		float BackgroundDimOpacity { get; }

		/// <summary>
		/// The node of the camera the background is drawn for; its location and scale set the
		/// parallax of the background objects.
		/// </summary>
		SceneNode CameraNode { get; }

		/// <summary>
		/// The smallest scale the scene's camera zooms to.
		/// </summary>
		float MinCameraScale { get; }

		/// <summary>
		/// True while the scene is drawing for its miniview rather than its main view.
		/// </summary>
		bool IsRenderingMiniview { get; }
	}
}
