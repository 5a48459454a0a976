namespace Garvetix.Ships.Commands
{
	/// <summary>
	/// What the rotation of a follow command is measured from.
	/// </summary>
	internal enum FollowRotationMode
	{
		/// <summary>
		/// The rotation is a world direction.
		/// </summary>
		WorldRelative,

		/// <summary>
		/// The rotation is measured from the follow angle: from the direction back to the followed
		/// ship, or to the rotation target when there is one.
		/// </summary>
		FollowAngleRelative,

		/// <summary>
		/// The rotation is measured from the rotation the followed ship intends, so the follower
		/// keeps its heading relative to it.
		/// </summary>
		TargetRotationRelative,
	}
}
