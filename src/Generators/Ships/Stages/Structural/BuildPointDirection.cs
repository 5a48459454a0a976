namespace Garvetix.Generators.Ships.Stages.Structural;

/// <summary>
/// The side of the module that a build point leaves from; the next module grows in that direction.
/// The first build point is at the Center.
/// </summary>
internal enum BuildPointDirection
{
	Center,
	Left,
	Right,
	Up,
	Down,
}
