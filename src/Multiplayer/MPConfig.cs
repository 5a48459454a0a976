/*
 * Holds multiplayer limits and ports; Port and LanBroadcastPort read the command line again on
 * each access.
 */
using Halfling.Collections;

namespace Garvetix.Multiplayer;

static class MPConfig
{
	public const int AppID = 70435250;
	public const int DefaultPort = 35862;
	public const int DefaultLanBroadcastPort = 35863;

	public const int MaxPlayers = 8;
	public const int MaxTeams = 4;

	public const int ObserverTeam = -5;

	public const int MaxPlayerNameLength = 20;
	public const int MaxGameNameLength = 30;

	public const int MaxChatTextLength = 200;

	public const int MaxShipsPerPlayer = 5;

	public static int Port
	{
		get
		{
			var cmd = System.Environment.GetCommandLineArgs();
			// The argument after the flag must parse as a ushort (0–65535): "--port 40000" gives
			// 40000, and without the flag DefaultPort is returned.
			int portCmd = cmd.IndexOf("--port");

			if(0 <= portCmd)
				return ushort.Parse(cmd[ portCmd + 1 ]);

			return DefaultPort;
		}
	}

	public static int LanBroadcastPort
	{
		get
		{
			var cmd = System.Environment.GetCommandLineArgs();
			// Same lookup as Port, but for the --broadcast-port flag.
			int portCmd = cmd.IndexOf("--broadcast-port");

			if(0 <= portCmd)
				return ushort.Parse(cmd[ portCmd + 1 ]);

			return DefaultLanBroadcastPort;
		}
	}
}
