using Garvetix.Ships;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Bullets
{
	/// <summary>
	/// A request to spawn bullets of one kind at a point of the world, as a hit effect
	/// (SpawnBulletsEffectRules) makes it: how many, spread over which arc and distance, and what
	/// they inherit from the hit and its source.
	/// </summary>
	readonly struct WorldBulletSpawnRequest
	{
		public readonly BulletRules Bullet;
		public readonly Weapon? SourceWeapon;
		public readonly Ship? SourceShip;
		public readonly Vector2 WorldPoint;
		public readonly Direction WorldDirection;
		public readonly Vector2 WorldVelocity;
		public readonly Bullet? SourceBullet;

		/// <summary>
		/// Scales the count; 1 spawns the count as the rules give it.
		/// </summary>
		public readonly float CountScale;

		/// <summary>
		/// The arc, relative to WorldDirection, the bullets are spread over.
		/// </summary>
		public readonly Arc Arc;
		public readonly Range<int> Count;
		public readonly Range<float> Distance;
		public readonly Range<Angle> Spread;

		/// <summary>
		/// Whether the bullets start with the velocity of the hit.
		/// </summary>
		public bool InheritAccuracyVelocity { get; init; }

		/// <summary>
		/// Whether each bullet picks its own target instead of the source's.
		/// </summary>
		public bool RandomizeTarget { get; init; }

		/// <summary>
		/// Whether the bullets' health is scaled like their count.
		/// </summary>
		public bool ScaleHealth { get; init; }

		public WorldBulletSpawnRequest(BulletRules bullet, Weapon? sourceWeapon, Ship? sourceShip, Vector2 worldPoint, Direction worldDirection, Vector2 worldVelocity, Bullet? sourceBullet, float countScale, Arc arc, Range<int> count, Range<float> distance, Range<Angle> spread)
		{
			Bullet = bullet;
			SourceWeapon = sourceWeapon;
			SourceShip = sourceShip;
			WorldPoint = worldPoint;
			WorldDirection = worldDirection;
			WorldVelocity = worldVelocity;
			SourceBullet = sourceBullet;
			CountScale = countScale;
			Arc = arc;
			Count = count;
			Distance = distance;
			Spread = spread;
			InheritAccuracyVelocity = false;
			RandomizeTarget = false;
			ScaleHealth = false;
		}
	}
}
