namespace Garvetix
{
	/// <summary>
	/// The frame rate the game aims for. Each value is its target in frames per second, so a cast to
	/// int gives the rate; FpsTarget0 sets no target.
	/// </summary>
	enum FpsTargetMode
	{
		FpsTarget0 = 0,
		FpsTarget30 = 30,
		FpsTarget60 = 60,
	}
}
