namespace Garvetix
{
	/// <summary>
	/// How the camera pans when the cursor nears the edge of the screen: not at all, at a speed that
	/// grows toward the edge, or in one of eight fixed directions at full speed.
	/// </summary>
	enum EdgePanMode
	{
		None,
		Analog,
		EightWay,
	}
}
