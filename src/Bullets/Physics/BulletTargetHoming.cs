/*
 * Holds a homing component's start delay and its obstacle-avoidance heading search. The delay
 * comes from a buffed rule, is serialized and is the only state in the integrity hash. Avoidance
 * tries offset rings from straight ahead out to straight back and keeps the first clear heading
 * closest to the bullet's current rotation.
 */
#region Using Directives

using Garvetix.Bullets.Targeting;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Halfling.Geometry;
using Halfling.Physics2D;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using System.Collections.Immutable;

#endregion

namespace Garvetix.Bullets.Physics
{
	#nullable enable
	partial class BulletTargetHoming : BulletComponent
	{
		/// <summary>
		/// Offset rings around the desired flight direction, searched in order so that smaller
		/// deviations win: 0, ±45, ±90, ±135, then 180 degrees.
		/// </summary>
		static readonly Angle[][] RAYCAST_ANGLES = new Angle[][]
		{
			new[] { Angle.FromDegrees(0) },
			new[] { Angle.FromDegrees(45), Angle.FromDegrees(-45) },
			new[] { Angle.FromDegrees(90), Angle.FromDegrees(-90) },
			new[] { Angle.FromDegrees(135), Angle.FromDegrees(-135) },
			new[] { Angle.FromDegrees(180) }
		};

		readonly BulletTargetHomingRules _rules;

		[Serialize] Time _delayRemaining;

		public BulletTargetHoming(
			Bullet bullet,
			BulletTargetHomingRules rules
		) : base(bullet)
		{
			_rules = rules;
			_delayRemaining = rules.Delay.GetValue(bullet);
			FixedUpdateBucket = -2;

		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			_delayRemaining.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Returns true with flightDir unchanged when avoidance is off (distance ≤ 0). Otherwise,
		/// in the first ring with any clear heading, it picks the heading nearest bulletRot; if
		/// both ±45 are clear, the one closer to the current rotation wins. Returns false when
		/// every ring is blocked.
		/// </summary>
		private bool ModifyDirectionForAvoidance(Vector2 bulletLoc, Direction bulletRot, ref Direction flightDir)
		{
			if (_rules.AvoidanceRaycastDistance <= 0)
			{
				return true;
			}
			Category bulletCollisionCategories = 0;
			if (_rules.AvoidsOperational)
			{
				bulletCollisionCategories |= Category.Cat2;
			}
			if (_rules.AvoidsStructural)
			{
				bulletCollisionCategories |= Category.Cat3;
			}

			foreach (var angles in RAYCAST_ANGLES)
			{
				Direction? newHeading = null;
				Angle bestAngleDiff = Angle.FromDegrees(360);
				foreach (var angle in angles)
				{
					var heading = flightDir + angle;
					var angleDiff = heading.AngularDistanceTo(bulletRot);
					if (angleDiff < bestAngleDiff)
					{
						if (!RaycastCollide(heading, bulletLoc, bulletCollisionCategories))
						{
							newHeading = heading;
							bestAngleDiff = angleDiff;
						}
					}
				}

				if (newHeading.HasValue)
				{
					flightDir = newHeading.Value;
					return true;
				}
			}

			return false;
		}

	}
}
