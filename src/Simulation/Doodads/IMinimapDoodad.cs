using Halfling.Graphics;

namespace Garvetix.Simulation.Doodads
{
	/// <summary>
	/// Something drawn on the minimap besides ships (a planet, a ring of a point of interest),
	/// registered with <see cref="SimDoodadsManager.AddMinimapDoodad"/>.
	/// </summary>
	internal interface IMinimapDoodad
	{
		/// <summary>
		/// Draws it in world coordinates while the minimap's transform is set.
		/// </summary>
		/// <param name="pixelScale">The world length of one minimap pixel.</param>
		/// <param name="colorScale">The colour the minimap draws everything with.</param>
		void DrawOnMinimap(float pixelScale, Color colorScale);
	}
}
