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
	/// lobby and either joins the game of the host at the given port when it shows in the list,
	/// chats, readies up, plays the game the host launches and goes back to the setup screen with
	/// the host; or (direct) waits for the host's lobby chat, joins through Direct Connect with the
	/// game's password and leaves.
	/// Then it waits for "quit" on its standard input. Each step it reaches is written to its
	/// standard output as "CLIENT step"; a fault as "CLIENT failed ...". With GARVETIX_MP_SCRIPT=1 in
	/// its environment it takes its steps one by one from its standard input instead (see RunScript).
	/// </summary>
	static class MultiplayerClient
	{
		/// <summary>Set to 1 in the client's environment: it takes its steps one by one from its standard input (see <see cref="RunScript"/>).</summary>
		public const string ScriptVariable = "GARVETIX_MP_SCRIPT";

		public const string ClientChat = "Hello from the client", HostChat = "Hello from the host", HostLobbyChat = "Hello lobby", Password = "secret";

		public static int Run(int hostPort, bool direct)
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
				var lobby = game.Run(() => (LanLobbyScreen)App.Director.PeekState()!);
				if (Environment.GetEnvironmentVariable(ScriptVariable) == "1")
					return RunScript(game, hostPort);
				return direct ? JoinDirectlyAndLeave(game, lobby, hostPort) : JoinFromTheListAndPlay(game, hostPort);
			}
			catch (Exception ex)
			{
				Report("failed " + ex.ToString().Replace('\n', ' '));
				return 1;
			}
		}

		static int JoinFromTheListAndPlay(GameFixture game, int hostPort)
		{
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

			// The host goes back to the setup screen: so does the client, which is told so.
			game.WaitFor(() => App.Director.States.Any(s => s == setup) && !App.Director.States.Any(s => s is Game.GameRoot), TimeSpan.FromSeconds(120));
			game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() == setup);
			Report("back in setup");
			WaitForQuit();
			return 0;
		}

		static int JoinDirectlyAndLeave(GameFixture game, LanLobbyScreen lobby, int hostPort)
		{
			// The lobby's chat reaches every program in the LAN lobby.
			Report("in lobby");
			game.WaitFor(() => lobby.RootWidget.Descendants.OfType<ChatBox>().Single().Messages.Any(m => m.Text.Contains(HostLobbyChat)), TimeSpan.FromSeconds(60));
			Report("heard lobby");

			// Direct Connect takes the host's address and port.
			game.Run(() => MultiplayerTests.Find("LobbyScreen/DirectConnect").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TwoButtonTextEntryDialog);
			game.Run(() =>
			{
				var dialog = (TwoButtonTextEntryDialog)App.Director.PeekState()!;
				dialog.TextEditField.Text = "127.0.0.1:" + hostPort;
				dialog.Option1Button.PerformClick();
			});
			// The host's game has a password: the host refuses the join, and the player is asked for it.
			game.WaitFor(() => App.Director.PeekState() is TwoButtonTextEntryDialog d && d.TextEditField.FieldStyle == TextEditField.Style.Password, TimeSpan.FromSeconds(60));
			Report("asked for the password");
			game.Run(() =>
			{
				var dialog = (TwoButtonTextEntryDialog)App.Director.PeekState()!;
				dialog.TextEditField.Text = Password;
				dialog.Option1Button.PerformClick();
			});
			game.WaitFor(() => App.Director.PeekState() is GameSetupScreen, TimeSpan.FromSeconds(60));
			Report("joined");

			// Leave Game asks first, then goes back to the lobby.
			game.Run(() => MultiplayerTests.Find("GameSetupScreen/LeaveGame").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is LanLobbyScreen);
			Report("left");
			WaitForQuit();
			return 0;
		}

		/// <summary>
		/// From the LAN lobby, does each step read from the standard input and answers each with one line:
		/// join (from the list) or direct [password] (Direct Connect, typing the password when asked):
		/// "setup" once in the game's setup screen, or "refused message" with the message shown, closed;
		/// chat text; heard text (waits for it in the game's chat); addship (the library's first ship in the
		/// player's first slot); ready (once the button takes the click); ingame (waits for the game: its mode);
		/// dialog (waits for a one-button dialog over the lobby or the setup screen: "dialog message", closed);
		/// leave (Leave Game: back in the lobby); in a game: gamechat text, vote (yes, then waits for the game
		/// loaded: "ingame mode"), quitgame (the menu's Quit: back in the lobby); quit.
		/// </summary>
		static int RunScript(GameFixture game, int hostPort)
		{
			Report("ready for steps");
			while (Console.ReadLine() is string line && line != "quit")
			{
				string step = line.Split(' ')[0], argument = line.Length > step.Length ? line.Substring(step.Length + 1) : "";
				Report(step switch
				{
					"join" => JoinFromTheList(game, hostPort),
					"direct" => JoinDirectly(game, hostPort, argument),
					"chat" => Act(game, () => MultiplayerTests.SendChat(Setup, argument)),
					"heard" => Wait(game, () => MultiplayerTests.HasChat(Setup, argument)),
					"addship" => AddShip(game),
					"ready" => Wait(game, () => MultiplayerTests.Find("GameSetupScreen/Ready").PerformClick()),
					"ingame" => InGame(game),
					"dialog" => CloseDialog(game),
					"leave" => Leave(game),
					"gamechat" => SendGameChat(game, argument),
					"vote" => VoteYesForTheNextGame(game),
					"quitgame" => QuitGame(game),
					_ => "unknown step " + step,
				});
			}
			return 0;
		}

		/// <summary>The setup screen of the game joined last (off the screens' stack while its game runs).</summary>
		static GameSetupScreen Setup = null!;

		static string Act(GameFixture game, Action action)
		{
			game.Run(action);
			return "done";
		}

		static string Wait(GameFixture game, Func<bool> condition)
		{
			game.WaitFor(condition, TimeSpan.FromSeconds(60));
			return "done";
		}

		static string JoinFromTheList(GameFixture game, int hostPort)
		{
			game.WaitFor(() => HostsGame(hostPort) != null, TimeSpan.FromSeconds(60));
			game.Run(() => HostsGame(hostPort)!.PerformClick());
			game.Run(() => MultiplayerTests.Find("LobbyScreen/JoinGame").PerformClick());
			return JoinOutcome(game, null);
		}

		static string JoinDirectly(GameFixture game, int hostPort, string password)
		{
			game.Run(() => MultiplayerTests.Find("LobbyScreen/DirectConnect").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TwoButtonTextEntryDialog);
			game.Run(() =>
			{
				var dialog = (TwoButtonTextEntryDialog)App.Director.PeekState()!;
				dialog.TextEditField.Text = "127.0.0.1:" + hostPort;
				dialog.Option1Button.PerformClick();
			});
			return JoinOutcome(game, password);
		}

		/// <summary>Waits for the setup screen or the refusal (typing the password when asked for it).</summary>
		static string JoinOutcome(GameFixture game, string? password)
		{
			while (true)
			{
				game.WaitFor(() => App.Director.PeekState() is GameSetupScreen
					|| App.Director.PeekState() is TwoButtonTextEntryDialog { TextEditField.FieldStyle: TextEditField.Style.Password }
					|| App.Director.PeekState() is OneButtonDialog d && d.Button.TextProvider is Localization.KeyString { Key: "Misc/Okay" }, TimeSpan.FromSeconds(60));
				if (game.Run(() => App.Director.PeekState() is GameSetupScreen))
				{
					Setup = game.Run(() => (GameSetupScreen)App.Director.PeekState()!);
					return "setup";
				}
				if (game.Run(() => App.Director.PeekState() is OneButtonDialog))
					return "refused " + CloseDialog(game).Substring("dialog ".Length);
				game.Run(() =>
				{
					var dialog = (TwoButtonTextEntryDialog)App.Director.PeekState()!;
					dialog.TextEditField.Text = password ?? "";
					dialog.Option1Button.PerformClick();
				});
			}
		}

		static string AddShip(GameFixture game)
		{
			var player = game.Run(() => (Widget)((Modes.MPModeConfigGui.IGameInfo)Setup).LocalPlayer);
			// (Once the host's choice of mode has come.)
			game.WaitFor(() => player.Descendants.OfType<Button>().FirstOrDefault(b => b.IsActive && b.TextProvider is Localization.KeyString { Key: "GameSetupScreen/AddShip" })?.PerformClick() == true, TimeSpan.FromSeconds(60));
			game.WaitFor(() => App.Director.PeekState() is ShipLibraryDialog d && d.RootWidget.Descendants.OfType<ImageListItem>().Any());
			game.Run(() => ((ShipLibraryDialog)App.Director.PeekState()!).RootWidget.Descendants.OfType<ImageListItem>().First().PerformClick());
			game.Run(() => MultiplayerTests.Find("ShipLibrary/OkaySelect").PerformClick());
			return Wait(game, () => ((Modes.MPModeConfigGui.IGameInfo)Setup).LocalPlayer.ShipCount == 1);
		}

		static string InGame(GameFixture game)
		{
			game.WaitFor(() => App.Director.PeekState() is Game.GameRoot, TimeSpan.FromSeconds(120));
			return "ingame " + game.Run(() => ((Game.GameRoot)App.Director.PeekState()!).Mode.GetType().Name);
		}

		static string CloseDialog(GameFixture game)
		{
			game.WaitFor(() => App.Director.PeekState() is OneButtonDialog, TimeSpan.FromSeconds(60));
			return game.Run(() =>
			{
				var dialog = (OneButtonDialog)App.Director.PeekState()!;
				string message = dialog.MessageLabel.Text;
				dialog.Button.PerformClick();
				return "dialog " + message;
			});
		}

		static Game.GameRoot Root => (Game.GameRoot)App.Director.States.Last(s => s is Game.GameRoot);

		/// <summary>The chat key opens the game's chat box; the text is sent with its button.</summary>
		internal static string SendGameChat(GameFixture game, string text)
		{
			var chat = game.Run(() => ((Game.Multiplayer.BaseMPManager)Root.NetManager).ChatBox);
			game.Run(() => App.Keyboard.SetKeyDown(Halfling.Input.ViKey.Enter, true));
			game.Frames(2);
			game.Run(() => App.Keyboard.SetKeyDown(Halfling.Input.ViKey.Enter, false));
			game.WaitFor(() => chat.SelfInputActive);
			game.Run(() =>
			{
				chat.PendingText = text;
				TestWidgets.FindButton(chat, "ChatBox/Send").PerformClick();
			});
			return "done";
		}

		static string VoteYesForTheNextGame(GameFixture game)
		{
			var root = game.Run(() => Root);
			game.WaitFor(() => root.Gui.OngoingVotes.Count == 1, TimeSpan.FromSeconds(60));
			game.Run(() => TestWidgets.FindButton(root.Gui.OngoingVotes.Values.Single(), "Multiplayer/VoteYes").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is Game.GameRoot next && next != root, TimeSpan.FromSeconds(120));
			return "ingame " + game.Run(() => Root.Mode.GetType().Name);
		}

		static string QuitGame(GameFixture game)
		{
			game.Run(() => App.Keyboard.SetKeyDown(Halfling.Input.ViKey.Escape, true));
			game.Frames(2);
			game.Run(() => App.Keyboard.SetKeyDown(Halfling.Input.ViKey.Escape, false));
			game.WaitFor(() => App.Director.PeekState() is Game.Gui.GameMenu);
			game.Run(() => MultiplayerTests.Find("GameMenu/Quit").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is LanLobbyScreen, TimeSpan.FromSeconds(60));
			return "left";
		}

		static string Leave(GameFixture game)
		{
			game.Run(() => MultiplayerTests.Find("GameSetupScreen/LeaveGame").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is LanLobbyScreen);
			return "left";
		}

		static void WaitForQuit()
		{
			while (Console.ReadLine() is string line && line != "quit")
			{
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
