namespace Garvetix.Bullets.Physics;

/// <summary>
/// Which way a bullet's acceleration (BulletAccelerationRules) pushes it. The rules leave it out
/// for the default.
/// </summary>
enum AccelerationDirection
{
	/// <summary>
	/// Along the bullet's rotation, the way it was fired.
	/// </summary>
	Forward,
}
