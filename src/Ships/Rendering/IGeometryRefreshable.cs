namespace Garvetix.Ships.Rendering
{
	/// <summary>
	/// Something that builds quads in a ship's render layers and defers the work: it registers with
	/// the renderer (ShipRenderer, BlueprintRenderer or RedprintRenderer), which calls
	/// RefreshGeometry once before its next draw.
	/// </summary>
	internal interface IGeometryRefreshable
	{
		void RefreshGeometry(Ship callingShip);
	}
}
