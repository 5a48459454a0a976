using Halfling.Geometry;

namespace Garvetix.Simulation
{
	partial class SimRenderManager
	{
		/// <summary>
		/// The direction towards the light at a point of the simulation (X and Y in the world, Z
		/// its distance behind the play plane): towards the nearest light source, or the default
		/// light when there is none.
		/// </summary>
		public Vector3 GetLightNormal(Vector3 point)
		{
			ILightSource nearest = null;
			float nearestDistSq = float.PositiveInfinity;
			for (int i = 0; i < _lightSources.Count; i++)
			{
				float distSq = (_lightSources[i].LightSource - point).LengthSquared;
				if (distSq < nearestDistSq)
				{
					nearestDistSq = distSq;
					nearest = _lightSources[i];
				}
			}

			// A point right at its light source has no direction to it, and takes the default
			// light as well.
			if (nearest == null || nearestDistSq <= 0)
				return _defaultLightNormal;
			return (nearest.LightSource - point).Normalize();
		}
	}
}
