using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.Commands
{
	/// <summary>
	/// Default properties for attack ship command for ship.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	public class AttackCommandDefaultInfo
	{
		/// <summary>
		/// Gets edge to edge follow radius space.
		/// </summary>
		[Serialize(Optional = true)]
		public float? EdgeToEdgeFollowRadius
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the ship rotation.
		/// </summary>
		[Serialize(Optional = true)]
		public Direction? Rotation
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets and follow angle world space direction.
		/// </summary>
		[Serialize(Optional = true)]
		public Direction? FollowAngle
		{
			get;
			private set;
		}

		/// <summary>
		/// Initialize new instance of <see cref="AttackCommandDefaultInfo"/> class.
		/// </summary>
		/// <param name="edgeToEdgeFollowRadius">Edge to edge follow radius space.</param>
		/// <param name="rotation">Ship rotation.</param>
		/// <param name="followAngle">Follow angle world space direction.</param>
		public AttackCommandDefaultInfo(float? edgeToEdgeFollowRadius, Direction? rotation, Direction? followAngle)
		{
			EdgeToEdgeFollowRadius = edgeToEdgeFollowRadius;
			Rotation = rotation;
			FollowAngle = followAngle;
		}
	}
}
