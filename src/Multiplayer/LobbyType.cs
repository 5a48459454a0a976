namespace Garvetix.Multiplayer;

/// <summary>
/// The kind of game a lobby gathers players for. Lobbies are tagged and searched by the name of the
/// value, so a value must keep its name.
/// </summary>
internal enum LobbyType
{
	CoOp,
	PvP,
}
