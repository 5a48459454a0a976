/*
 * Turns the cause of a player leaving into a localized message.
 */
using System;
using Garvetix.Localization;

namespace Garvetix.Multiplayer;

static class MPTools
{
	/// <summary>
	/// Each known cause uses its own format key with the player name inserted; any other enum value
	/// throws ArgumentOutOfRangeException.
	/// </summary>
	public static string GetPlayerLeaveMessage(string playerName, PlayerLeaveCause cause) => cause switch
	{
		PlayerLeaveCause.Left => Strings.FormatText("GameSetupScreen/PlayerLeftFmt", playerName ),
		PlayerLeaveCause.Disconnected => Strings.FormatText("GameSetupScreen/PlayerDisconnectedFmt", playerName ),
		PlayerLeaveCause.Kicked => Strings.FormatText("GameSetupScreen/PlayerKickedFmt", playerName ),
		_ => throw new ArgumentOutOfRangeException(nameof(cause), cause, null)
	};
}
