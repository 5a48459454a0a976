using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Cameras
{
	/// <summary>
	/// Something the camera can focus on and follow: a ship, a part, a doodad, a map node or a
	/// fixed point.
	/// </summary>
	/// <auxdoc Order="1">/simulation/cameras</auxdoc>
	internal interface IFocusTarget
	{
		/// <summary>
		/// The point the camera centres on, in world coordinates.
		/// </summary>
		Vector2 WorldCenter { get; }

		/// <summary>
		/// How fast the target moves through the world, so the camera can keep up with it.
		/// </summary>
		Vector2 WorldVelocity { get; }

		/// <summary>
		/// A target that turns insignificant (a ship that became junk, a control state that was
		/// left) is dropped from the focus.
		/// </summary>
		bool IsSignificant { get; }

		/// <summary>
		/// Whether the target is still in the given scene; one that left it is no longer focused.
		/// </summary>
		bool ExistsInScene(SceneRoot scene);
	}
}
