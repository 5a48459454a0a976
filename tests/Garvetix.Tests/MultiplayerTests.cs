using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Xunit;

namespace Garvetix.Tests
{
	public class MultiplayerTests
	{
		[Fact]
		public void AClientOnThisMachineFindsTheHostsLanGameJoinsChatsReadiesAndBothPlayCoOp()
		{
			using var host = new GameFixture();
			var setup = HostLanGame(host);

			using var client = new ClientProcess(host.Run(() => GameApp.Messenger.LocalPort));
			host.WaitFor(() => ((Modes.MPModeConfigGui.IGameInfo)setup).Players.Count() == 2, TimeSpan.FromSeconds(90));
			client.Expect("joined");
			try { host.WaitFor(() => HasChat(setup, MultiplayerClient.ClientChat), TimeSpan.FromSeconds(70)); }
			catch { Console.WriteLine("HOSTCHAT: " + host.Run(() => string.Join(" | ", setup.ChatMessages.Select(m => m.Text)))); throw; }
			host.Run(() => SendChat(setup, MultiplayerClient.HostChat));
			client.Expect("heard host");

			// Once the client is ready the host can start: both play the creative co-op game.
			host.WaitFor(() => Find("GameSetupScreen/Start").SelfInputActive, TimeSpan.FromSeconds(60));
			host.Run(() => Find("GameSetupScreen/Start").PerformClick());
			host.WaitFor(() => App.Director.PeekState() is GameRoot, TimeSpan.FromSeconds(120));
			client.Expect("in game CreativeGameModeManager");
			host.Frames(30);
			client.Quit();
		}

