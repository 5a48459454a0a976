/*
 * Hosts the process entry point and the application subclass. Main handles the standalone
 * command-line modes, sets up Steam and physics, builds the single GameApp instance and runs its
 * main loop. Afterwards it tears down networking, audio, caches and Steam, and can relaunch the
 * process. The constructor and the overridden factory hooks configure settings, input, text
 * markup, window, graphics, audio and the director, and OnGameBooted starts music and the startup
 * dialogs once the rules are loaded. Shared state such as the assets, the network messenger and
 * the music stream lives in static members, and per-frame work is attached as director event
 * handlers.
 */
#define STEAM

using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Garvetix.Backgrounds;
using Garvetix.Codex;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Textures;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.News;
using Garvetix.Ships;
using Garvetix.Steamworks;
using Halfling.Application;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Developer;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Input;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Network;
using Halfling.ObjectText;
using Halfling.Performance;
using Halfling.Physics2D;
using Halfling.Serialization;
using Halfling.Windows;
using Steamworks;
using Window = Halfling.Windows.Window;
using Halfling;

namespace Garvetix;

using Dialog = Halfling.Gui.Dialogs.TwoButtonDialog.DialogResponse;

internal partial class GameApp : GenericAppWithSettings
{
	/// <summary>
	/// Set this to false to hide all the debug stuff.
	/// </summary>
	public const bool IsDebugBuild = false;


	/// <summary>
	/// Assigned once in Main before ApplicationMain runs; until then it is null despite the
	/// null-forgiving initializer.
	/// </summary>
	public static GameApp Instance { get; private set; } = null!;

	/// <summary>
	/// Set by the initial Assets state, which receives this field by reference in GetInitState. It
	/// stays null while that has not happened, which is why handlers that can run early read it
	/// with null-conditional access.
	/// </summary>
	private static Data.Assets? s_assets;

	/// <summary>
	/// Null-forgiving accessor over s_assets: reading it before the initial state has set the field
	/// yields null rather than throwing.
	/// </summary>
	public static Assets Assets => s_assets!;

	/// <summary>
	/// Shortcut to the loaded rules, with the same availability as Assets.
	/// </summary>
	public static Rules Rules => Assets.Rules;

	/// <summary>
	/// Specify --no-mods on the command line to disable all mods.
	/// </summary>
	public static bool IsNoModsMode { get; } =
		Environment.GetCommandLineArgs().Contains("--no-mods") ||
		Environment.GetCommandLineArgs().Contains("--nomods");

	/// <summary>
	/// Read once at type initialization, so it cannot change during a run; CreatePlatform wraps the
	/// platform in a HeadlessPlatform when it is set.
	/// </summary>
	public static bool IsHeadlessMode { get; } = Environment.GetCommandLineArgs().Contains("--headless");

	/// <summary>
	/// Accepts both the hyphenated and the unhyphenated spelling, as the no-mods flag does.
	/// </summary>
	public static bool IsNoPlanetsMode { get; } = Environment.GetCommandLineArgs().Contains("--no-planets") ||
	                                        Environment.GetCommandLineArgs().Contains("--noplanets");


	/// <summary>
	/// Set via the command-line argument, '--devmode'.
	/// </summary>
	public static bool IsDeveloperMode { get; private set; }

	/// <summary>
	/// Evaluated on every access: it opens the LocalMachine registry and reports whether the
	/// Software\Wine key exists.
	/// </summary>
	public static bool IsRunningOnWine =>
		Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wine") != null;

	/// <summary>
	/// Always try to start the process running first
	/// as a backup, before killing the process to
	/// start it again.
	/// </summary>
	public static (string File, string Args, string ShellCwd)? FileToRunOnExit { get; set; }

	/// <summary>
	/// Throws until InitializeNetworking has created the messenger. Code that only needs to know
	/// whether networking exists should test IsNetworkingInitialized rather than catch this.
	/// </summary>
	public static NetworkMessenger Messenger
	{
		get
		{
			if (s_messenger is null)
			{
				throw new InvalidOperationException("Networking not initialized.");
			}
			return s_messenger;
		}
	}
	/// <summary>
	/// This is public because the JIT tries hard to make sure methods using Messenger don't get
	/// inmlined (even manual inlining). So rather, this should be used as a replacement for checking
	/// whether the Messenger property is null.
	/// </summary>
	public static bool IsNetworkingInitialized => s_messenger is not null;
	/// <summary>
	/// Created lazily by InitializeNetworking and shut down at the end of Main with a shutdown
	/// packet.
	/// </summary>
	private static NetworkMessenger? s_messenger;

	/// <summary>
	/// Named mutex created in Main, not initially owned; the static field keeps it referenced for
	/// the life of the process.
	/// </summary>
	private static Mutex? s_mutex = null;

	/// <summary>
	/// Looping streaming sound built over the Music stream in OnGameBooted. At the end of Main its
	/// playing instance is stopped before the sound is disposed.
	/// </summary>
	private static Sound? _musicSound;
	private static SoundInstance? _musicInstance;
	/// <summary>
	/// Created on the first use of the Music Debugger menu item and reused afterwards.
	/// </summary>
	private Music.MusicDebugger? _musicDebugger;
	/// <summary>
	/// The music generator; its parameters are refreshed every frame from the top non-dialog app
	/// state.
	/// </summary>
	public static Music.MusicStream Music { get; private set; }

	/// <summary>
	/// Notified at the end of every frame and stopped in ShowError before the error box is shown.
	/// </summary>
	private readonly FreezeDetector _fd;

	/// <summary>
	/// Time the exit confirmation dialog was opened, or null when none is open; OnExitRequested
	/// uses it to debounce repeated exit requests.
	/// </summary>
	private static DateTime? _isShowingQuitDialogSince;

	/// <summary>
	/// Order matters here. The freeze-log helper mode returns before Steam or the mutex are
	/// touched, and --datahash returns before Steam.Init and any window. Developer mode must be
	/// known before parallel deserialization is configured, and physics settings are applied before
	/// the GameApp constructor runs.
	/// </summary>
	[STAThread]
	static void Main(string[] args)
	{
		int freezeLogArgIndex = args.IndexOf("--freezelog");
		if (freezeLogArgIndex >= 0)
		{
			// A process started with --freezelog acts only as a log-writing helper and returns
			// without starting the game.
			HandleFreezeLog(args, freezeLogArgIndex);
			return;
		}

		Steam.RestartAppIfNecessary();

		s_mutex = new Mutex(initiallyOwned: false, "Garvetix");

		if (args.Contains("--datahash"))
		{
			DataHasher.GenerateDatahashFile();
			return;
		}

		IsDeveloperMode = args.Contains("--devmode");
		// Parallel deserialization is enabled only in a 64-bit process running with --devmode.
		ParallelDeserializeAttribute.EnableParallelDeserialization =
			Environment.Is64BitProcess && IsDeveloperMode;

		Steam.Init();

		InitializePhysicsSettings();

		Instance = new GameApp();

		#region Multithreading

		// The argument after --cores gives N-1 helper threads: '--cores 4' sets 3, and a value of
		// 0 or less keeps the default count.
		int cores = args.IndexOf("--cores");
		if (cores >= 0)
		{
			int n = int.Parse(args[cores + 1]);
			if (n > 0)
			{
				FastParallel.ThreadCount = n - 1;
			}
		}
		Logger.Log($"Multicore helper thread count: {FastParallel.ThreadCount}");

		#endregion

		// Blocks until the director exits; everything below is shutdown.
		Instance.ApplicationMain(args);

		// Shutdown order: networking sends its shutdown packet first, then music stops before its
		// sound is disposed, and unused texture and shader cache files are pruned before Steam
		// shuts down.
		s_messenger?.ShutdownNetworking(sendShutdownPacket: true);

		_musicInstance?.Stop();
		_musicSound?.Dispose();

		TextureCache.DeleteUnusedCacheFiles();
		ShaderCache.DeleteUnusedCacheFiles();

		Steam.Shutdown();

		// Relaunch requested by RestartApp. The new process is started first, and this process is
		// killed only if that succeeds; a failure to start is rethrown with the file name
		// attached.
		if (FileToRunOnExit is not null)
		{
			try
			{
				var restartStartInfo = new ProcessStartInfo(
					FileToRunOnExit.Value.File,
					FileToRunOnExit.Value.Args
				);
				restartStartInfo.WorkingDirectory = FileToRunOnExit.Value.ShellCwd;
				Process.Start(restartStartInfo);
			}
			catch (Exception ex)
			{
				throw new Exception(
					$"Error running program '{FileToRunOnExit.Value.File}'.",
					ex
				);
			}
			Process.GetCurrentProcess().Kill();
		}
	}

