using Garvetix.Game;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Cameras
{
	/// <summary>
	/// A scene whose camera a <see cref="BaseViewController"/> drives: the simulation, the galaxy
	/// map or the miniview.
	/// </summary>
	internal interface IViewControllerScene
	{
		/// <summary>
		/// The game the scene is shown in, or null for a scene outside a game (a menu background).
		/// </summary>
		GameRoot? Game { get; }

		/// <summary>
		/// The viewport the scene's camera draws into.
		/// </summary>
		SceneViewport Viewport { get; }

		/// <summary>
		/// The mouse location in world coordinates.
		/// </summary>
		Vector2 WorldMouseLoc { get; }

		/// <summary>
		/// The volume (0 to 1) of the zoom sound while this scene is the one shown.
		/// </summary>
		float ZoomSoundVolume { get; }

		/// <summary>
		/// Keeps the centre of the view inside the area the scene allows.
		/// </summary>
		Vector2 ClampWorldViewLoc(Vector2 worldLoc);
	}
}
