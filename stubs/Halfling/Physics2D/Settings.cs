// Stand-in for the missing Halfling engine: Physics2D.Settings, the global physics tuning the game sets.
namespace Halfling.Physics2D;

/// <summary>Global tuning of the physics world. The stand-in integrates velocities only; the solver settings are kept as set.</summary>
public static class Settings
{
	public static float LinearSleepTolerance { get; set; } = 0.01f;
	public static float AngularSleepTolerance { get; set; } = 2f / 180f * MathF.PI;
	public static int VelocityIterations { get; set; } = 8;
	public static int PositionIterations { get; set; } = 3;
	public static int TOIPositionIterations { get; set; } = 20;
	public static int MaxSubSteps { get; set; } = 8;
	public static int MaxTOIContacts { get; set; } = 32;
	/// <summary>How much bounding boxes in the fixture trees are grown by, times the fixture size.</summary>
	public static float AABBMultiplier { get; set; } = 2f;
}
