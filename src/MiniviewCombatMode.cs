namespace Garvetix
{
	/// <summary>
	/// What the miniview shows while in combat: nothing, the player's ship, the enemy ship, or a
	/// choice made from the situation.
	/// </summary>
	enum MiniviewCombatMode
	{
		Auto,
		DontShow,
		ShowPlayer,
		ShowEnemy,
	}
}
