using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Bullets.Physics
{
	partial class BulletTargetHoming
	{
		/// <summary>
		/// Whether a ray from bulletLoc along heading, AvoidanceRaycastDistance long, meets a
		/// fixture of the given categories on a ship the rules say to avoid: an enemy, a friendly
		/// or a junk ship of the bullet's source, as AvoidsEnemies, AvoidsFriendlies and
		/// AvoidsJunk say. Without a source ship, every ship counts as an enemy.
		/// </summary>
		private bool RaycastCollide(Direction heading, Vector2 bulletLoc, Category categories)
		{
			bool collides = false;
			var end = bulletLoc + Vector2.FromAngle(heading, _rules.AvoidanceRaycastDistance);
			Sim.PhysicsWorld.RayCast((fixture, point, normal, fraction) =>
			{
				if (fixture.Body?.UserData is not Ship ship || !ShouldAvoid(ship))
					return -1f;
				collides = true;
				return 0f;
			}, bulletLoc, end, categories);
			return collides;
		}

		private bool ShouldAvoid(Ship ship)
		{
			if (ship.IsJunk)
				return _rules.AvoidsJunk;
			var source = Bullet.SourceShip;
			if (source is null || source.IsEnemiesWith(ship))
				return _rules.AvoidsEnemies;
			return _rules.AvoidsFriendlies;
		}
	}
}