	/// <summary>
	/// Settings are read from the GameSettings section before old logs are pruned, because
	/// RemoveOldLogFiles uses Settings.KeepLogFiles, and before ApplySettings runs. The values
	/// logged just before reading are the ones in effect before the file was loaded.
	/// </summary>
	private GameApp()
	{
		AudioGroups.Init();

		Logger.Log($"Initial app state is '{Settings.InitState}'");

		Logger.Log($"Initial application settings:");
		Settings.WriteSettingsToLog("\t");
		Settings.ReadFrom(ObjectTextSerializer
			.CreateGenericSerialReader(SettingsFile.MakeAtPath("GameSettings")));

		RemoveOldLogFiles();

		Settings.ApplySettings();

		Halfling.Gui.Widget.GlobalDefaultInteractionButton = Garvetix.Input.Inputs.General.UIClick;

		#region Input

		InitializeInputOverrides();

		#endregion

		#region XML handlers

		InitializeCustomXmlHandlers();

		#endregion

		// Per-frame hooks: cursor trapping and the freeze detector heartbeat at frame end, and
		// Steam callback pumping at frame start.
		Director.FrameEnded += OnUpdateTrapCursor;

		_fd = new FreezeDetector();
		Director.FrameEnded += (_, _) => _fd.OnNotFrozen();
		Director.FrameStarting += (_, _) => Steam.RunCallbacks();
	}

	/// <summary>
	/// Reads Rules.Music and Rules.Codex, so it must run after the rules have loaded. It is async
	/// void, so everything after the awaited news check runs later, and exceptions thrown there do
	/// not reach the caller.
	/// </summary>
	public async void OnGameBooted()
	{
		// By doing this here (instead of in OnStart) we ensure the gui root is created (and can get input)
		// before the global hotkey handler.
		Director.InputStarting += OnHandleGlobalHotkeys;

		Director.DrawEnded += (_, _) => Recording.GifRecorder.Record();

		#region Audio

		// The parameters are updated once before playback starts and again at every frame end.
		// They always come from the top non-dialog state, so an open dialog does not change the
		// music.
		Music = new Music.MusicStream(
			Rules.Music.RootTrack,
			new Music.MusicParameters(),
			Rules.Music.ChannelCount,
			Rules.Music.Frequency
		);
		_musicSound = App.Audio.Sounds.Create(
			Music,
			loop: true,
			StreamingMode.Infinite,
			new StreamingSoundConfig(bufferTime: Rules.Music.BufferTime, StreamingSoundConfig.Default.BufferSegments)
		);
		Music.Parameters.Update(GetTopNonDialogState());
		Director.FrameEnded += (_, _) => Music.Parameters.Update(GetTopNonDialogState());
		_musicInstance = App.Audio.Play(_musicSound, AudioGroups.Music);

		#endregion

		DynamicConfig.DownloadDynamicConfig("https://game-host.example/rc_dynamic_config.rules");
		Multiplayer.GlobalBanMuteListManager.DownloadBanMuteLists(Paths.BanListUrl, Paths.MuteListUrl);

		// Startup dialogs are considered only while the title screen is on top. Unread news comes
		// first; otherwise a tip may be shown, but never on the first boot.
		if (Director.PeekState() is TitleScreen)
		{
			if (await NewsChecker.CheckForNews("https://game-host.example/news.rules") && Settings.ShowNewsOnStartup &&
				// Check that we're still up top since the news download is async
				Director.PeekState() is TitleScreen)
			{
				NewsDialog newsDialog;
				try
				{
					// Building the dialog from the unread articles can throw. In that case the
					// error is logged and the method returns, so no dialog is pushed.
					newsDialog = new NewsDialog(NewsChecker.Articles.Where(a => a.IsUnread));
				}
				catch (Exception ex)
				{
					Logger.Log(ex.ToString());
					return;
				}
				Director.PushState(newsDialog);
			}
			else if (Settings.ShowTipsOnStartup && !Settings.IsFirstBoot)
			{
				// A tip is offered when every tutorial in TipsRequiredTutorials has the Seen flag
				// in CodexPageStates, or when tutorials are turned off. The first unseen tip page
				// is chosen, and the title screen is checked again before the dialog is pushed.
				if (Rules.Codex.TipsRequiredTutorials.All(id => Settings.CodexPageStates
					.TryGetValue(id, out CodexPageState state) && state.HasFlag(CodexPageState.Seen)) ||
					!Settings.ShowTutorials)
				{
					CodexPageRules? tip = Rules.Codex.CodexPages.FirstOrDefault(p => p.IsTip && !p.IsSeen);
					if (tip is not null && Director.PeekState() is TitleScreen)
					{
						Director.PushState(new TipsDialog(tip));
					}
				}
			}
		}

		// Reached only after the awaited news check completes, so the first-boot flag is still set
		// while that check is pending.
		Settings.IsFirstBoot = false;
	}

	/// <summary>
	/// Stamps the game version first so it is saved too. Then it clears the whole settings file and
	/// rewrites both sections, game settings and then input bindings, before the base class
	/// persists the file.
	/// </summary>
	public override void SaveSettings()
	{
		Settings.LastGameVersion = "0.25.2";

		SettingsFile.Clear();
		Settings.WriteTo(ObjectTextSerializer
			.CreateGenericSerialWriter(SettingsFile.MakeAtPath("GameSettings")));
		Garvetix.Input.Inputs.WriteTo(ObjectTextSerializer
			.CreateGenericSerialWriter(SettingsFile.MakeAtPath("InputSettings")));

		base.SaveSettings();
	}

	/// <summary>
	/// Creates the messenger once and returns the same instance on later calls. If the configured
	/// port is taken, it retries with port 0 so the system picks a port. Any other socket error
	/// while IPv6 is allowed retries without IPv6, and any remaining socket error propagates. A
	/// busy port on a machine where IPv6 fails therefore takes three attempts.
	/// </summary>
	public static NetworkMessenger InitializeNetworking()
	{
		// When Steam is initialized, each socket is wrapped in a SteamMessagesSocket that owns the
		// IP socket; otherwise the socket is returned unchanged.
		IVirtualSocket _WrapSocket(IVirtualSocket socket)
		{
			if (Steam.IsInitialized)
			{
				socket = new SteamMessagesSocket(socket, ownsIPSocket: true);
			}
			return socket;
		}

		if (s_messenger is null)
		{
			int port = Multiplayer.MPConfig.Port;
			bool allowIpV6 = true;

			// Fall back to an automatically assigned port, or to no IPv6, if the socket can't be opened
			while (true)
			{
				try
				{
					s_messenger = new NetworkMessenger(
						app: 70435250,  // Garvetix
						port: port,
						lanBroadcastPort: Multiplayer.MPConfig.LanBroadcastPort,
						wrapSocket: _WrapSocket,
						allowIpV6: allowIpV6
					);
				}
				catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
				{
					port = 0;
					continue;
				}
				catch (SocketException) when (allowIpV6)
				{
					allowIpV6 = false;
					continue;
				}
				break;
			}

			// Incoming messages are processed at frame start and outgoing ones sent at frame end,
			// bracketing each frame's game logic.
			Director.FrameStarting += (_, _) => s_messenger.ReceiveMessages();
			Director.FrameEnded += (_, _) => s_messenger.SendMessages();

			// Add debug output
			Director.RetrievingDebugText += (_, args) => args.AppendDebugText(s_messenger.GetDebugText());
			// A connection that closes as not responding has its latency, packet loss and send and
			// receive rates written to the log.
			s_messenger.RemoteConnectionClosed += (_, args) =>
			{
				if (args.Cause == DisconnectionCause.NotResponding)
				{
					Logger.Log($"Lost connection to {args.Connection.TargetID}:");
					Logger.Log($"\tCause: {args.NotRespondingCause}");
					Logger.Log($"\tLatency: {args.Connection.Latency}");
					Logger.Log($"\tAvg Packet Loss: {args.Connection.AverageUnreliableMessageLossRate}");
					Logger.Log($"\tCur Packet Loss: {args.Connection.CurrentUnreliableMessageLossRate}");
					Logger.Log($"\tAvg Send Rate: {args.Connection.AverageBytesSentPerSecond}");
					Logger.Log($"\tCur Send Rate: {args.Connection.CurrentBytesSentPerSecond}");
					Logger.Log($"\tAvg Receive Rate: {args.Connection.AverageBytesReceivedPerSecond}");
					Logger.Log($"\tCur Receive Rate: {args.Connection.CurrentBytesReceivedPerSecond}");
				}
			};

			// Network settings are applied only once the messenger exists.
			Settings.ApplyNetworking();
		}
		return s_messenger;
	}

