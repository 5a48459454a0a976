using System;
using System.Linq;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;

namespace Garvetix.Tests
{
	/// <summary>
	/// The client of the multiplayer tests: a second process of the program (the test assembly run
	/// with --mp-client) that a player drives as a test would. From the title screen it opens the LAN
	/// lobby, joins the game of the host at the given port when it shows in the list, chats, waits for the host's chat, readies up and plays
	/// the game the host launches, until "quit" comes on its standard input. Each step it reaches
	/// is written to its standard output as "CLIENT step"; a fault as "CLIENT failed ...".
	/// </summary>
	static class MultiplayerClient
	{
		public const string ClientChat = "Hello from the client", HostChat = "Hello from the host";

		public static int Run(int hostPort)
		{
			try
			{
				using var game = new GameFixture();
				game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
				game.WaitFor(() => App.Director.PeekState() is TitleScreen);
				game.Run(() => MultiplayerTests.Find("TitleScreen/Multiplayer").PerformClick());
				game.WaitFor(() => App.Director.PeekState() is SteamLobbyScreen);
				game.Run(() => MultiplayerTests.Find("LobbyScreen/LAN").PerformClick());
				game.WaitFor(() => App.Director.PeekState() is LanLobbyScreen);

				// The host's game shows in the list once its broadcast is heard (other games on this
				// machine may show too).
				game.WaitFor(() => HostsGame(hostPort) != null, TimeSpan.FromSeconds(60));
				game.Run(() => HostsGame(hostPort)!.PerformClick());
				game.Run(() => MultiplayerTests.Find("LobbyScreen/JoinGame").PerformClick());
				game.WaitFor(() => App.Director.PeekState() is GameSetupScreen, TimeSpan.FromSeconds(60));
				var setup = game.Run(() => (GameSetupScreen)App.Director.PeekState()!);
				Report("joined");

				game.Run(() => MultiplayerTests.SendChat(setup, ClientChat));
				game.WaitFor(() => MultiplayerTests.HasChat(setup, HostChat), TimeSpan.FromSeconds(60));
				Report("heard host");

				game.WaitFor(() => MultiplayerTests.Find("GameSetupScreen/Ready").SelfInputActive);
				game.Run(() => MultiplayerTests.Find("GameSetupScreen/Ready").PerformClick());
				game.WaitFor(() => App.Director.PeekState() is Game.GameRoot, TimeSpan.FromSeconds(120));
				game.Frames(30);
				Report("in game " + game.Run(() => ((Game.GameRoot)App.Director.PeekState()!).Mode.GetType().Name));

				while (Console.ReadLine() is string line && line != "quit")
				{
				}
				return 0;
			}
			catch (Exception ex)
			{
				Report("failed " + ex.ToString().Replace('\n', ' '));
				return 1;
			}
		}

		static ListItem? HostsGame(int hostPort)
			=> ((GuiRoot)App.Director.PeekState()!).RootWidget.Descendants.OfType<ListItem>()
				.FirstOrDefault(w => w.GetType().Name == "GameItem" && ((System.Net.IPEndPoint)((Multiplayer.LobbyGameInfo)w.GetType().GetProperty("Info")!.GetValue(w)!).EndPoint).Port == hostPort);

		static void Report(string step)
		{
			Console.WriteLine("CLIENT " + step);
			Console.Out.Flush();
		}
	}
}
