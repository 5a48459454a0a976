namespace Garvetix.Game.Multiplayer;

/// <summary>
/// Points that every player of a game must reach before any of them goes on (NetManager
/// .UntilSignalled). Signals are sent and recorded by value.
/// </summary>
enum MPSignals
{
	JumpingReadyToJump,
	JumpingClearDestination,
}
