// Stands in for the missing Halfling engine: small helpers of the GUI core (Halfling.Gui): the bucket numbers
// GUI-level scene objects draw and take input in, and WidgetController (imported with using static).
namespace Halfling.Gui;

/// <summary>Draw buckets for objects drawn with the GUI: high buckets come after the scene's own.</summary>
public static class Renderable
{
	/// <summary>The first high bucket; BucketizeHi(n) is n buckets above it.</summary>
	public const int HighBucketBase = 1 << 20;

	public static int BucketizeHi(int bucket) => HighBucketBase + bucket;
}

/// <summary>Input buckets for objects that take input with the GUI: high buckets come after the scene's own.</summary>
public static class InputHandler
{
	public const int HighBucketBase = 1 << 20;

	public static int BucketizeHigh(int bucket) => HighBucketBase + bucket;
}

/// <summary>Imported by `using static` in the game's files; the game calls nothing of it.</summary>
public static class WidgetController
{
}
