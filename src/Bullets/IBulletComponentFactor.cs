namespace Garvetix.Bullets
{
	/// <summary>
	/// A bullet component that gives a factor other components of the same bullet scale by, such
	/// as what remains of its health or how near it is to an enemy (a sprite's size, a hit's
	/// effects).
	/// </summary>
	interface IBulletComponentFactor : IBulletComponent
	{
		float Factor { get; }
	}
}