	public DeveloperTools CreateDevTools()
	{
		return CreateDeveloperTools();
	}

	/// <summary>
	/// Name priority: a non-empty override from settings, then the Steam persona name when Steam is
	/// initialized, then the localized default. Each source passes through the same sanitizer.
	/// </summary>
	public string GetLocalPlayerName()
	{
		if (!string.IsNullOrEmpty(Settings.PlayerNameOverride))
		{
			return TextUtils.SanitizePlayerName(Settings.PlayerNameOverride);
		}
		if (Steam.IsInitialized)
		{
			return TextUtils.SanitizePlayerName(SteamFriends.GetPersonaName());
		}
		return TextUtils.SanitizePlayerName(Strings.GetText("Multiplayer/DefaultPlayerName"));
	}

	/// <summary>
	/// Rebuilds the command line from the current arguments, skipping the executable path at index
	/// 0 and any argument equal to an entry in removeArgs. Each argument is wrapped in double
	/// quotes and followed by a space. For example, --devmode --cores 4 with removeArgs
	/// {"--devmode"} gives "--cores" "4" plus a trailing space. The relaunch itself happens in Main
	/// after the director exits.
	/// </summary>
	public static void RestartApp(params string[] removeArgs)
	{
		var newArgs = string.Empty;
		var existingArgs = Environment.GetCommandLineArgs();
		for (var counter = 1; counter < existingArgs.Length; counter++)
		{
			var existingArg = existingArgs[counter];
			if (removeArgs is null || !removeArgs.Contains(existingArg))
			{
				newArgs += "\"" + existingArgs[counter] + "\" ";
			}
		}

		// FileToRunOnExit should run the pure exe, not the self-hosted dll (on linux, self-hosted programs
		// are dll preceeded by a shell-script exe with the same name as the dll).
		string file = Path.Combine(Path.GetDirectoryName(existingArgs[0])!, Path.GetFileNameWithoutExtension(existingArgs[0]) + ".exe");
		// The current working directory is recorded so the new process starts in the same place.
		FileToRunOnExit = (file, newArgs, Directory.GetCurrentDirectory());
		Director.Exit();
	}

	public static async void UserExit()
	{
		Director.Exit();
	}


	/// <summary>
	/// Accepts three forms. With a process id and a path after --freezelog, that process's log is
	/// written to the anonymous pipe named by the path. With only a path, another running game
	/// process is looked up and its log is written to that file. With nothing after the flag, an
	/// error is printed. AttachConsole(-1) attaches to the parent process's console, so these
	/// messages reach the terminal that started it.
	/// </summary>
	private static void HandleFreezeLog(string[] args, int freezeLogIndex)
	{
		AttachConsole(-1);
		
		if (args.Length > freezeLogIndex + 2)
		{
			string pid = args[freezeLogIndex + 1];
			string path = args[freezeLogIndex + 2];
			FreezeDetector.WriteFreezeLogToAnonPipe(int.Parse(pid), path);
		}
		else if (args.Length > freezeLogIndex + 1)
		{
			// A process id that cannot be found is mapped to -1 and reported on the console.
			int id = FreezeDetector.GetOtherGarvetixProcessID() ?? -1;
			if (id == -1)
			{
				Console.WriteLine("Unable to find running Garvetix.exe process.");
				return;
			}
			string path = args[freezeLogIndex + 1];
			FreezeDetector.WriteFreezeLogToFile(id, path);
		}
		else
		{
			Console.WriteLine("Insufficient arguments specified.");
		}
	}


	[DllImport("kernel32.dll")]
	private static extern bool AttachConsole(int dwProcessId);

	/// <summary>
	/// If Data is not in the working directory, the working directory moves one level up and is
	/// checked once more; failing there throws. Only the parent of the save root is created, so an
	/// older save root can still be moved into place when the new root does not exist yet. The
	/// saved-ships folder is seeded from the initial ships only when it is first created, so later
	/// deletions by the user are not undone.
	/// </summary>
	protected override void SetupDirectories()
	{
		// The initial directory is wherever Garvetix.exe is running, so base all
		// initial directories on that directory
		if (!Directory.Exists(Paths.DataFolder))
		{
			Environment.CurrentDirectory = new AbsolutePath("..");
			if (!Directory.Exists(Paths.DataFolder))
			{
				throw new Exception("Unable to find Data directory in either the current directory or the above directory.");
			}
		}

		Directory.CreateDirectory(Paths.RootSavePath.Directory);

		foreach (AbsolutePath oldDir in Paths.OldRootSavePaths)
		{
			if (oldDir != Paths.RootSavePath)
			{
				AttemptDirectoryMove(oldDir, Paths.RootSavePath);
			}
		}

		if (!Directory.Exists(Paths.SavedShipsFolder))
		{
			Directory.CreateDirectory(Paths.SavedShipsFolder);
			foreach (string file in Directory.GetFiles(Paths.InitSavedShipsFolder))
			{
				AbsolutePath sourcePath = new AbsolutePath(file);
				AbsolutePath dest = Paths.SavedShipsFolder / sourcePath.Filename;
				File.Copy(sourcePath, dest);
			}
		}
	}

	/// <summary>
	/// Moves only when the old folder exists and the new one does not, so data already at the
	/// destination is never merged or overwritten. Errors are logged and otherwise ignored.
	/// </summary>
	private static void AttemptDirectoryMove(AbsolutePath oldDir, AbsolutePath newDir)
	{
		try
		{
			if (Directory.Exists(oldDir) && !Directory.Exists(newDir))
			{
				Directory.Move(oldDir, newDir);
			}
		}
		catch (Exception ex)
		{
			Logger.LogError($"Error while attempting to move '{oldDir}' to '{newDir}': " + ex.Message);
		}
	}

	/// <summary>
	/// The file name embeds the start time as 'log yyyy-MM-dd HH_mm_ss.txt'. It uses underscores
	/// because Windows file names cannot contain colons, and names sort chronologically.
	/// </summary>
	protected override string GetLogFilePath() => Paths.LogsFolder / $"log {DateTime.Now:yyyy-MM-dd HH_mm_ss}.txt";

	/// <summary>
	/// Migrates the settings file from its old location once: the move happens only if the old file
	/// exists and the new one does not.
	/// </summary>
	protected override string GetSettingsFilePath()
	{
		// Move the settings file up a level to the root save folder
		if (File.Exists(Paths.OldSettingsFile) && !File.Exists(Paths.SettingsFile))
		{
			File.Move(Paths.OldSettingsFile, Paths.SettingsFile);
		}
		return Paths.SettingsFile;
	}