		[Fact]
		public void AHostedGameIsRecordedAndTheRecordingReplaysFromTheSetupScreenInDeveloperMode()
		{
			using var host = new GameFixture(new[] { "--devmode" });
			var setup = HostLanGame(host);
			host.Run(() => Find("GameSetupScreen/Start").PerformClick());
			host.WaitFor(() => App.Director.PeekState() is GameRoot, TimeSpan.FromSeconds(120));
			// The host speeds the game up: an input of the recording.
			host.Run(() => HudButton("Hud/IncreaseSpeedTip").PerformClick());
			host.WaitFor(() => ((GameRoot)App.Director.PeekState()!).Sim.ClockScale.Confirmed == 2);
			host.Frames(30);

			// The host aborts through the game menu: everyone goes back to the setup screen.
			host.Run(() => HudButton("Hud/MenuTip").PerformClick());
			host.WaitFor(() => App.Director.PeekState() is Game.Gui.GameMenu);
			host.Run(() => Find("GameMenu/Quit").PerformClick());
			host.WaitFor(() => App.Director.PeekState() is ThreeButtonDialog);
			host.Run(() => ((ThreeButtonDialog)App.Director.PeekState()!).Option2Button.PerformClick());
			host.WaitFor(() => App.Director.PeekState() == setup, TimeSpan.FromSeconds(60));

			// The recording: the game's version, its gameplay mods and how it began, then what happened.
			var recording = host.Run(() => new DirectoryInfo(Paths.MPRecordingsFolder).GetFiles("*.rec").Single());
			byte[] bytes = File.ReadAllBytes(recording.FullName);
			Assert.Equal("0.25.2", new BinaryReader(new MemoryStream(bytes)).ReadString());

			// Load Replay hands the file it is given to the replay RPC, which launches it.
			var replay = typeof(GameSetupScreen).GetField("_startReplayRpc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
			host.Run(() => ((Halfling.Network.Rpc.RpcActionInvoker<byte[]>)replay.GetValue(setup)!).Invoke(bytes));
			host.WaitFor(() => App.Director.PeekState() is GameRoot replayed && replayed.NetManager.IsViewingReplay, TimeSpan.FromSeconds(120));
			host.WaitFor(() => ((GameRoot)App.Director.PeekState()!).Sim.ClockScale.Confirmed == 2);
		}

		/// <summary>A button of the game's HUD, by the key of its tooltip.</summary>
		static Button HudButton(string tipKey) => ((GameRoot)App.Director.PeekState()!).Gui.RootWidget.Descendants.OfType<Button>()
			.Single(b => b.ToolTips.TextProvider is Localization.KeyString k && k.Key == tipKey);

		/// <summary>From the title screen, through the lobby's LAN tab, hosts a game: its setup screen.</summary>
		internal static GameSetupScreen HostLanGame(GameFixture game)
		{
			game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			game.Run(() => Find("TitleScreen/Multiplayer").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is SteamLobbyScreen);
			game.Run(() => Find("LobbyScreen/LAN").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is LanLobbyScreen);
			game.Run(() => Find("LobbyScreen/CreateGame").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameSetupScreen);
			return game.Run(() => (GameSetupScreen)App.Director.PeekState()!);
		}

		internal static Button Find(string key) => TestWidgets.FindButton(((GuiRoot)App.Director.PeekState()!).RootWidget, key);

		static ChatBox GameChat(GameSetupScreen setup) => setup.RootWidget.Descendants.OfType<ChatBox>().Single(c => c.Messages == setup.ChatMessages);

		internal static void SendChat(GameSetupScreen setup, string text)
		{
			var chat = GameChat(setup);
			chat.PendingText = text;
			TestWidgets.FindButton(chat, "ChatBox/Send").PerformClick();
		}

		internal static bool HasChat(GameSetupScreen setup, string text) => setup.ChatMessages.Any(m => m.Text.Contains(text));

		internal static void SelectItem(string label, string item)
		{
			var root = ((GuiRoot)App.Director.PeekState()!).RootWidget;
			var list = TestWidgets.Find<Label>(root, label).ParentWidget!.Descendants.OfType<DropList<ListItem>>().Single();
			Assert.True(list.PerformClick());
			Assert.True(list.ListBox.Children.OfType<ListItem>().Single(i => i.TextProvider is Localization.KeyString k && k.Key == item).PerformClick());
		}

		/// <summary>The program as a second process, driven by <see cref="MultiplayerClient"/>.</summary>
		sealed class ClientProcess : IDisposable
		{
			readonly Process _process;
			readonly BlockingCollection<string> _steps = new();
			readonly StringBuilderLog _log = new();

			public ClientProcess(int hostPort)
			{
				_process = new Process
				{
					StartInfo = new ProcessStartInfo("mono", $"\"{new Uri(typeof(MultiplayerClient).Assembly.CodeBase!).LocalPath}\" --nosteam --mp-client {hostPort}")
					{
						WorkingDirectory = TestApp.Root,
						UseShellExecute = false,
						RedirectStandardInput = true,
						RedirectStandardOutput = true,
						RedirectStandardError = true,
					},
				};
				_process.OutputDataReceived += (_, e) => OnLine(e.Data);
				_process.ErrorDataReceived += (_, e) => OnLine(e.Data);
				_process.Start();
				_process.BeginOutputReadLine();
				_process.BeginErrorReadLine();
			}

			void OnLine(string? line)
			{
				if (line == null)
					return;
				_log.Add(line);
				Console.WriteLine("[client] " + line);
				if (line.StartsWith("CLIENT "))
					_steps.Add(line.Substring(7));
			}

			/// <summary>Waits for the client's next step, which must be the given one.</summary>
			public void Expect(string step)
			{
				if (!_steps.TryTake(out var reached, TimeSpan.FromSeconds(180)))
					throw new TimeoutException($"The client did not reach '{step}'.\n{_log}");
				Assert.True(reached == step, $"The client reached '{reached}' instead of '{step}'.\n{_log}");
			}

			public void Quit()
			{
				_process.StandardInput.WriteLine("quit");
				Assert.True(_process.WaitForExit(60000), "The client did not end.");
				Assert.Equal(0, _process.ExitCode);
			}

			public void Dispose()
			{
				if (!_process.HasExited)
					_process.Kill();
				_process.Dispose();
			}
		}

		sealed class StringBuilderLog
		{
			readonly ConcurrentQueue<string> _lines = new();
			public void Add(string line) => _lines.Enqueue(line);
			public override string ToString() => string.Join("\n", _lines.Skip(Math.Max(0, _lines.Count - 60)));
		}
	}
}
