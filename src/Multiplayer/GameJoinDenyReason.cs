namespace Garvetix.Multiplayer;

/// <summary>
/// Why a host refused a join request. It is sent to the player who asked, and its name picks the
/// "LobbyScreen/GameJoinDenyReason/..." text shown to them, so every value needs that string.
/// </summary>
internal enum GameJoinDenyReason
{
	Unknown,
	VersionIncompatible,
	ModsIncompatible,
	DataIncompatible,
	Banned,
	GameClosed,
	GameNotRunning,
	GameFull,
	IncorrectPassword,
	TooManyPasswordAttempts,
}