	/// <summary>
	/// Deletes the legacy single log in the save root, then keeps only the newest KeepLogFiles .txt
	/// files in the logs folder. Every error is swallowed so startup continues.
	/// </summary>
	private static void RemoveOldLogFiles()
	{
		try
		{
			// Delete the old log stored in the save game directory
			if (File.Exists(Paths.RootSavePath / "log.txt"))
			{
				File.Delete(Paths.RootSavePath / "log.txt");
			}


			RemoveOldFiles(
				Paths.LogsFolder,
				".txt",
				Settings.KeepLogFiles
			);


		}
		catch { }
	}

	/// <summary>
	/// Called from Main before the GameApp instance is created, so these engine settings are in
	/// place before anything else is built.
	/// </summary>
	private static void InitializePhysicsSettings()
	{
		Halfling.Physics2D.Settings.LinearSleepTolerance = 0.01f;
		Halfling.Physics2D.Settings.AngularSleepTolerance = Angle.FromDegrees(2);
		Halfling.Physics2D.Settings.VelocityIterations = 2;
		Halfling.Physics2D.Settings.TOIPositionIterations = 5;
		Halfling.Physics2D.Settings.MaxSubSteps = 2;
		Halfling.Physics2D.Settings.MaxTOIContacts = 8;
		Halfling.Physics2D.Settings.AABBMultiplier = 1f;
	}

	protected override string GetWindowIconFilePath() => Paths.DataFolder / "icon.ico";

	/// <summary>
	/// Sorts the matching files by last write time, newest first, and deletes every file past the
	/// first maxToKeep, calling onFileDeleted after each deletion. For example, 12 files with
	/// maxToKeep 10 lose the two oldest, and maxToKeep 0 deletes all of them. Any error stops the
	/// loop and is logged, leaving the remaining files in place.
	/// </summary>
	public static void RemoveOldFiles(string folder, string extension, int maxToKeep, Action<string>? onFileDeleted = null)
	{
		try {
			var files = new List<string>(Directory.GetFiles(folder, "*" + extension));
			// file2 is compared to file1 to reverse the natural order, which puts the newest file
			// at index 0.
			files.Sort((file1, file2) => File.GetLastWriteTime(file2).CompareTo(File.GetLastWriteTime(file1)));

			for (int i = maxToKeep; i < files.Count; i++)
			{
				File.Delete(files[i]);
				onFileDeleted?.Invoke(files[i]);
			}
		}
		catch (Exception ex) 
		{
			Logger.LogError(ex.ToString());
		}
	}

	/// <summary>
	/// Replaces three mouse buttons with combinations. MouseDrag is Any of the middle button, or
	/// All of the right button and EmulateRightClick. MouseClickDrag is Any of two groups: the
	/// right button together with a None group over the middle button, or the left button together
	/// with EmulateRightClick. MouseClick is All of the left button and a None group over
	/// EmulateRightClick.
	/// </summary>
	private static void InitializeInputOverrides()
	{
		App.Input.OverrideButton(
			InputButtonID.MouseDrag,
			new MultiInputButton(App.Input, ButtonCombineMode.Any, new IInputButton[]
			{
				App.Input.Mouse.MiddleButton,
				new MultiInputButton(App.Input, ButtonCombineMode.All, new IInputButton[]
				{
					App.Input.Mouse.RightButton,
					Garvetix.Input.Inputs.General.EmulateRightClick
				})
			})
		);

		App.Input.OverrideButton(
			InputButtonID.MouseClickDrag,
			new MultiInputButton(App.Input, ButtonCombineMode.Any, new IInputButton[]
			{
				new MultiInputButton(App.Input, ButtonCombineMode.All, new IInputButton[]
				{
					App.Input.Mouse.RightButton,
					new MultiInputButton(App.Input, ButtonCombineMode.None, new IInputButton[]
					{
						App.Input.Mouse.MiddleButton
					})
				}),
				new MultiInputButton(App.Input, ButtonCombineMode.All, new IInputButton[]
				{
					App.Input.Mouse.LeftButton,
					Garvetix.Input.Inputs.General.EmulateRightClick
				})
			})
		);

		App.Input.OverrideButton(
			InputButtonID.MouseClick,
			new MultiInputButton(App.Input, ButtonCombineMode.All, new IInputButton[]
			{
				App.Input.Mouse.LeftButton,
				new MultiInputButton(App.Input, ButtonCombineMode.None, new IInputButton[]
				{
					Garvetix.Input.Inputs.General.EmulateRightClick
				})
			})
		);
	}

