/*
 * Shows the startup loading screen, with a background and a progress bar, while a background
 * thread applies mods, reads the game rules and runs post-load mod hooks. When pushed, it first
 * waits for Steam Workshop downloads and then starts the loader thread with a progress tracker
 * that Draw reads every frame. The loader thread signals completion through a volatile flag that
 * Update polls on the main thread. Update then runs OnFinishedLoading, which reads input settings,
 * sets the title screen, pushes any developer-selected initial state and reports mod load errors.
 * While the screen is active the FPS limit is lowered and the cursor hidden, and both are restored
 * on deactivation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Backgrounds;
using Garvetix.Editors;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Textures;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Career;
using Garvetix.Modes.Creative;
using Garvetix.Multiplayer;
using Garvetix.Mods;
using Garvetix.Ships;
using Garvetix.Steamworks;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectText;
using Halfling.Serialization;

namespace Garvetix.Data;

class Assets : GuiRoot
{
	/// <summary>
	/// Set through the SetRulesInstance callback stored on the SerialState during deserialization,
	/// not from the return value of Read.
	/// </summary>
	public Rules Rules { get; private set; }
	public bool HasMods { get; private set; }
	public bool LoadingUncachedAssets { get; set; }

	private ProgressTracker? _pt;
	private Thread? _loaderThread;
	/// <summary>
	/// Written by the loader thread and read by Update on the main thread. Update clears it before
	/// calling OnFinishedLoading, so that method runs once per completed load.
	/// </summary>
	private volatile bool _loaded;
	/// <summary>
	/// Holds the window's FPS limit from before activation so DeactivatedDelayed can put it back.
	/// </summary>
	private float _oldFpsLimit;
	/// <summary>
	/// Filled by ModInfo.LoadMods through its out parameter. It only produces a notice in the
	/// default branch of the initial-state switch.
	/// </summary>
	private bool _modsDisabledOnUpgrade;

	private readonly ProgressBar _progressBar;
	private Label? _uncachedLabel;
	private readonly Texture _bgTexture;
	private readonly Shader _bgShader;

	private bool _skipInitState;

	private readonly List<ModInfo> _loadedMods = new();
	/// <summary>
	/// Null in developer mode, so no error dialogs are shown there. Otherwise it is handed to
	/// ModInfo.LoadMods and shown after boot.
	/// </summary>
	private readonly List<(string Name, string Error)>? _modLoadErrors =
		GameApp.IsDeveloperMode ? null : new();

	public HashSet<ModData> LoadedMods { get; } = new();
	public HashSet<ModData> LoadedGameplayMods { get; } = new();

	public Assets(ref Assets assets)
		: base(null, true)
	{
		// Assigned before anything else, so the caller's variable already refers to this instance
		// while the rest of the constructor runs.
		assets = this;
		var file = new OTFile(Paths.LoadingScreenFile);

		// We only want to load the high res one if we have to:
		if (App.Graphics.Capabilities.MaxTextureSize.X >= 4096 &&
		    App.Graphics.Capabilities.MaxTextureSize.Y > 4096 &&
		    (App.Window.Size.X > 1920 || App.Window.Size.Y > 1080))
		{
			var bg = new Image();
			App.ObjectTextSerializer.ReadContentFromPath(file, "Background2x", bg);
			AddChild(bg);
			// The texture and shader are kept only so PoppedDelayed can dispose them.
			_bgTexture = bg.Sprite.Texture;
			_bgShader = bg.Sprite.Shader;
		}
		else
		{
			var bg = new Image();
			App.ObjectTextSerializer.ReadContentFromPath(file, "Background", bg);
			AddChild(bg);
			_bgTexture = bg.Sprite.Texture;
			_bgShader = bg.Sprite.Shader;
		}

		_progressBar = new ProgressBar();
		App.ObjectTextSerializer.ReadContentFromPath(file, "LoadingBar", _progressBar);
		_progressBar.Value = 0;
		AddChild(_progressBar);
	}

	public override void Draw()
	{
		App.Graphics.Clear();

		// _pt stays null until Pushed has finished waiting for Workshop downloads, so the bar
		// shows 0 until then.
		if (_pt != null)
			_progressBar.Value = _pt.CurrentProgress;

		base.Draw();

		if (_skipInitState)
		{
			Font.Default.DrawText(
				App.Graphics, "Skipping initial state.", Vector2.Zero, Color.Red,
				default, (int)(16 * GlobalUIScale));
		}
	}

	protected override void Update(Action updateParent)
	{
		// Developer mode shows the live sub-operation stack each frame. Otherwise the localized
		// uncached-assets text appears once strings are loaded. Either way the label is created
		// only once.
		if (GameApp.IsDeveloperMode && _pt != null)
		{
			CreateUncachedLabel(setText: false);
			_uncachedLabel.Text = _pt.CurrentSubOperationNameStack;
		}
		else if (LoadingUncachedAssets && Strings.IsLoaded)
		{
			CreateUncachedLabel(setText: true);
		}
		// Pressing the tilde/backtick key during loading sets the flag that makes
		// OnFinishedLoading fall back to the main menu.
		if (GameApp.IsDeveloperMode && App.Keyboard.ViTildeBacktick)
			_skipInitState = true;

		if (_loaded)
		{
			_loaded = false;
			OnFinishedLoading();
		}
	}

	private async void OnFinishedLoading()
	{
		// Defers the state changes below to a later update rather than running them inside Update.
		await UntilUpdate(1);

		if (GameApp.IsDeveloperMode)
		{
			App.Setters.Dev = GameApp.Instance.CreateDevTools();
			App.Director.PushDevState(App.Dev);
		}

		Inputs.ReadFrom(App.ObjectTextSerializer.CreateGenericSerialReader(
			GameApp.Instance.SettingsFile.MakeAtPath("InputSettings")));

		var titleScreen = new TitleScreen();
		App.Director.SetState(titleScreen);

		// The configured initial state is only honoured in developer mode and when not skipped.
		// Otherwise the title screen is left as is.
		var initState = GameApp.IsDeveloperMode && !_skipInitState
			? Settings.InitState
			: GameApp.InitialState.MainMenu;

		switch (initState)
		{
			case GameApp.InitialState.NewGameCareerMode:
				// Max clamps a negative setting to index 0, so -1 selects the first starter ship.
				var starterShip = Rules.CareerMode.StarterShips[Mathx.Max(Settings.DefaultCareerModeStarterShip, 0)].Ship;
				var starterShipFileName = starterShip.ShipName;
				var starterShipFileData = Ship.LoadBytes(starterShip.FilePath!);

				var careerInit = new CareerInit(null, Settings.DefaultCareerModeMapSize, Settings.DefaultCareerModeCombatDifficulty, Settings.DefaultCareerModeEconDifficulty,
					Settings.DefaultCareerModeCrewScarcity, Settings.DefaultCareerModeDisableCrewConstruction, Settings.DefaultCareerModeDisableExploration,
					Settings.DefaultCareerModeDisableSalvaging,
					App.Rand.UInt64(), (starterShipFileName, starterShipFileData));

				var careerGame = careerInit.CreateGame(SPManager.Create);
				App.Director.PushState(careerGame);
				break;
			case GameApp.InitialState.LoadTestGame:
				var savedGameFile = Paths.SavedGamesFolder / "Test.savedgame";
				if (File.Exists(savedGameFile))
				{
					GameRoot? game = null;
					// TryLoad runs on a pool thread while this thread blocks on Wait.
					// SetMainThread then assigns the current thread to the loaded game.
					Task.Run(() => game = GameRoot.TryLoad(savedGameFile, SPManager.Create)).Wait();

					// If TryLoad returns null, nothing is pushed and the title screen stays
					// current.
					if (game != null)
					{
						game.SetMainThread(Thread.CurrentThread);
						App.Director.PushState(game);
					}
				}
				break;
			case GameApp.InitialState.LoadLastSave:
				var lastSaveFile = GameRoot.GetLastSavedGame();
				if (lastSaveFile != null)
				{
					GameRoot? game = null;
					Task.Run(() => game = GameRoot.TryLoad(lastSaveFile, SPManager.Create)).Wait();

					if (game != null)
					{
						game.SetMainThread(Thread.CurrentThread);
						App.Director.PushState(game);
					}
				}
				break;
			case GameApp.InitialState.NewGameCreativeMode:
				var creativeInit = new CreativeInit(null, Settings.DefaultCreativeModeMapSize, Settings.DefaultCreativeModeSimGenFlags, App.Rand.UInt64());
				var creativeGame = creativeInit.CreateGame(SPManager.Create);
				App.Director.PushState(creativeGame);
				break;
			case GameApp.InitialState.MultiplayerLobby:
				GameApp.InitializeNetworking();
				App.Director.PushState(LobbyScreen.CreateDefault(titleScreen.Background, null));
				break;
			case GameApp.InitialState.TextureGeneratorEditor:
				App.Director.PushState(TextureGeneratorEditor.Instance);
				break;
			case GameApp.InitialState.PlanetGeneratorEditor:
				App.Director.PushState(PlanetGeneratorEditor.Instance);
				break;
			case GameApp.InitialState.BackgroundEditor:
				App.Director.PushState(BackgroundEditor.Instance);
				break;
			case GameApp.InitialState.ParticleEffectEditor:
				App.Director.PushState(ParticleEffectEditor.Instance);
				break;
			// Covers MainMenu and any state not listed above. The auto-disable notice is shown
			// without awaiting it.
			default:
				if (_modsDisabledOnUpgrade)
				{
					_ = OneButtonDialog.Show(Strings.GetText("Mods/AutoDisabled"));
				}
				break;
		}

		GameApp.Instance.OnGameBooted();
		if (_modLoadErrors != null)
		{
			ShowErrors(_modLoadErrors!);
		}
	}

	/// <summary>
	/// Awaiting each dialog shows the errors one after another instead of all at once.
	/// </summary>
	static async void ShowErrors(IEnumerable<(string Name, string Error)> errors)
	{
		foreach (var (name, error) in errors)
		{
			await ExceptionDialog.Show(Strings.FormatText("Mods/ModLoadError", name, error));
		}
	}

	protected override void ActivatedDelayed()
	{
		_oldFpsLimit = App.Window.FpsLimit;
		// Loading runs at a capped 30 FPS with the cursor hidden. DeactivatedDelayed restores
		// both.
		App.Window.FpsLimit = 30;

		App.Window.Cursors.ShowCursor = false;
	}

	protected override void DeactivatedDelayed()
	{
		App.Window.FpsLimit = _oldFpsLimit;
		App.Window.Cursors.ShowCursor = true;
	}

	protected override async void Pushed()
	{
		base.Pushed();
		// An exit request during loading kills the process immediately. The handler is removed
		// again in Popped.
		App.Director.ExitRequested += OnExitRequested;
		await WaitForWorkshopDownloads();

		// The null check ensures the loader thread is started only once, even if Pushed runs
		// again.
		if (_pt == null)
		{
			_pt = new ProgressTracker(1);

			// As a background thread, it does not keep the process alive on exit.
			_loaderThread = new(LoaderThread)
			{
				IsBackground = true,
				Name = "Asset Loader",
			};
			_loaderThread.Start();
		}
	}

	protected override void Popped()
	{
		base.Popped();
		App.Director.ExitRequested -= OnExitRequested;
	}

	protected override void PoppedDelayed()
	{
		base.PoppedDelayed();

		//Asset doesn't do much, just get rid of its bg texture and shader since it doesn't use it anymore
		_bgTexture?.Dispose();
		_bgShader?.Dispose();
	}

	static void OnExitRequested(object? sender, System.ComponentModel.CancelEventArgs e)
	{
		Process.GetCurrentProcess().Kill();
	}

	void LoaderThread()
	{
		var startTime = DateTime.Now;

		var rulesFile = new OTFile(Paths.RulesFile);
		// Pre-load mods act on the rules file before it is read, so they must come before Read.
		// Strings.AfterModsApplied follows them.
		ApplyPreLoadMods(rulesFile);
		Strings.AfterModsApplied();

		using (var ss = SerialState.BeginOperation(null))
		{
			// Store callback to set Rules on SerialState so the loading operation won't be racy.
			ss.SetCustomObject((Action<Rules>)SetRulesInstance);

			// Deserialize and create rules instance in same operation for consistency.
			var rules = App.ObjectTextSerializer.Read<Rules>(rulesFile, default, _pt);
		}

		// Post-load mods run only after the rules have been deserialized.
		ApplyPostLoadMods();

		var elapsed = (DateTime.Now - startTime).TotalSeconds;
		Logger.Log($"Loaded game data in {elapsed:.0} seconds.");

		// Purely for GC purposes.
		_loaderThread = null;

		// Set last, so Update sees loading as finished only after rules and mods are fully
		// applied.
		_loaded = true;
	}

	void ApplyPreLoadMods(OTFile rulesFile)
	{
		// Drops enabled-mod entries whose directory no longer exists. This runs even in no-mods
		// mode.
		Settings.EnabledMods.RemoveWhere(path => !Directory.Exists(path));

		if (GameApp.IsNoModsMode)
			return;

		// Upgraded mods are auto-disabled only when the setting is on and the last game version is
		// neither the one exempt literal nor in the compatible-versions list.
		var disableUpgradedMods =
			Settings.AutoDisableMods &&
			Settings.LastGameVersion != "0.25.2" &&
			!Enumerable.Contains(Versions.ModCompatibleGameVersions, Settings.LastGameVersion);

		Logger.Log("Enabled mods:");

		foreach (var modInfo in ModInfo.LoadMods(true, disableUpgradedMods, out _modsDisabledOnUpgrade, _modLoadErrors))
		{
			// The log label is the Workshop ID when one exists, otherwise "Built-in" or "User
			// Folder" depending on the install source.
			var modSource = modInfo.SteamID != null ?
				$"Workshop ID {modInfo.SteamID}" :
				modInfo.InstallSource == ModInstallSource.BuiltIn ?
					"Built-in" :
					"User Folder";

			Logger.Log($"\t[{modSource}] - {modInfo.ID} ({modInfo.Version})");
			HasMods = true;

			modInfo.ApplyPreLoadMods(rulesFile);
			_loadedMods.Add(modInfo);
			// Every loaded mod goes into LoadedMods, and only gameplay-modifying ones also go into
			// LoadedGameplayMods, each wrapped in a new ModData.
			LoadedMods.Add(new(modInfo));
			if (modInfo.ModifiesGameplay)
				LoadedGameplayMods.Add(new(modInfo));
		}
	}

	void ApplyPostLoadMods()
	{
		if (GameApp.IsNoModsMode)
			return;

		foreach (var modInfo in _loadedMods)
		{
			modInfo.ApplyPostLoadMods();
		}

		// Don't need ModInfos anymore. Their data lives independently now.
		_loadedMods.Clear();
	}

	void SetRulesInstance(Rules rules)
	{
		Rules = rules;
	}

	private async Task WaitForWorkshopDownloads()
	{
		// Returns at once when Steam is not initialized, in no-mods mode, or when no mods are
		// enabled.
		if (!Steam.IsInitialized) return;
		if (GameApp.IsNoModsMode) return;
		if (Settings.EnabledMods.Count == 0) return;

		if (Steam.CountInProgressDownloads() > 0)
		{
			var file = new OTFile(Paths.LoadingScreenFile);
			var lbl = new Label();
			App.ObjectTextSerializer.ReadContentFromPath(file, "LoadingUncachedLabel", lbl);
			lbl.Text = "Waiting for Steam Workshop downloads to finish.\nPress SPACEBAR to skip.";
			base.AddChild(lbl);

			// Polls once per frame until downloads finish or space is pressed.
			while (Steam.CountInProgressDownloads() > 0 && !App.Keyboard.ViSpace)
			{
				await App.Director.UntilNewFrame();
			}

			// The label was added with base.AddChild and is removed here from RootWidget.Children.
			RootWidget.Children.Remove(lbl);
		}
	}

	/// <summary>
	/// MemberNotNull lets callers use _uncachedLabel right after the call without a null check.
	/// </summary>
	[MemberNotNull(nameof(_uncachedLabel))]
	private void CreateUncachedLabel(bool setText)
	{
		// Only the first call creates the label, so only that call's setText value takes effect.
		if (_uncachedLabel != null) return;
		var file = new OTFile(Paths.LoadingScreenFile);
		_uncachedLabel = new Label();
		App.ObjectTextSerializer.ReadContentFromPath(file, "LoadingUncachedLabel", _uncachedLabel);
		if (setText)
		{
			_uncachedLabel.TextProvider = Strings.KeyString("Misc/LoadingUncachedAssets");
		}
		AddChild(_uncachedLabel);
	}
}
