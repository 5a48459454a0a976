namespace Garvetix.Ships
{
	/// <summary>
	/// When a ship render layer is drawn, relative to the rest of the scene. The stages are drawn
	/// in this order; the crew stage lies between the lower and the upper hull stages, so crew walk
	/// over floors and under roofs.
	/// </summary>
	internal enum ShipRenderStage
	{
		Lowest,
		Low,
		Crew,
		High,
		Highest,
	}
}
