namespace Garvetix.Game;

/// <summary>
/// The input buckets of the simulation, named for profiling.
/// </summary>
internal static class InputBuckets
{
	/// <summary>The view controllers of the camera and the miniview.</summary>
	public const int ViewController = 1;
	/// <summary>After the view controller, so the shake goes on top of the frame's pan and zoom.</summary>
	public const int ScreenShake = 2;
}
