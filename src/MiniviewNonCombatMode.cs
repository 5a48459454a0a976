namespace Garvetix
{
	/// <summary>
	/// What the miniview shows out of combat: nothing, the player's ship, or a choice made from the
	/// situation.
	/// </summary>
	enum MiniviewNonCombatMode
	{
		Auto,
		DontShow,
		ShowPlayer,
	}
}
