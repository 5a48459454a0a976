namespace Garvetix
{
	/// <summary>
	/// How the blips of other players are coloured in multiplayer: a colour per player, a colour per
	/// team, or one colour for friends and one for foes.
	/// </summary>
	enum MPBlipColorMode
	{
		RandomPerPlayer,
		RandomPerTeam,
		FriendAndFoe,
	}
}
