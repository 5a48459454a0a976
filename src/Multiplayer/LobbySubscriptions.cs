using System;

namespace Garvetix.Multiplayer;

/// <summary>
/// What a lobby provider receives from other players. With None it still sends the local game
/// and player, but takes in nothing.
/// </summary>
[Flags]
internal enum LobbySubscriptions
{
	None = 0,
	Games = 1,
	Players = 2,
	Chat = 4,
}
