using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Backgrounds
{
	/// <summary>
	/// Settings of the grid drawn over the simulation's background (SimRules.Grid, drawn by
	/// GridRenderer) and over the minimap (MinimapRules.Grid).
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class GridRules
	{
		/// <summary>
		/// World distance between grid lines at the closest zoom; 0 or less draws no grid.
		/// </summary>
		[Serialize]
		public float CellSize;

		[Serialize]
		public Color Color;

		/// <summary>
		/// Zoomed out, the distance between lines doubles until at most this many cross the view.
		/// </summary>
		[Serialize]
		public int MaxLines;

		/// <summary>
		/// The length of a cross's arms, as a fraction of the distance between lines.
		/// </summary>
		[Serialize(Optional = true)]
		public float CrossSize = 0.1f;
	}
}
