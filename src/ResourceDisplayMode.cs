namespace Garvetix
{
	/// <summary>
	/// Which resource icons stat bars show: those that matter in the current context, the resources
	/// the ship holds, the resources construction needs, or all of them.
	/// </summary>
	enum ResourceDisplayMode
	{
		Context,
		Owned,
		Construction,
		All,
	}
}
