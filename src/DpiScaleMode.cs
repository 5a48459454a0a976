namespace Garvetix
{
	/// <summary>
	/// The interface scale, as a percentage. The values are in increasing order, one step apart,
	/// so Settings can step down from one scale to the next smaller one.
	/// </summary>
	enum DpiScaleMode
	{
		Dpi100,
		Dpi125,
		Dpi150,
		Dpi175,
		Dpi200,
		Dpi250,
		Dpi300,
	}
}
