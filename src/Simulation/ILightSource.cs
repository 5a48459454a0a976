using Halfling.Geometry;

namespace Garvetix.Simulation
{
	/// <summary>
	/// Something that lights the simulation (a sun planet), registered with
	/// <see cref="SimRenderManager.AddLightSource"/>.
	/// </summary>
	interface ILightSource
	{
		/// <summary>
		/// Where the light comes from: X and Y in the world, Z its distance behind the play plane.
		/// </summary>
		Vector3 LightSource { get; }
	}
}