	/// <summary>
	/// Registers named tags for the text builder's markup; each handler returns the text that
	/// replaces its element. The color tags read their inner XML and return it wrapped in a color
	/// from WidgetRules or from the current team colors in settings. The money and fame tags also
	/// prepend a colored icon image.
	/// </summary>
	private static void InitializeCustomXmlHandlers()
	{
		// <string id='...'/> is replaced by the localized text for that id; a missing id attribute
		// throws XmlException.
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["string"] = reader =>
		{
			string? textID = reader.GetAttribute("id");
			if (textID is null)
			{
				throw new XmlException("Text formatting <string> elements must have an 'id' attribute.");
			}
			return Strings.GetText(textID);
		};

		// Inserts the localized name of the platform's command/control key, looked up under
		// Inputs/KeyNames.
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["PlatformCmdCtrl"] = reader =>
		{
			ViKey key = App.Keyboard.GetPlatformCmdCtrlKey();
			return Strings.GetText("Inputs/KeyNames/" + key.ToString());
		};

		// The id must have exactly two dot-separated parts, 'Group.Name', or the handler throws.
		// Four groups map Name to a part trigger, toggle, targeter or targeter-cancel hotkey by
		// ID. Any other group is resolved by reflection as a nested type of Inputs that holds a
		// static field called Name.
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["btn"] = reader =>
		{
			string? text = reader.GetAttribute("id");
			if (text is null)
			{
				throw new XmlException("Text formatting <btn> elements must have an 'id' attribute.");
			}
			string[] parts = text.Split('.');
			if (parts.Length != 2)
			{
				throw new Exception($"Expected button ID '{text}' to be in 2 parts.");
			}

			Garvetix.Input.CustomInput button;

			switch (parts[0])
			{
			case "PartTriggers":
				button = Garvetix.Input.Inputs.GetPartTriggerHotkey(new ID<Game.PartTriggerGuiRules>(parts[1]));
				break;
			case "PartToggles":
				button = Garvetix.Input.Inputs.GetPartToggleHotkey(new ID<Game.PartToggleChoice>(parts[1]));
				break;
			case "PartTargeters":
				button = Garvetix.Input.Inputs.GetPartTargeterHotkey(new ID<Game.PartTargeterGuiRules>(parts[1]));
				break;
			case "PartTargetCancelers":
				button = Garvetix.Input.Inputs.GetPartTargeterCancelHotkey(new ID<Game.PartTargeterGuiRules>(parts[1]));
				break;
			// Both the nested type and the field must exist. The null-forgiving lookups turn a
			// missing one into a NullReferenceException rather than a readable message.
			default:
				// Get the class type
				Type classType = typeof(Garvetix.Input.Inputs).GetNestedType(parts[0])!;
				// Get the field
				System.Reflection.FieldInfo field = classType.GetField(parts[1])!;
				// Get the value (null indicates a static field)
				button = (Garvetix.Input.CustomInput)field.GetValue(null)!;
				break;
			}

			// A missing xml attribute counts as true and wraps the button in white tags. Any other
			// value must parse as a bool or bool.Parse throws, and 'false' returns the plain text.
			if (reader.GetAttribute("xml") is null || bool.Parse(reader.GetAttribute("xml")!))
			{
				return $"<white>{button}</white>";
			}
			else
			{
				return $"{button}";
			}
		};


		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["good"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return WidgetRules.Instance.GoodTextColor.FormatWithXml(inner);
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["bad"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return WidgetRules.Instance.BadTextColor.FormatWithXml(inner);
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["regular"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return WidgetRules.Instance.Label.TextRenderer.Color.FormatWithXml(inner);
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["money_color"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return WidgetRules.Instance.MoneyTextColor.FormatWithXml(inner);
		};
		// 'money' prepends the money icon, 'add_money' and 'refund_money' also add a leading plus
		// sign, and 'ins_money' uses the insufficient-money color.
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["money"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return WidgetRules.Instance.MoneyTextColor.FormatWithXml($"<img name='money' colored='true'/>{inner}");
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["add_money"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return WidgetRules.Instance.MoneyTextColor.FormatWithXml($"+<img name='money' colored='true'/>{inner}");
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["ins_money"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return WidgetRules.Instance.InsufficientMoneyTextColor.FormatWithXml($"<img name='money' colored='true'/>{inner}");
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["refund_money"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml($"+<img name='money' colored='true'/>{inner}");
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["fame_color"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return WidgetRules.Instance.FameTextColor.FormatWithXml(inner);
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["fame"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return WidgetRules.Instance.FameTextColor.FormatWithXml($"<img name='fame' colored='true'/>{inner}");
		};

		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["ins_fame"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return WidgetRules.Instance.InsufficientFameTextColor.FormatWithXml($"<img name='fame' colored='true'/>{inner}");
		};

		// Uses the build date, so the year is fixed for a given build.
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["copyright_year"] = reader =>
		{
			return BuildInfo.BuildDate.Year.ToString();
		};

		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["player"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return Settings.GetCurrentPlayerColor().FormatWithXml(inner);
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["enemy"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return Settings.GetCurrentEnemyColor().FormatWithXml(inner);
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["ally"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return Settings.GetCurrentAllyColor().FormatWithXml(inner);
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["neutral"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return Settings.GetCurrentNeutralColor().FormatWithXml(inner);
		};

		// The _bright variants brighten the same team color before applying it.
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["owned_bright"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return Settings.GetCurrentPlayerColor().Brighten().FormatWithXml(inner);
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["enemy_bright"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return Settings.GetCurrentEnemyColor().Brighten().FormatWithXml(inner);
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["ally_bright"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return Settings.GetCurrentAllyColor().Brighten().FormatWithXml(inner);
		};
		Halfling.Graphics.Text.TextBuilder.CustomXmlHandlers["neutral_bright"] = reader =>
		{
			string inner = reader.ReadInnerXml();
			return Settings.GetCurrentNeutralColor().Brighten().FormatWithXml(inner);
		};
	}

	/// <summary>
	/// Runs at input start each frame. The fullscreen toggle goes from windowed to borderless or
	/// exclusive fullscreen, depending on PreferBorderlessWindowToggle, and from either of those
	/// back to windowed; other modes are left alone. Screenshot and GIF capture are skipped while
	/// the save-media dialog is shown or a zero-button dialog is on top. Feedback does not open
	/// over itself, the Assets state, a zero-button dialog or the input customization dialog.
	/// </summary>
	private static void OnHandleGlobalHotkeys(object? sender, EventArgs e)
	{
		// Toggle fullscreen
		if (Garvetix.Input.Inputs.General.ToggleFullscreen.WasPressed)
		{
			switch (App.Window.WindowMode)
			{
				case WindowMode.Windowed:
					App.Window.WindowMode = Settings.PreferBorderlessWindowToggle
						? WindowMode.Borderless
						: WindowMode.Fullscreen;
					break;
				case WindowMode.Fullscreen:
				case WindowMode.Borderless:
					App.Window.WindowMode = WindowMode.Windowed;
					break;
			}
		}
		if (Garvetix.Input.Inputs.General.TakeScreenshot.WasPressed && !SaveMediaDialog.IsDisplayed &&
		    Director.PeekState() is not Halfling.Gui.Dialogs.ZeroButtonDialog /* Only if the dialog isn't open */)
		{
			TakeScreenshot();
		}
		if (Garvetix.Input.Inputs.General.CaptureGif.WasPressed && !SaveMediaDialog.IsDisplayed &&
		    Director.PeekState() is not Halfling.Gui.Dialogs.ZeroButtonDialog /* Only if the dialog isn't open */)
		{
			// Only a non-empty recording opens the save dialog.
			var frames = Garvetix.Recording.GifRecorder.GetRecordedFrames(true);
			if (frames.Length > 0)
			{
				SaveMediaDialog.SaveGif(frames, Settings.GifRecorderFramerate);
			}
		}
		if (Garvetix.Input.Inputs.General.SubmitFeedback.WasPressed)
		{
			var state = Director.PeekState();
			if (state is not FeedbackDialog && state is not Data.Assets && state is not Halfling.Gui.Dialogs.ZeroButtonDialog &&
			    state is not Gui.SettingsConfig.CustomizeInputDialog)
			{
				Director.PushState(new FeedbackDialog());
			}
		}
		if (Garvetix.Input.Inputs.General.RestartApp.WasPressed)
		{
			// With no arguments to remove, the relaunch keeps the same command line.
			RestartApp();
		}
	}

	/// <summary>
	/// Traps the cursor only when LockCursor is set, at least one state exists and the top state is
	/// not the Assets state. In every other case the cursor is released, and since this runs each
	/// frame it follows state changes.
	/// </summary>
	private static void OnUpdateTrapCursor(object? sender, EventArgs e)
	{
		if (Settings.LockCursor && Director.StateCount > 0 && Director.PeekState() is not Data.Assets)
		{
			App.Input.Mouse.Trap();
		}
		else
		{
			App.Input.Mouse.Untrap();
		}
	}

	/// <summary>
	/// async void: the screenshot is taken at the end of the current frame, passed to the save
	/// dialog, and disposed when the using block ends.
	/// </summary>
	private static async void TakeScreenshot()
	{
		using (TextureData screenshot = await App.Graphics.GetEndOfFrameScreenShot())
		{
			SaveMediaDialog.SaveImage(screenshot);
		}
	}

	/// <summary>
	/// Uses the argument after --caption when present, otherwise the game name. Developer mode
	/// appends the process id, for example 'Garvetix (DEVELOPER MODE, PID:1234)'.
	/// </summary>
	protected override string GetWindowCaption()
	{
		string[] args = Environment.GetCommandLineArgs();

		int i = args.IndexOf("--caption");
		string text;
		if (i >= 0)
		{
			text = args[i + 1];
		}
		else
		{
			text = "Garvetix";
		}

		if (IsDeveloperMode)
		{
			return $"{text} (DEVELOPER MODE, PID:{Process.GetCurrentProcess().Id})";
		}

		return text;
	}

	protected override bool GetWindowIgnoreDisplayDpi() => true;

	/// <summary>
	/// Graphics debugging is on if the base class enables it or --gfx-debug is passed.
	/// </summary>
	protected override bool GetWindowGfxDebug() => base.GetWindowGfxDebug() || Environment
		.GetCommandLineArgs().Contains("--gfx-debug");

	/// <summary>
	/// The argument after --featurelvl replaces the base class's feature level string.
	/// </summary>
	protected override string GetWindowFeatureLevel()
	{
		string[] args = Environment.GetCommandLineArgs();

		int i = args.IndexOf("--featurelvl");
		if (i >= 0)
		{
			return args[i + 1];
		}

		return base.GetWindowFeatureLevel();
	}

	/// <summary>
	/// Passes s_assets by reference so the initial state can assign it.
	/// </summary>
	protected override IAppState GetInitState() => new Assets(ref s_assets);

	/// <summary>
	/// Developer tools are not created automatically; CreateDevTools exposes the factory to callers
	/// that want them.
	/// </summary>
	protected override bool ShouldCreateDeveloperTools() => false;

	/// <summary>
	/// Adds the game's and the atlas tools' debug menus. When the shell registers variables, it
	/// also exposes this app, the rules and the assets as gameapp, rules and assets, reading them
	/// at that moment.
	/// </summary>
	protected override DeveloperTools CreateDeveloperTools()
	{
		DeveloperTools dt = base.CreateDeveloperTools();
		dt.AddDebugMenus(OnDebugMenus);
		dt.AddDebugMenus(Ships.Rendering.AtlasTools.OnDebugMenus);

		dt.OnRegisterShellVariables += _ =>
		{
			dt.SetScriptVariable("gameapp", this);
			dt.SetScriptVariable("rules", Rules);
			dt.SetScriptVariable("assets", Assets);
		};
		return dt;
	}

	/// <summary>
	/// Builds the developer menus each time they are drawn. A menu item returns true on the frame
	/// it is clicked, and a toggle item returns its current state. The initial-state radio group
	/// saves settings only when a different state is picked, and a language is loaded only when a
	/// non-active one is picked.
	/// </summary>
	private void OnDebugMenus(QuickGui gui)
	{
		using (gui.MenuCategory("Garvetix"))
		{
			var path = Paths.SavedGamesFolder / "test.savedgame";
			if (gui.MenuItem("Load Test Game",
				    // Disable the widget if the savegame doesn't exist
				    File.Exists(path) ? null : QuickWidgetModifiers.InputDisabled))
			{
				// Replaces the whole state stack with the loaded test save.
				Director.SetState(Game.GameRoot.Load(path, SPManager.Create, true));
			}

			using (gui.MenuSubCategory("Initial State"))
			{
				foreach (InitialState state in Enum.GetValues(typeof(InitialState)))
				{
					if (gui.MenuToggleItem(Halfling.Gui.ToggleButton.Style.RadioButton, state.ToString(), Settings.InitState == state)
						&& Settings.InitState != state)
					{
						Settings.InitState = state;
						SaveSettings();
					}
				}
			}

			if (gui.MenuItem("Load save from .rec"))
			{
				LoadSaveFromRec();
			}
			if (gui.MenuItem("Edit Rules"))
			{
				App.Dev.OpenEditorWindow(Rules);
			}

			// The auto-load option is shown only while recording is enabled; its stored value is
			// kept while hidden.
			Settings.DevModeSPRecording = gui.MenuToggleItem(Halfling.Gui.ToggleButton.Style.CheckBox, "Record Single-Player", Settings.DevModeSPRecording);
			if (Settings.DevModeSPRecording)
			{
				Settings.DevModeSPRecordingAutoLoad = gui.MenuToggleItem(Halfling.Gui.ToggleButton.Style.CheckBox, "Auto-Load After Save", Settings.DevModeSPRecordingAutoLoad);
			}

			if (gui.MenuItem("Save Settings"))
			{
				SaveSettings();
			}
		}

		using (gui.MenuCategory("Editors"))
		{
			if (gui.MenuItem("Texture Generator"))
			{
				Director.PushState(TextureGeneratorEditor.Instance);
			}
			if (gui.MenuItem("Planet Generator"))
			{
				Director.PushState(Editors.PlanetGeneratorEditor.Instance);
			}
			if (gui.MenuItem("Background"))
			{
				Director.PushState(BackgroundEditor.Instance);
			}
			if (gui.MenuItem("Particle Effect"))
			{
				Director.PushState(Editors.ParticleEffectEditor.Instance);
			}
		}

		using (gui.MenuCategory("Language"))
		{
			if (gui.MenuItem("Reload Current"))
			{
				Strings.Reload();
			}
			gui.MenuSeparator();

			foreach (LanguageInfo language in Strings.GetAvailableLanguages())
			{
				bool isActive = (language == Strings.CurrentLanguage);
				if (gui.MenuToggleItem(Halfling.Gui.ToggleButton.Style.RadioButton, $"{language.Name} ({language.ID})", isActive)
					&& !isActive)
				{
					Strings.LoadLanguage(language);
				}
			}
		}

		using (gui.MenuCategory("Music"))
		{
			if (gui.MenuItem("Music Debugger"))
			{
				// The debugger is created and added to the dev tools once; later clicks just
				// reactivate it.
				if (_musicDebugger is null)
				{
					_musicDebugger = new Music.MusicDebugger(Music);
					App.Dev.AddChild(_musicDebugger);
				}
				_musicDebugger.SelfActive = true;
			}
			// Writes the music file track's current debug reading position to the log.
			if (gui.MenuItem("Log Music Stuck Bug"))
			{
				Logger.Log("Logging music stuck bug info...");
				Logger.Log($"File path: {Garvetix.Music.MusicFileTrack.DebugReadingPath}");
				Logger.Log($"Start sample: {Garvetix.Music.MusicFileTrack.DebugReadingStartSample}");
				Logger.Log($"Sample Count: {Garvetix.Music.MusicFileTrack.DebugReadingSampleCount}");
			}
		}
	}

	/// <summary>
	/// Lets the user pick a .rec file, reads its GameInit and starts a new single-player game from
	/// it on top of the title screen. Any error while reading or starting is shown in a one-button
	/// dialog.
	/// </summary>
	private static void LoadSaveFromRec()
	{
		var select = new System.Windows.Forms.OpenFileDialog
		{
			Filter = "Recording files (*.rec)|*.rec",
			RestoreDirectory = true
		};

		if (select.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		{
			try
			{
				string path = select.FileName;
				using (var stream = File.OpenRead(path))
				using (var reader = new System.IO.BinaryReader(stream))
				{
					// The recording starts with a version string and the gameplay mods it was made
					// with, followed by the serialized GameInit.
					reader.ReadString(); // Skip version info
					App.BinarySerializer.Read<HashSet<Multiplayer.ModData>>(reader); // Skip the mods
					var init = App.BinarySerializer.Read<GameInit>(reader);
					// States are popped until the title screen is on top, so the new game replaces
					// whatever was running.
					while (Director.PeekState() is not TitleScreen)
					{
						Director.PopState();
					}
					var game = init.CreateGame(SPManager.Create);
					Director.PushState(game);
				}
			}
			catch (Exception ex)
			{
				Halfling.Gui.Dialogs.OneButtonDialog.Show(ex.Message, null);
			}
		}
	}

	private static void GenerateFleetTierRemapTable()
	{
		List<List<int>> _GenerateRemapsForTier(int tier)
		{
			List<List<int>> ret = new List<List<int>>();

			bool _IsBetterThanPreviousTiers(List<int> tiers)
			{
				foreach (List<int> prevTiers in ret)
				{
					if (!_IsBetterThan(tiers, prevTiers))
					{
						return false;
					}
				}
				return true;
			}


			int maxValueAvailableForRest = _GetFleetValue(tier, 1);

			// Try all combinations of tiers below this one, starting from the highest.
			for (int fleetTier = tier - 1; fleetTier >= 1; fleetTier--)
			{
				int shipCountOfTier = _GetMaxShipsUnderValue(fleetTier, maxValueAvailableForRest);
				if (shipCountOfTier > 0)
				{
					int remainingValue = maxValueAvailableForRest - _GetFleetValue(fleetTier, shipCountOfTier)
						+ Rules.CareerMode.Gui.TierValueCombineOverhead;
					for (int firstFleetTier = fleetTier - 1; firstFleetTier >= 1; firstFleetTier--)
					{
						int shipCountOfFirstTier = _GetMaxShipsUnderValue(firstFleetTier, remainingValue);

						if (shipCountOfTier + shipCountOfFirstTier >= 2
							&& shipCountOfFirstTier >= shipCountOfTier
							&& shipCountOfTier + shipCountOfFirstTier <= 12
							)
						{
							List<int> fleetTiers = new List<int>();
							for (int i = 0; i < shipCountOfTier; i++)
							{
								fleetTiers.Add(fleetTier);
							}
							for (int j = 0; j < shipCountOfFirstTier; j++)
							{
								fleetTiers.Add(firstFleetTier);
							}

							if (_IsBetterThanPreviousTiers(fleetTiers))
							{
								ret.Add(fleetTiers);
							}
						}
					}

					// Also create a remap based only on the fleet tier
					{
						if (shipCountOfTier >= 2 && shipCountOfTier <= 12)
						{
							List<int> fleetTiers = new List<int>();
							for (int i = 0; i < shipCountOfTier; i++)
							{
								fleetTiers.Add(fleetTier);
							}

							if (_IsBetterThanPreviousTiers(fleetTiers))
							{
								ret.Add(fleetTiers);
							}
						}
					}
				}
			}
			return ret;
		}

		int _GetFleetValue(int shipTier, int shipCount)
		{
			int tierMax = Rules.CareerMode.Gui.TierValueMaximums[shipTier - 1];
			int combineOverhead = Rules.CareerMode.Gui.TierValueCombineOverhead;
			return (tierMax - combineOverhead) * shipCount + combineOverhead;
		}

		int _GetMaxShipsUnderValue(int shipTier, int maxValue)
		{
			// Request the combined fleet value
			// for an increasing number of ships
			for (int shipCount = 1; ; shipCount++)
			{
				// If this count of tiered ships is too valuable, return the count minus 1
				if (_GetFleetValue(shipTier, shipCount) > maxValue)
				{
					return shipCount - 1;
				}
			}
		}

		bool _IsBetterThan(List<int> tiers, List<int> prevTiers)
		{
			if (tiers.Count > prevTiers.Count)
			{
				return true;
			}
			for (int i = 0; i < tiers.Count; i++)
			{
				if (tiers[i] > prevTiers[i])
				{
					return true;
				}
			}
			return false;
		}


		var sb = new StringBuilder();

		sb.AppendLine("FleetTierRemapTable");
		sb.AppendLine("[");

		for (int tier = 1; tier <= Rules.CareerMode.Gui.TierValueMaximums.Length; tier++)
		{
			var remaps = _GenerateRemapsForTier(tier);
			if (remaps.Count > 0)
			{
				sb.AppendLine("\t{");
				sb.AppendLine($"\t\tOriginalTier = {tier}");
				sb.AppendLine($"\t\tNewTiers");
				sb.AppendLine("\t\t[");
				for (int i = 0; i < remaps.Count; i++)
				{
					sb.Append("\t\t\t[");
					var remap = remaps[i];
					for (int j = 0; j < remap.Count; j++)
					{
						if (j > 0)
						{
							sb.Append(", ");
						}
						sb.Append(remap[j]);
					}
					sb.AppendLine("]");
				}
				sb.AppendLine("\t\t]");
				sb.AppendLine("\t}");
			}
		}

		sb.AppendLine("]");

		File.WriteAllText(Paths.DataFolder / "Modes/Career/fleet_tier_remap_table.rules", sb.ToString());

		Halfling.Gui.Dialogs.OneButtonDialog.Show("Saved fleet_tier_remap_table.rules");
	}

	/// <summary>
	/// With --headless, the base platform is wrapped in a HeadlessPlatform.
	/// </summary>
	protected override Platform CreatePlatform()
	{
		var platform = base.CreatePlatform();
		if (IsHeadlessMode)
		{
			platform = new HeadlessPlatform(platform);
		}
		return platform;
	}

	/// <summary>
	/// Sets a minimum window size of 1024x720 and reapplies DPI scaling on resize or mode change.
	/// Minimizing is handled like deactivation and restoring like activation, so focus-based muting
	/// also covers those cases.
	/// </summary>
	protected override Window CreateWindow()
	{
		var window = base.CreateWindow();
		window.MinWholeWindowSize = new IntVector2(1024, 720);
		window.ResizedOrModeChanged += OnWindowResized;
		window.Deactivated += OnWindowDeactivated;
		window.Activated += OnWindowActivated;
		window.Minimized += OnWindowDeactivated;
		window.Restored += OnWindowActivated;
		return window;
	}

	/// <summary>
	/// Textures load through TextureCache and shaders through ShaderCache, the same caches whose
	/// unused files are pruned at the end of Main.
	/// </summary>
	protected override Halfling.Graphics.GraphicsManager CreateGraphicsManager()
	{
		var gm = base.CreateGraphicsManager();
		gm.Textures.CustomTextureLoader = TextureCache.LoadTexture;
		gm.Shaders.ShaderCache = ShaderCache.Instance;

		Logger.Log("Max Texture Size: " + gm.Capabilities.MaxTextureSize);

		return gm;
	}

	/// <summary>
	/// Falls back to a NullAudioManager when --no-audio is given or the platform's audio manager
	/// cannot be created, so the game still runs without sound. A creation failure is also logged
	/// and passed to the error reporter.
	/// </summary>
	protected override AudioManager CreateAudioManager()
	{
		if (Environment.GetCommandLineArgs().Contains("--no-audio"))
		{
			Logger.Log("Not using audio as specified on the command-line.");
			return new NullAudioManager();
		}

		try
		{
			var manager = App.Platform.CreateAudioManager();
			Logger.Log("Created audio manager.");
			return manager;
		}
		catch (Exception ex)
		{
			Logger.LogError("Error creating AudioManager: " + ex);
			ErrorReporter.OnException(ex);
			return new NullAudioManager();
		}
	}

	/// <summary>
	/// Hooks the exit confirmation and the post-shader pass onto the director as it is created.
	/// </summary>
	protected override Director CreateDirector()
	{
		var director = base.CreateDirector();
		director.ExitRequested += OnExitRequested;
		director.DrawEnded += OnDrawPostShader;
		return director;
	}

	private RenderTarget? _postShaderSource;

	/// <summary>
	/// Runs the post shader chosen in the settings over the finished frame: the frame is copied
	/// aside and drawn back over the whole screen through the shader's material. A choice with no
	/// material, or no rules yet while loading, leaves the frame as it is.
	/// </summary>
	private void OnDrawPostShader(object? sender, EventArgs args)
	{
		var postShaders = s_assets?.Rules?.PostShaders;
		if (postShaders is null || Settings.PostShaderIndex < 0 || Settings.PostShaderIndex >= postShaders.Length)
			return;
		var material = postShaders[Settings.PostShaderIndex].Material;
		if (material is null)
			return;

		var gfx = App.Graphics;
		// The copy target is created or resized to match the viewport before copying, so the
		// full-screen quad samples exactly what was drawn.
		gfx.UpdateOrCreateFullViewportRenderTarget(ref _postShaderSource);
		gfx.CopyBackBufferTo(_postShaderSource!, new IntRect(IntVector2.Zero, gfx.CurrentViewportSize), IntVector2.Zero);
		gfx.SetToMaterial(material);
		gfx.Texture = _postShaderSource;
		gfx.Draw(new Quad(new Rect(Vector2.Zero, gfx.CurrentViewportSize)));
	}

	/// <summary>
	/// Each loop updates the gui mode before the game mode.
	/// </summary>
	protected override GameLoopOrder GetDirectorGameLoopOrder() => GameLoopOrder.GuiModeThenGameMode;

	/// <summary>
	/// The log folder is created before the base class opens the log, then build and mode details
	/// are logged. Steam's status can be reported here because Steam.Init ran earlier in Main.
	/// </summary>
	protected override void SetupLogging()
	{
		// Make sure the log folder exists before the logger tries to read/write any files.
		Directory.CreateDirectory(Paths.LogsFolder);

		base.SetupLogging();
		Logger.Log("Garvetix version 0.25.2 build 0.25.2_steam");
		Logger.Log($"Build Date: {BuildInfo.BuildDate}");
		Logger.Log($"Build Commit: {BuildInfo.GitCommitHash}");
		if (IsNoModsMode)
		{
			Logger.Log("Running in --no-mods mode. All mods have been disabled.");
		}
		if (IsDeveloperMode)
		{
			Logger.Log("Developer mode enabled.");
		}
		if (Steam.IsInitialized)
		{
			Logger.Log("Steam API successfully initialized.");
		}
		else
		{
			Logger.Log("Failed to initialize Steam API.");
		}
	}


	/// <summary>
	/// A missing or unreadable file yields an empty OTFile, so settings fall back to their
	/// defaults. Type names from older builds are rewritten before parsing. The longer application
	/// type name is replaced before its bare prefix; otherwise it would become the new prefix
	/// followed by 'App' instead of 'GameApp'.
	/// </summary>
	protected override OTFile GetSettingsFile(FilePath path)
	{
		if (!File.Exists(path))
		{
			return new OTFile();
		}

		try
		{
			using (var sr = new StreamReader(path))
			{
				string text = sr.ReadToEnd();
				// Refresh the types in the settings file from older names
				text = text.Replace("StarWrightApp", "GameApp");
				text = text.Replace("StarWright", "Garvetix");
				text = text.Replace("Garvetix.Game.Tutorials", "Garvetix.Tutorials");
				text = text.Replace("Garvetix.ID`1", "Garvetix.Data.ID`1");
				using (var sr2 = new StringReader(text))
				{
					var otFile = new OTFile(sr2)
					{
						FilePath = new AbsolutePath(path)
					};
					return otFile;
				}
			}
		}
		catch (Exception ex)
		{
			Logger.LogError(ex.ToString());
			return new OTFile();
		}
	}

	private static void OnWindowResized(object? sender, EventArgs e)
	{
		Settings.ApplyDpiScaling();
	}

	/// <summary>
	/// Mutes by setting the master group volume to zero, only when MuteWhenUnfocused is on and the
	/// master group exists. OnWindowActivated restores the volume from settings rather than from a
	/// remembered value.
	/// </summary>
	private static void OnWindowDeactivated(object? sender, EventArgs e)
	{
		if (Settings.MuteWhenUnfocused && AudioGroups.Master != null)
		{
			AudioGroups.Master.Volume = 0.0f;
		}
	}

	private static void OnWindowActivated(object? sender, EventArgs e)
	{
		Settings.ApplyMasterVolume();
	}

	/// <summary>
	/// Before the base handler runs, every ship in every game state on the stack is handed to
	/// LostShipSaver synchronously and without disposal.
	/// </summary>
	protected override void OnUnhandledException(Exception ex)
	{
		// Save any ships that might otherwise be lost
		if (Director != null)
		{
			foreach (IAppState state in Director.States)
			{
				if (state is GameRoot root)
				{
					foreach (Ship ship in root.Sim.Ships)
					{
						LostShipSaver.OnShipPotentiallyLost(ship, disposeWhenDone: false, asynchronous: false);
					}
				}
			}
		}

		base.OnUnhandledException(ex);
	}

	/// <summary>
	/// A null App.Preferences means startup did not finish, and no error report is sent.
	/// </summary>
	protected override void OnUnhandledExceptionLogged(Exception ex)
	{
		// Don't send telemetry if the GameApp never finished initializing
		if (App.Preferences != null)
		{
			ErrorReporter.OnException(ex);
		}
	}

	/// <summary>
	/// Loads localized strings if they are not loaded yet, so the hints can be looked up; if that
	/// fails, details are left unchanged. Each hint is prepended, so when both apply the mods hint
	/// ends up first, above the GPU crash hint.
	/// </summary>
	protected override void AddExtraErrorDetails(Exception ex, ref string details)
	{
		if (!Strings.IsLoaded)
		{
			try
			{
				Strings.AfterModsApplied();
			}
			catch
			{
				// Ignore.
				return;
			}
		}

		if (ex.Message.Contains("DXGI_ERROR_DEVICE_REMOVED") && Strings.TryGetText("Errors/GpuCrash", out string gpuCrashHint))
		{
			details = gpuCrashHint + "\n\n" + details;
		}

		if ((s_assets?.HasMods ?? false) && Strings.TryGetText("Errors/HasMods", out string hasModsHint))
		{
			details = hasModsHint + "\n\n" + details;
		}
	}

	/// <summary>
	/// Stops the freeze detector before showing the error box, which also receives the log file
	/// path and whether mods are loaded.
	/// </summary>
	protected override void ShowError(Platform platform, string message, string details)
	{
		_fd.Stop();
		Gui.ErrorBox.Show(message, details, _logFilePath, s_assets?.HasMods ?? false);
	}

	/// <summary>
	/// When cycling is enabled and the menu rules are loaded, advances the main menu background
	/// index by one, wrapped to the number of backgrounds. It then installs the director's
	/// synchronization context and pumps its queue until LostShipSaver reports it is ready, letting
	/// pending ship saves finish on this thread.
	/// </summary>
	protected override void OnExiting()
	{
		// Cycle main menu when shut down
		if (Settings.CycleMainMenuBackground && Rules is not null && Rules.Menus is not null && Rules.Menus.MainMenuBackgrounds is not null)
		{
			Settings.MainMenuBackgroundIndex =
				(Settings.MainMenuBackgroundIndex + 1).Wrap(Rules.Menus.MainMenuBackgrounds.Length);
		}

		// Ensure that unhandled exceptions are transmitted to the main thread and THEN pumped (or they
		// will end up in a deadlock).
		SynchronizationContext.SetSynchronizationContext(Director.SynchronizationContext);

		// Keep processing ships until they are ALL destroyed
		while (!LostShipSaver.IsReadyToExit)
		{
			Thread.Sleep(0);
			Director.SynchronizationContext.HandleQueue();
		}
	}

	/// <summary>
	/// Unless the early return lets the exit through (when SuppressConfirmation differs from
	/// IsDeveloperMode), the request is cancelled and exit happens only through UserExit. A request
	/// within one second of opening the dialog, or while a zero-button dialog is on top, is
	/// ignored. A request after the dialog has been open longer exits at once. Otherwise the dialog
	/// is shown, and the first button confirms.
	/// </summary>
	private static async void OnExitRequested(object? sender, System.ComponentModel.CancelEventArgs e)
	{
		if (Garvetix.Input.Inputs.General.SuppressConfirmation != IsDeveloperMode)
		{
			return;
		}
		e.Cancel = true;

		string text;
		var now = DateTime.Now;
		if (_isShowingQuitDialogSince is not null && now < _isShowingQuitDialogSince + TimeSpan.FromSeconds(1) ||
			Director.PeekState() is Halfling.Gui.Dialogs.ZeroButtonDialog)
		{
			// Debounce the button to show the dialog
		}
		else
		{
			if (_isShowingQuitDialogSince is not null)
			{
				UserExit();
			}
			else
			{
				// The active game's network manager supplies the quit text when a game is running;
				// otherwise the generic confirmation text is used.
				text = GameRoot.Current?.NetManager.QuitGameText ?? Strings.GetText("TitleScreen/ConfirmExitGame");
				_isShowingQuitDialogSince = DateTime.Now;
				if ((await Halfling.Gui.Dialogs.TwoButtonDialog.Show(text)) == Dialog.Button1)
				{
					UserExit();
				}
				// Cleared after the dialog closes with either answer, so the next request shows
				// the dialog again.
				_isShowingQuitDialogSince = null;
			}
		}
	}

	/// <summary>
	/// Used for the music parameters so that dialogs do not count as the current state; throws if
	/// every state on the stack is a dialog.
	/// </summary>
	private static IAppState GetTopNonDialogState()
	{
		// If a dialog is in the foreground, find the first non-dialog in the background
		if (Director.PeekState() is Halfling.Gui.Dialogs.DialogBase)
		{
			foreach (IAppState state in Director.States)
			{
				if (state is not Halfling.Gui.Dialogs.DialogBase)
				{
					return state;
				}
			}
			throw new InvalidOperationException("All app states were dialogs.");
		}
		return Director.PeekState();
	}

	/// <summary>
	/// Startup choices stored in Settings.InitState. The debug menu lists every value as a radio
	/// item, and the constructor logs the chosen one.
	/// </summary>
	public enum InitialState
	{
		MainMenu,
		NewGameCareerMode,
		NewGameCreativeMode,
		LoadTestGame,
		LoadLastSave,
		MultiplayerLobby,
		TextureGeneratorEditor,
		PlanetGeneratorEditor,
		BackgroundEditor,
		ParticleEffectEditor
	}
}
