using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Game.Gui.Brushes;

/// <summary>
/// The shape a build brush lays parts in: the tiles it covers, relative to the tile under the
/// cursor and counted in steps of the part's size, so a brush of three tiles in a row lays three
/// parts side by side whatever their size.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class TileBrush
{
	[Serialize]
	public IntVector2[] Tiles;

	/// <summary>
	/// Adds the cells at which parts of the given size are laid when the brush is centred on the
	/// cell <paramref name="center"/>.
	/// </summary>
	public void GetPartLocations(IntVector2 center, IntVector2 partSize, List<IntVector2> locations)
	{
		foreach (IntVector2 tile in Tiles)
		{
			locations.Add(new IntVector2(center.X + tile.X * partSize.X, center.Y + tile.Y * partSize.Y));
		}
	}
}
