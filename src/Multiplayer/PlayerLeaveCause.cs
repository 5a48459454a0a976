namespace Garvetix.Multiplayer;

/// <summary>
/// Why a player left a game setup or a running game; MPTools.GetPlayerLeaveMessage has a message
/// for each value.
/// </summary>
internal enum PlayerLeaveCause
{
	Left,
	Kicked,
	Disconnected,
}
