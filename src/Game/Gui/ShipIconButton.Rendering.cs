using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;

namespace Garvetix.Game.Gui;

internal partial class ShipIconButton
{
	/// <summary>
	/// How much larger than the logo the redprint outline is drawn, on each side.
	/// </summary>
	private const float REDPRINT_OUTLINE_SIZE = 2f;

	/// <summary>
	/// Draws the <see cref="Ship"/>'s icon in the button's rect extended by <see cref="InflateLogo"/>, turned so that
	/// its flight direction points up, tinted by the ship logo color factor of the rules or by
	/// <see cref="_getColorFactor"/>. With <see cref="ShowRedprints"/>, a ship with destroyed parts or doors to
	/// rebuild is first drawn a little larger in the redprints color, so it shows as an outline. Nothing is
	/// drawn while no ship is set.
	/// </summary>
	private void OnRender(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
	{
		if (Ship == null || pixelRect.Width <= 0 || pixelRect.Height <= 0)
			return;

		Rect rect = InflateLogo.ExtendRect(uiScreenRect);
		var resolution = new IntVector2(pixelRect.Width, pixelRect.Height);
		var rot = new Direction(-(Ship.FlightDirection.Radians + Angle.Ninety.Radians));
		Color color = (_useShipLogoColorFactor ? Rules.ShipLogoColorFactor : _getColorFactor()) * colorScale;

		if (ShowRedprints && Ship.NeedsRebuild)
		{
			Rect outline = new Borders(REDPRINT_OUTLINE_SIZE).ExtendRect(rect);
			Ship.Renderer.DrawIcon(ShipIconType.Normal, resolution, outline, rot, Rules.ShipLogoRedprintsColor * colorScale);
		}
		Ship.Renderer.DrawIcon(ShipIconType.Normal, resolution, rect, rot, color);
	}
}
