using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Modes.Pvp;
using Garvetix.Modes.Pvp.Domination;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>
	/// Multiplayer: one program (in developer mode, whose setup screen also loads replays) opens the
	/// lobby from the title screen's Multiplayer button, goes to the LAN tab and hosts a game; each
	/// test starts and ends at that game's setup screen. A client is a second process of the program;
	/// the tests that take their client's steps one by one share one, which waits in the LAN lobby between them.
	/// </summary>
	public class MultiplayerTests : IClassFixture<MultiplayerTests.Host>
	{
		public sealed class Host : IDisposable
		{
			public Host()
			{
				Game = new GameFixture(new[] { "--devmode" });
				Setup = HostLanGame(Game);
			}

			public GameFixture Game { get; }
			internal GameSetupScreen Setup { get; }

			ClientProcess? _client;

			/// <summary>A client that takes its steps from the tests (started at the first call), in the LAN lobby between tests.</summary>
			internal ClientProcess Client()
			{
				if (_client == null)
				{
					_client = new ClientProcess(Game.Run(() => GameApp.Messenger.LocalPort), direct: false, scripted: true);
					_client.Expect("ready for steps");
				}
				return _client;
			}

			public void Dispose()
			{
				_client?.Quit();
				_client?.Dispose();
				Game.Dispose();
			}
		}

		readonly GameFixture _host;
		readonly GameSetupScreen _setup;
		readonly Host _client;

		public MultiplayerTests(Host host)
		{
			_client = host;
			_host = host.Game;
			_setup = host.Setup;
			_host.WaitFor(() => App.Director.PeekState() == _setup);
		}

		[Fact]
		public void AClientOnThisMachineFindsTheLanGameJoinsChatsReadiesAndBothPlayCreativeCoOp()
		{
			SelectMode("CreativeModeConfig/Name");
			using var client = new ClientProcess(_host.Run(() => GameApp.Messenger.LocalPort), direct: false);
			_host.WaitFor(() => Players().Count() == 2, TimeSpan.FromSeconds(90));
			client.Expect("joined");
			_host.WaitFor(() => HasChat(_setup, MultiplayerClient.ClientChat));
			_host.Run(() => SendChat(_setup, MultiplayerClient.HostChat));
			client.Expect("heard host");

			// Once the client is ready the host can start: both play the creative co-op game.
			Launch<Modes.Creative.CreativeGameModeManager>(TimeSpan.FromSeconds(60));
			client.Expect("in game CreativeGameModeManager");

			// The host's abort takes both back to the setup screen; then the client quits.
			AbortToSetup();
			client.Expect("back in setup");
			client.Quit();
			_host.WaitFor(() => Players().Count() == 1);
		}

		[Fact]
		public void AClientInTheLanLobbyHearsTheHostsLobbyChatThenJoinsByDirectConnectWithThePasswordAndLeaves()
		{
			var password = _host.Run(() => _setup.RootWidget.Descendants.OfType<TextEditField>().Single(f => f.FieldStyle == TextEditField.Style.Password));
			_host.Run(() => password.TypeText(MultiplayerClient.Password));
			try
			{
				using var client = new ClientProcess(_host.Run(() => GameApp.Messenger.LocalPort), direct: true);
				client.Expect("in lobby");
				var lobbyChat = _host.Run(() => _setup.RootWidget.Descendants.OfType<ChatBox>().Single(c => c.Messages != _setup.ChatMessages));
				_host.Run(() =>
				{
					Assert.True(Find("GameSetupScreen/LobbyChat").PerformClick());
					lobbyChat.PendingText = MultiplayerClient.HostLobbyChat;
					Assert.True(TestWidgets.FindButton(lobbyChat, "ChatBox/Send").PerformClick());
					Assert.True(Find("GameSetupScreen/GameChat").PerformClick());
				});
				client.Expect("heard lobby");
				client.Expect("asked for the password");
				client.Expect("joined");
				client.Expect("left");
				_host.WaitFor(() => Players().Count(p => !p.IsAIPlayer) == 1 && HasChat(_setup, "left the game."));
				client.Quit();
			}
			finally
			{
				_host.Run(() => password.Text = "");
			}
		}

		[Fact]
		public void AHostedGameIsRecordedAndTheRecordingReplaysFromTheSetupScreen()
		{
			SelectMode("CreativeModeConfig/Name");
			_host.Run(() => Find("GameSetupScreen/Start").PerformClick());
			_host.WaitFor(() => App.Director.PeekState() is GameRoot, TimeSpan.FromSeconds(120));
			// The host speeds the game up: an input of the recording.
			_host.Run(() => HudButton("Hud/IncreaseSpeedTip").PerformClick());
			_host.WaitFor(() => ((GameRoot)App.Director.PeekState()!).Sim.ClockScale.Confirmed == 2);
			_host.Frames(30);
			AbortToSetup();

			// The recording: the game's version, its gameplay mods and how it began, then what happened.
			var recording = _host.Run(() => new DirectoryInfo(Paths.MPRecordingsFolder).GetFiles("*.rec").OrderBy(f => f.LastWriteTimeUtc).Last());
			byte[] bytes = File.ReadAllBytes(recording.FullName);
			Assert.Equal("0.25.2", new BinaryReader(new MemoryStream(bytes)).ReadString());

			// Load Replay (a developer's button) hands the file chosen in its file dialog to the replay RPC.
			var replay = typeof(GameSetupScreen).GetField("_startReplayRpc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
			_host.Run(() => ((Halfling.Network.Rpc.RpcActionInvoker<byte[]>)replay.GetValue(_setup)!).Invoke(bytes));
			_host.WaitFor(() => App.Director.PeekState() is GameRoot replayed && replayed.NetManager.IsViewingReplay, TimeSpan.FromSeconds(120));
			_host.WaitFor(() => ((GameRoot)App.Director.PeekState()!).Sim.ClockScale.Confirmed == 2);
			AbortToSetup();
		}

		[Fact]
		public void AfterTheHostDeclinesToReplayARecordingOfAnotherVersionTheGameStillStarts()
		{
			SelectMode("CreativeModeConfig/Name");
			var recording = new MemoryStream();
			new BinaryWriter(recording).Write("0.25.1");
			var replay = typeof(GameSetupScreen).GetField("_startReplayRpc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
			_host.Run(() => ((Halfling.Network.Rpc.RpcActionInvoker<byte[]>)replay.GetValue(_setup)!).Invoke(recording.ToArray()));
			_host.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_host.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option2Button.PerformClick());
			_host.WaitFor(() => App.Director.PeekState() == _setup);
			Launch<Modes.Creative.CreativeGameModeManager>();
			AbortToSetup();
		}

		[Fact]
		public void InAHostedGameAPaintCommandTellsItsSenderOnceItIsApplied()
		{
			SelectMode("CreativeModeConfig/Name");
			Launch<Modes.Creative.CreativeGameModeManager>();
			var ship = CombatTests.PlaceShip(_host, "Scout", _host.Run(() => CurrentGame.Sim.Viewport.TransformScreenPointToWorld(new Halfling.Geometry.Vector2(800, 450))));
			bool painted = false;
			_host.Run(() =>
			{
				using var paint = Ships.Paint.PaintUpdateInfo.Alloc(ship);
				paint.SetRoofDecalColor(0, ship.Metadata.RoofDecalColors[0].A > 0 ? Halfling.Graphics.Color.Zero : Halfling.Graphics.Color.White);
				var input = new Game.Multiplayer.MPInputs.MPUpdatePaintInput(paint);
				input.PaintUpdated += (_, _) => painted = true;
				CurrentGame.NetManager.EnqueueInput(input);
			});
			_host.WaitFor(() => painted);
			AbortToSetup();
		}

		[Fact]
		public void AnEliminationGameWithAnAIPlayerEndsWhenTheHostForfeits()
		{
			SelectMode("EliminationModeConfig/Name");
			SelectOption("EliminationModeConfig/TimeLimit", "PvpModeConfig/TimeLimit/TenMinutes");
			AddAIPlayer();
			GiveEveryPlayerAShip();
			var mode = Launch<Modes.Pvp.Elimination.EliminationGameModeManager>();
			// The ten minutes are running out.
			_host.WaitFor(() => GameLabels().Any(t => t.StartsWith("09:")));

			ForfeitAndReturnToSetup(mode);
		}

		[Fact]
		public void AnArenaGameWithAnAIPlayerEndsWhenTheHostForfeits()
		{
			SelectMode("ArenaModeConfig/Name");
			AddAIPlayer();
			GiveEveryPlayerAShip();
			var mode = Launch<Modes.Pvp.Pointmatch.Arena.ArenaGameModeManager>();
			// Each team's points are shown, none scored yet.
			Assert.Equal(2, _host.Run(() => mode.Teams.Count));

			// An unarmed ship (firepower 0) is worth its points to the AI.
			int local = _host.Run(() => mode.Game.LocalPlayerIndex);
			_host.WaitFor(() => mode.Sim.Ships.Any(s => s.Metadata.PlayerIndex == local) && mode.Sim.Ships.Any(s => s.Metadata.PlayerIndex != local), TimeSpan.FromSeconds(60));
			_host.Run(() =>
			{
				var ship = mode.Sim.Ships.First(s => s.Metadata.PlayerIndex == local);
				float value = 0;
				mode.SimMode.ModifyAIAttackValue(mode.Sim.Ships.First(s => s.Metadata.PlayerIndex != local), ship, ref value);
				Assert.Equal(mode.SimMode.GetShipPoints(ship), value);
			});

			ForfeitAndReturnToSetup(mode);
		}

		[Fact]
		public void ADominationMapHasSpawnAndCapturePointsAndPaysIncome()
		{
			SelectMode("DominationModeConfig/Name");
			GiveEveryPlayerAShip();
			var mode = Launch<DominationGameModeManager>();
			var sim = _host.Run(() => (DominationSimModeManager)mode.Sim.Mode);
			// The map style's two spawn points and three capture points: one alone, one for each team.
			Assert.Equal(2, _host.Run(() => sim.SpawnPoints.Count));
			Assert.Equal(3, _host.Run(() => sim.CapturePoints.Count));

			// The basic income is paid each income interval.
			int money = _host.Run(() => mode.Game.LocalPlayerState.Money);
			_host.WaitFor(() => mode.Game.LocalPlayerState.Money >= money + 10000, TimeSpan.FromSeconds(90));
			AbortToSetup();
		}

		[Fact]
		public void TheHostKicksAPlayerThenBansThemAndTheBannedPlayerIsRefused()
		{
			var client = _client.Client();
			Assert.Equal("setup", client.Do("join"));
			_host.WaitFor(() => Players().Count() == 2);
			_host.Run(() => PlayerMenuItem("GameSetupScreen/KickPlayer").PerformClick());
			Assert.Equal("dialog The host kicked you from the game.", client.Do("dialog"));
			_host.WaitFor(() => Players().Count() == 1 && HasChat(_setup, "was kicked."));

			// A ban, once confirmed, kicks too, and the player is refused from then on.
			Assert.Equal("setup", client.Do("join"));
			_host.WaitFor(() => Players().Count() == 2);
			_host.Run(() => PlayerMenuItem("GameSetupScreen/BanPlayerHost").PerformClick());
			_host.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_host.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			try
			{
				Assert.Equal("dialog The host kicked you from the game.", client.Do("dialog"));
				Assert.Single(_host.Run(() => Settings.BannedPlayers.ToList()));
				Assert.Equal("refused You are banned from this game.", client.Do("join"));
			}
			finally
			{
				_host.Run(() => Settings.BannedPlayers.Clear());
			}
		}

		[Fact]
		public void TheHostMutesAPlayerWhoseChatIsThenNotShown()
		{
			var client = _client.Client();
			Assert.Equal("setup", client.Do("join"));
			_host.WaitFor(() => Players().Count() == 2);
			var mute = _host.Run(() => (MenuToggleItem)PlayerMenuItem("LobbyScreen/Mute"));
			_host.Run(() => mute.PerformClick());
			Assert.Equal("done", client.Do("chat Muted words"));
			// The host relays a player's chat back to them: it has had it when they hear it.
			Assert.Equal("done", client.Do("heard Muted words"));
			_host.Run(() => { PlayerMenuItem("LobbyScreen/Mute"); mute.PerformClick(); });
			Assert.Equal("done", client.Do("chat Heard words"));
			_host.WaitFor(() => HasChat(_setup, "Heard words"));
			Assert.False(_host.Run(() => HasChat(_setup, "Muted words")));
			Assert.Empty(_host.Run(() => Settings.MutedPlayers.ToList()));
			Assert.Equal("left", client.Do("leave"));
			_host.WaitFor(() => Players().Count() == 1);
		}

		[Fact]
		public void TheSeventhWrongPasswordIsRefusedEvenWhenRight()
		{
			var client = _client.Client();
			var password = _host.Run(() => _setup.RootWidget.Descendants.OfType<TextEditField>().Single(f => f.FieldStyle == TextEditField.Style.Password));
			_host.Run(() => password.TypeText(MultiplayerClient.Password));
			try
			{
				// Each Direct Connect tries twice: without a password, then with the one typed when asked for it.
				for (int i = 0; i < 3; i++)
					Assert.Equal("refused Wrong password.", client.Do("direct wrong"));
				Assert.Equal("refused Too many wrong passwords.", client.Do("direct " + MultiplayerClient.Password));
			}
			finally
			{
				_host.Run(() =>
				{
					password.Text = "";
					((System.Collections.IDictionary)typeof(GameSetupScreen).GetField("_failedPasswordAttempts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(_setup)!).Clear();
				});
			}
		}

		[Fact]
		public void InACoOpGameThePlayersChatTheHostLoadsAGameTheyVoteForAndAPlayerLeaves()
		{
			var client = _client.Client();
			SelectMode("CreativeModeConfig/Name");
			Assert.Equal("setup", client.Do("join"));
			Assert.Equal("done", client.Do("ready"));
			Launch<Modes.Creative.CreativeGameModeManager>(TimeSpan.FromSeconds(60));
			Assert.Equal("ingame CreativeGameModeManager", client.Do("ingame"));

			// The game's chat box, opened with the chat key.
			MultiplayerClient.SendGameChat(_host, "Hello in game");
			Assert.Equal("done", client.Do("heard Hello in game"));
			Assert.Equal("done", client.Do("gamechat Hello back"));
			_host.WaitFor(() => HasChat(_setup, "Hello back"));

			// The host quick-saves, then quick-loads: the players vote, and both go on in the loaded game.
			var first = _host.Run(() => CurrentGame);
			PressKeys(ViKey.Control, ViKey.S);
			_host.WaitFor(() => !string.IsNullOrEmpty((string)first.LastSaveFile) && !first.IsGameSavingBlocked && App.Director.PeekState() == first, TimeSpan.FromSeconds(60));
			PressKeys(ViKey.Control, ViKey.L);
			_host.WaitFor(() => first.Gui.OngoingVotes.Count == 1);
			Assert.Equal("ingame CreativeGameModeManager", client.Do("vote"));
			_host.WaitFor(() => App.Director.PeekState() is GameRoot loaded && loaded != first, TimeSpan.FromSeconds(120));

			// The player quits the game: the others are told.
			int lefts = _host.Run(() => _setup.ChatMessages.Count(m => m.Text.Contains("left the game.")));
			Assert.Equal("left", client.Do("quitgame"));
			_host.WaitFor(() => _setup.ChatMessages.Count(m => m.Text.Contains("left the game.")) == lefts + 1, TimeSpan.FromSeconds(60));
			AbortToSetup();
			_host.WaitFor(() => Players().Count() == 1);
		}

		[Fact]
		public void TwoPlayersOnThisMachinePlayAnEliminationGameInSync()
		{
			var client = _client.Client();
			// The client joins once the host has picked the mode: its own slot takes its ship.
			SelectMode("EliminationModeConfig/Name");
			Assert.Equal("setup", client.Do("join"));
			Assert.Equal("done", client.Do("addship"));
			Assert.Equal("done", client.Do("ready"));
			GiveEveryPlayerAShip();
			var mode = Launch<Modes.Pvp.Elimination.EliminationGameModeManager>();
			Assert.Equal("ingame EliminationGameModeManager", client.Do("ingame"));

			// Both sides compute the same game from its start: it goes on, and is not resynced.
			var net = _host.Run(() => (Game.Multiplayer.BaseMPManager)mode.Game.NetManager);
			_host.WaitFor(() => net.NetworkInputTick >= 40 || net.IsEnded, TimeSpan.FromSeconds(60));
			Assert.False(_host.Run(() => net.IsEnded), "The game went out of sync and was resynced.");

			Assert.Equal("left", client.Do("quitgame"));
			AbortToSetup();
			_host.WaitFor(() => Players().Count(p => !p.IsAIPlayer) == 1);
		}

		[Fact]
		public void APlayerWhoseProgramEndsMidGameIsAnnounced()
		{
			SelectMode("CreativeModeConfig/Name");
			int announced = _host.Run(() => _setup.ChatMessages.Count(m => m.Text.Contains("disconnected.")));
			using (var client = new ClientProcess(_host.Run(() => GameApp.Messenger.LocalPort), direct: false, scripted: true))
			{
				client.Expect("ready for steps");
				Assert.Equal("setup", client.Do("join"));
				Assert.Equal("done", client.Do("ready"));
				Launch<Modes.Creative.CreativeGameModeManager>(TimeSpan.FromSeconds(60));
				Assert.Equal("ingame CreativeGameModeManager", client.Do("ingame"));
				// The player's program ends without a word (it is killed).
			}
			// The host hears nothing from it: the connection times out (20 s) and the others are told.
			_host.WaitFor(() => _setup.ChatMessages.Count(m => m.Text.Contains("disconnected.")) == announced + 1, TimeSpan.FromSeconds(30));
			AbortToSetup();
			_host.WaitFor(() => Players().Count() == 1);
		}

		void PressKeys(params ViKey[] keys)
		{
			_host.Run(() => { foreach (var key in keys) App.Keyboard.SetKeyDown(key, true); });
			_host.Frames(2);
			_host.Run(() => { foreach (var key in keys) App.Keyboard.SetKeyDown(key, false); });
			_host.Frames(2);
		}

		[Fact]
		public void InADominationGameTheHostBuysSetsAndRemovesFleetShips()
		{
			SelectMode("DominationModeConfig/Name");
			SetRule("DominationModeConfig/AllowChangeShips", true);
			GiveEveryPlayerAShip();
			var mode = Launch<DominationGameModeManager>();
			var buttons = _host.Run(() => CurrentGame.Gui.RootWidget.Descendants.OfType<Modes.Pvp.Domination.ShipButton>().ToArray());
			// (Read on the game's thread.)
			int Ships() => mode.Sim.Ships.Count(s => s.Metadata.PlayerIndex == mode.Game.LocalPlayerIndex);
			int SlotShips() => mode.Init.MPPlayers[mode.Game.LocalPlayerIndex].Ships.Count;

			// A click on the fleet's ship buys one more of it.
			int ships = _host.Run(Ships);
			// (It takes clicks once the team's starting funds are paid.)
			_host.WaitFor(() => buttons[0].Children.OfType<ImageButton>().First().PerformClick(), TimeSpan.FromSeconds(90));
			_host.WaitFor(() => Ships() == ships + 1);

			// The next slot takes a ship of the library; its remove button takes it out again.
			_host.Run(() => Assert.True(TestWidgets.FindButton(buttons[1], "GameSetupScreen/AddShip").PerformClick()));
			_host.WaitFor(() => App.Director.PeekState() is ShipLibraryDialog);
			var library = _host.Run(() => (ShipLibraryDialog)App.Director.PeekState()!);
			_host.Run(() => library.RootWidget.Descendants.OfType<ShipFolderItem>().Single(f => (f.TextProvider as Localization.KeyString)?.Key == "ShipLibraries/BuiltIn").PerformClick());
			_host.WaitFor(() => library.RootWidget.Descendants.OfType<ImageListItem>().Any());
			_host.Run(() => library.RootWidget.Descendants.OfType<ImageListItem>().First().PerformClick());
			_host.Run(() => Assert.True(Find("ShipLibrary/OkayLoad").PerformClick()));
			_host.WaitFor(() => SlotShips() == 2 && buttons[1].Mode == Modes.Pvp.Domination.ShipButton.ShipButtonMode.HasShip, TimeSpan.FromSeconds(60));
			_host.Run(() => Assert.True(buttons[1].Children.OfType<ImageButton>().Single(b => b.ToolTips.TextProvider is Localization.KeyString { Key: "GameSetupScreen/RemoveShipTip" }).PerformClick()));
			_host.WaitFor(() => SlotShips() == 1 && buttons[1].Mode == Modes.Pvp.Domination.ShipButton.ShipButtonMode.EmptyAddable);

			AbortToSetup();
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void InAnArenaGameTheHostRespawnsManuallyOnceTheCooldownIsOverAndConfirmsTheRespawnIfHeMayChangeShips(bool allowChangeShips)
		{
			SelectMode("ArenaModeConfig/Name");
			SetRule("ArenaModeConfig/AllowChangeShips", allowChangeShips);
			SelectOption("ArenaModeConfig/GameSpeed", "Hud/SpeedDouble");
			AddAIPlayer();
			GiveEveryPlayerAShip();
			var mode = Launch<Modes.Pvp.Pointmatch.Arena.ArenaGameModeManager>();
			var sim = _host.Run(() => mode.SimMode);
			int local = _host.Run(() => mode.Game.LocalPlayerIndex);
			// (Read on the game's thread.)
			Button Respawn() => CurrentGame.Gui.RootWidget.Descendants.OfType<Button>().Single(b => b.Text.StartsWith("Respawn"));
			_host.WaitFor(() => mode.Sim.Ships.Any(s => s.Metadata.PlayerIndex == local), TimeSpan.FromSeconds(60));
			var first = _host.Run(() => mode.Sim.Ships.First(s => s.Metadata.PlayerIndex == local));

			// The button counts the cooldown down, then ends the player's fleet once confirmed.
			Assert.False(_host.Run(() => Respawn().IsInputActive));
			_host.WaitFor(() => Respawn().IsInputActive, TimeSpan.FromSeconds(120));
			_host.Run(() => Assert.True(Respawn().PerformClick()));
			_host.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_host.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			if (allowChangeShips)
			{
				// A player who may change ships between lives confirms the respawn: past the delay, the
				// fleet waits for a click of the button, and comes back once the player has set it to.
				_host.WaitFor(() => sim.GetPlayerRespawnDelayRemaining(local) == Halfling.Timing.Time.Zero && Respawn().IsActive, TimeSpan.FromSeconds(60));
				Assert.False(_host.Run(() => mode.Sim.Ships.Any(s => s.Metadata.PlayerIndex == local && s != first)));
				_host.Run(() => Assert.True(Respawn().PerformClick()));
			}
			else
			{
				// Without ship changes, the fleet comes back by itself once the delay is over; the
				// button is hidden meanwhile.
				_host.WaitFor(() => sim.GetPlayerRespawnDelayRemaining(local) != null && !Respawn().IsActive);
			}
			_host.WaitFor(() => sim.GetPlayerRespawnDelayRemaining(local) == null && mode.Sim.Ships.Any(s => s.Metadata.PlayerIndex == local && s != first), TimeSpan.FromSeconds(60));
			Assert.False(_host.Run(() => sim.CanLocalPlayerManualRespawn));

			AbortToSetup();
			SetRule("ArenaModeConfig/AllowChangeShips", true);
		}

		[Fact]
		public void ACustomRulesetSavedInTheSettingsGivesItsModeItsStartingOptions()
		{
			// (Another mode first: Elimination's options are made anew when it is chosen.)
			SelectMode("ArenaModeConfig/Name");
			try
			{
				// Saved with the settings, and read back as the program reads them at its start.
				_host.Run(() =>
				{
					Settings.CustomRulesets["Elimination"] = new System.Collections.Generic.List<CustomRuleset> { new CustomRuleset("Friendly") { Options = { ["FriendlyFire"] = 1 } } };
					GameApp.Instance.SaveSettings();
					Settings.CustomRulesets = new();
					var file = (Halfling.ObjectText.OTFile)typeof(GameApp).GetMethod("GetSettingsFile", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
						.Invoke(GameApp.Instance, new object[] { (Halfling.IO.FilePath)Paths.SettingsFile })!;
					Settings.ReadFrom(App.ObjectTextSerializer.CreateGenericSerialReader(file.MakeAtPath("GameSettings")));
				});
				Assert.Equal("Friendly", _host.Run(() => Settings.CustomRulesets["Elimination"].Single().Name));

				SelectMode("EliminationModeConfig/Name");
				Assert.True(_host.Run(() => _setup.RootWidget.Descendants.OfType<ToggleButton>().Single(t => t.TextProvider is Localization.KeyString { Key: "EliminationModeConfig/FriendlyFire" }).IsSelected));
			}
			finally
			{
				_host.Run(() => Settings.CustomRulesets.Clear());
			}
		}

		[Fact]
		public void TheHostKeepsTheRulesAsANamedRulesetAndPicksItToRestoreThem()
		{
			SelectMode("ArenaModeConfig/Name");
			// (Read on the game's thread.)
			DropList<ListItem> Rulesets() => TestWidgets.Find<Label>(_setup.RootWidget, "GameSetupScreen/Ruleset").ParentWidget!.Descendants.OfType<DropList<ListItem>>().Single();
			bool Fog() => _setup.RootWidget.Descendants.OfType<ToggleButton>().Single(t => t.TextProvider is Localization.KeyString { Key: "ArenaModeConfig/FogOfWar" }).IsSelected;
			try
			{
				// Saved under a name with the settings; the list shows it as the rules' ruleset.
				SetRule("ArenaModeConfig/FogOfWar", false);
				_host.Run(() => Assert.True(Find("GameSetupScreen/SaveRuleset").PerformClick()));
				_host.WaitFor(() => App.Director.PeekState() is TwoButtonTextEntryDialog);
				_host.Run(() =>
				{
					var dialog = (TwoButtonTextEntryDialog)App.Director.PeekState()!;
					dialog.TextEditField.Text = "No fog";
					Assert.True(dialog.Option1Button.PerformClick());
				});
				_host.WaitFor(() => App.Director.PeekState() == _setup && Rulesets().Text == "No fog");
				Assert.Equal("No fog", _host.Run(() => Settings.CustomRulesets["Arena"].Single().Name));

				// Rules changed since match no ruleset, until it is picked from the list.
				SetRule("ArenaModeConfig/FogOfWar", true);
				Assert.Equal("None", _host.Run(() => Rulesets().Text));
				_host.Run(() =>
				{
					Assert.True(Rulesets().PerformClick());
					Assert.True(Rulesets().ListBox.Children.Single(i => i.Text == "No fog").PerformClick());
				});
				Assert.False(_host.Run(Fog));
				Assert.Equal("No fog", _host.Run(() => Rulesets().Text));
			}
			finally
			{
				_host.Run(() => Settings.CustomRulesets.Clear());
				SetRule("ArenaModeConfig/FogOfWar", true);
			}
		}

		/// <summary>The players of the setup screen (read on the game's thread).</summary>
		System.Collections.Generic.IEnumerable<Modes.MPModeConfigGui.IPlayerInfo> Players() => ((Modes.MPModeConfigGui.IGameInfo)_setup).Players;

		void SelectMode(string nameKey)
		{
			_host.Run(() => SelectItem("GameSetupScreen/GameMode", nameKey));
			_host.WaitFor(() => App.Director.PeekState() == _setup);
		}

		/// <summary>Sets an on/off rule of the mode's advanced rules (opened) with a click.</summary>
		void SetRule(string key, bool on) => _host.Run(() =>
		{
			ToggleButton Toggle(string k) => _setup.RootWidget.Descendants.OfType<ToggleButton>().Single(t => t.TextProvider is Localization.KeyString ks && ks.Key == k);
			if (!Toggle("GameSetupScreen/AdvancedRules").IsSelected)
				Assert.True(Toggle("GameSetupScreen/AdvancedRules").PerformClick());
			if (Toggle(key).IsSelected != on)
				Assert.True(Toggle(key).PerformClick());
		});

		void SelectOption(string labelKey, string nameKey) => _host.Run(() => SelectItem(labelKey, nameKey));

		void AddAIPlayer()
		{
			if (_host.Run(() => Players().Any(p => p.IsAIPlayer)))
				return;
			_host.Run(() => Assert.True(Find("GameSetupScreen/AddAI").PerformClick()));
		}

		/// <summary>Through each player's Add Ship button, the first ship of the library.</summary>
		void GiveEveryPlayerAShip()
		{
			while (_host.Run(() => Players().Any(p => p.ShipCount == 0)))
			{
				int ships = _host.Run(() => Players().Sum(p => p.ShipCount));
				_host.Run(() => _setup.RootWidget.Descendants.OfType<Button>()
					.First(b => b.IsActive && b.TextProvider is Localization.KeyString k && k.Key == "GameSetupScreen/AddShip").PerformClick());
				_host.WaitFor(() => App.Director.PeekState() is ShipLibraryDialog);
				_host.WaitFor(() => ((ShipLibraryDialog)App.Director.PeekState()!).RootWidget.Descendants.OfType<ImageListItem>().Any());
				_host.Run(() => ((ShipLibraryDialog)App.Director.PeekState()!).RootWidget.Descendants.OfType<ImageListItem>().First().PerformClick());
				_host.Run(() => Assert.True(Find("ShipLibrary/OkaySelect").PerformClick()));
				_host.WaitFor(() => Players().Sum(p => p.ShipCount) == ships + 1);
			}
		}

		T Launch<T>(TimeSpan? readyTimeout = null) where T : Modes.GameModeManager
		{
			_host.WaitFor(() => Find("GameSetupScreen/Start").SelfInputActive, readyTimeout);
			_host.Run(() => Find("GameSetupScreen/Start").PerformClick());
			_host.WaitFor(() => App.Director.PeekState() is GameRoot, TimeSpan.FromSeconds(120));
			return _host.Run(() => Assert.IsType<T>(((GameRoot)App.Director.PeekState()!).Mode));
		}

		/// <summary>The host forfeits: the AI's team wins, and after the countdown everyone is back at the setup screen, with the match's results.</summary>
		void ForfeitAndReturnToSetup(PvpGameModeManager mode)
		{
			_host.Run(() => Assert.True(HudButton(mode.GetType().Name.Replace("GameModeManager", "Mode") + "/ForfeitTip").PerformClick()));
			_host.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_host.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_host.WaitFor(() => mode.IsBattleEnded);
			Assert.Contains("AI 1 wins!", _host.Run(GameLabels));
			_host.WaitFor(() => App.Director.PeekState() is MatchResultsDialog, TimeSpan.FromSeconds(60));
			_host.Run(() => Find("Misc/Close").PerformClick());
		}

		void AbortToSetup()
		{
			_host.Run(() => HudButton("Hud/MenuTip").PerformClick());
			_host.WaitFor(() => App.Director.PeekState() is Game.Gui.GameMenu);
			_host.Run(() => Find("GameMenu/Quit").PerformClick());
			_host.WaitFor(() => App.Director.PeekState() is ThreeButtonDialog);
			_host.Run(() => ((ThreeButtonDialog)App.Director.PeekState()!).Option2Button.PerformClick());
			// A PvP game shows its results over the setup screen.
			_host.WaitFor(() => App.Director.PeekState() == _setup || App.Director.PeekState() is MatchResultsDialog, TimeSpan.FromSeconds(60));
			if (_host.Run(() => App.Director.PeekState() is MatchResultsDialog))
				_host.Run(() => Find("Misc/Close").PerformClick());
			_host.WaitFor(() => App.Director.PeekState() == _setup);
		}

		/// <summary>The item of the other player's menu (opened), by the key of its text (players who left mid-game stay hidden).</summary>
		MenuItem PlayerMenuItem(string key)
		{
			var menu = _setup.RootWidget.Descendants.OfType<MenuCategory>().Single(m => m.IsActive && m.MenuBox.Children.OfType<MenuItem>().Any(i => i.TextProvider is Localization.KeyString k && k.Key == "GameSetupScreen/KickPlayer"));
			if (!menu.IsMenuOpen)
				Assert.True(menu.PerformClick());
			return menu.MenuBox.Children.OfType<MenuItem>().Single(i => i.TextProvider is Localization.KeyString k && k.Key == key);
		}

		static GameRoot CurrentGame => (GameRoot)App.Director.States.First(s => s is GameRoot);

		static string[] GameLabels() => CurrentGame.Gui.RootWidget.Descendants.OfType<Label>().Where(l => l.IsActive).Select(l => l.Text).ToArray();

		/// <summary>A button of the game's HUD, by the key of its tooltip.</summary>
		static Button HudButton(string tipKey) => CurrentGame.Gui.RootWidget.Descendants.OfType<Button>()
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
			Assert.True(TestWidgets.FindButton(chat, "ChatBox/Send").PerformClick());
		}

		internal static bool HasChat(GameSetupScreen setup, string text) => setup.ChatMessages.Any(m => m.Text.Contains(text));

		/// <summary>Opens the drop list beside the label and clicks the item.</summary>
		internal static void SelectItem(string label, string item)
		{
			var root = ((GuiRoot)App.Director.PeekState()!).RootWidget;
			var list = TestWidgets.Find<Label>(root, label).ParentWidget!.Descendants.OfType<DropList<ListItem>>().Single();
			var listItem = list.ListBox.Children.OfType<ListItem>().Single(i => i.TextProvider is Localization.KeyString k && k.Key == item);
			if (listItem.IsSelected)
				return;
			Assert.True(list.PerformClick());
			Assert.True(listItem.PerformClick());
		}

		/// <summary>The program as a second process, driven by <see cref="MultiplayerClient"/>.</summary>
		internal sealed class ClientProcess : IDisposable
		{
			readonly Process _process;
			readonly BlockingCollection<string> _steps = new();
			readonly ConcurrentQueue<string> _log = new();

			public ClientProcess(int hostPort, bool direct, bool scripted = false)
			{
				_process = new Process
				{
					StartInfo = new ProcessStartInfo("mono", $"\"{new Uri(typeof(MultiplayerClient).Assembly.CodeBase!).LocalPath}\" --nosteam --mp-client {hostPort}{(direct ? " direct" : "")}")
					{
						WorkingDirectory = TestApp.Root,
						UseShellExecute = false,
						RedirectStandardInput = true,
						RedirectStandardOutput = true,
						RedirectStandardError = true,
					},
				};
				_process.StartInfo.EnvironmentVariables[MultiplayerClient.ScriptVariable] = scripted ? "1" : "0";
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
				_log.Enqueue(line);
				if (line.StartsWith("CLIENT "))
					_steps.Add(line.Substring(7));
			}

			string Log => string.Join("\n", _log.Skip(Math.Max(0, _log.Count - 80)));

			/// <summary>Waits for the client's next step, which must be the given one.</summary>
			public void Expect(string step)
			{
				if (!_steps.TryTake(out var reached, TimeSpan.FromSeconds(180)))
					throw new TimeoutException($"The client did not reach '{step}'. Its output:\n{Log}");
				Assert.True(reached == step, $"The client reached '{reached}' instead of '{step}'. Its output:\n{Log}");
			}

			/// <summary>Has the scripted client take the step; its answer.</summary>
			public string Do(string step)
			{
				_process.StandardInput.WriteLine(step);
				if (!_steps.TryTake(out var reached, TimeSpan.FromSeconds(180)))
					throw new TimeoutException($"The client did not answer '{step}'. Its output:\n{Log}");
				Assert.False(reached.StartsWith("failed"), $"The client failed at '{step}'. Its output:\n{Log}");
				return reached;
			}

			public void Quit()
			{
				_process.StandardInput.WriteLine("quit");
				Assert.True(_process.WaitForExit(60000), "The client did not end.");
				Assert.True(_process.ExitCode == 0, $"The client ended with {_process.ExitCode}. Its output:\n{Log}");
			}

			public void Dispose()
			{
				if (!_process.HasExited)
					_process.Kill();
				_process.Dispose();
			}
		}
	}
}
