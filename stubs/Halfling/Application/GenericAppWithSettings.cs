// Stands in for the missing Halfling engine: the application base class (start-up hooks, settings file, the frame loop).
using Halfling.Audio;
using Halfling.Developer;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Random;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;
using Halfling.Windows;

namespace Halfling.Application;

/// <summary>
/// The base of the game's application class. Its constructor starts the app through the hooks
/// the game overrides (directories, logging, the settings file, platform, window, graphics,
/// audio, Director) and fills in <see cref="App"/>; <see cref="ApplicationMain"/> then pushes the
/// init state and runs the Director's frames until the game quits. No real window is opened.
/// </summary>
public abstract class GenericAppWithSettings
{
	/// <summary>The log file of this run (set by SetupLogging).</summary>
	protected string? _logFilePath;

	string _settingsFilePath = null!;

	protected GenericAppWithSettings()
	{
		SetupDirectories();
		SetupLogging();

		App.Setters.Rand = new FastRand((ulong)DateTime.UtcNow.Ticks);
		App.Setters.ObjectTextSerializer = new ObjectTextSerializer();
		App.Setters.ObjectBitsSerializer = new ObjectBitsSerializer();
		App.Setters.BinarySerializer = new BinarySerializer();
		App.Setters.Preferences = new Preferences();
		App.Setters.UserSettings = new UserSettings();

		_settingsFilePath = GetSettingsFilePath();
		SettingsFile = GetSettingsFile(new FilePath(_settingsFilePath));

		App.Setters.Platform = CreatePlatform();
		App.Setters.Window = CreateWindow();
		ReadEngineSettings();
		App.Setters.Graphics = CreateGraphicsManager();
		App.Setters.Audio = CreateAudioManager();
		App.Setters.Director = CreateDirector();
		Director.DebugMode = _savedDebugMode;
		Logger.Log("Application started.");
	}

	/// <summary>The settings file, read at start; SaveSettings writes it back.</summary>
	public OTFile SettingsFile { get; private set; }

	/// <summary>The command line given to ApplicationMain.</summary>
	public string[] Args { get; private set; } = Array.Empty<string>();

	public static Director Director => App.Director;
	public static GraphicsManager Graphics => App.Graphics;
	public static Clock Clock => App.Clock;
	public static AudioManager Audio => App.Audio;
	public static InputManager Input => App.Input;
	public static MouseInput Mouse => App.Mouse;
	public static KeyboardInput Keyboard => App.Keyboard;
	public static Window Window => App.Window;
	public static Platform Platform => App.Platform;
	public static Rand Rand => App.Rand;
	public static Preferences Preferences => App.Preferences;
	public static DeveloperTools Dev => App.Dev;
	public static ObjectTextSerializer ObjectTextSerializer => App.ObjectTextSerializer;
	public static ObjectBitsSerializer ObjectBitsSerializer => App.ObjectBitsSerializer;
	public static BinarySerializer BinarySerializer => App.BinarySerializer;

	/// <summary>
	/// Pushes the init state and runs frames until the game quits (Director.Exit, or the last
	/// state popped), then pops the states left, calls OnExiting and saves the settings. An exception that escapes a
	/// frame goes to OnUnhandledException and is thrown on.
	/// </summary>
	public void ApplicationMain(string[] args)
	{
		Args = args ?? Array.Empty<string>();
		// Work the states await on this thread comes back to it, at the start of a frame.
		var prevContext = SynchronizationContext.Current;
		SynchronizationContext.SetSynchronizationContext(Director.SynchronizationContext);
		try
		{
			if (ShouldCreateDeveloperTools())
			{
				App.Setters.Dev = CreateDeveloperTools();
				Director.PushDevState(App.Dev);
			}
			Director.PushState(GetInitState());
			// The time spent starting up does not count as the first frame's.
			Clock.ResetThisFrameElapsedTime();
			var frameTimer = System.Diagnostics.Stopwatch.StartNew();
			while (Director.RunFrame())
			{
				// Keep to the frame rate the window asks for (its FPS limit, else vertical sync).
				double target = Window.TargetFrameSeconds;
				double spent = frameTimer.Elapsed.TotalSeconds;
				if (spent < target)
					Thread.Sleep(TimeSpan.FromSeconds(target - spent));
				frameTimer.Restart();
			}
			// The states still on the stack end as when they are popped.
			Director.PopAllStates();
			OnExiting();
			SaveSettings();
			Logger.Log("Application exited.");
		}
		catch (Exception ex)
		{
			OnUnhandledException(ex);
			throw;
		}
		finally
		{
			SynchronizationContext.SetSynchronizationContext(prevContext);
		}
	}

	/// <summary>Writes the engine settings and preferences into the settings file and saves it.</summary>
	public virtual void SaveSettings()
	{
		var engine = ObjectTextSerializer.CreateGenericSerialWriter(MakeEmptySection("Engine"));
		engine.WriteToPath("WindowMode", Window.WindowMode, typeof(WindowMode));
		engine.WriteToPath("WindowSize", Window.WindowedSize, typeof(IntVector2));
		engine.WriteToPath("MonitorIndex", Window.MonitorIndex, typeof(int));
		engine.WriteToPath("FullScreenResolution", Window.FullScreenMode.Resolution, typeof(IntVector2));
		engine.WriteToPath("FullScreenRefreshRate", Window.FullScreenMode.RefreshRate, typeof(int));
		engine.WriteToPath("VSync", Window.VSync, typeof(VSyncMode));
		engine.WriteToPath("FpsLimit", Window.FpsLimit, typeof(float));
		engine.WriteToPath("DebugMode", Director.DebugMode, typeof(DebugMode));
		if (App.UserSettings != null)
			engine.WriteToPath("TextureQuality", App.UserSettings.TextureQuality, typeof(TextureQualityLevel));
		Preferences.WriteTo(ObjectTextSerializer.CreateGenericSerialWriter(MakeEmptySection("Preferences")));

		SettingsFile.SaveAs(_settingsFilePath);
	}

	DebugMode _savedDebugMode;

	// The settings file's section of that name, emptied (what was read from it at start is written anew).
	OTNode MakeEmptySection(string name)
	{
		var node = SettingsFile.MakeAtPath(name);
		if (node is OTCollectionNode collection)
			collection.LocalChildren.Clear();
		return node;
	}

	void ReadEngineSettings()
	{
		if (SettingsFile.Contains("Preferences"))
			Preferences.ReadFrom(ObjectTextSerializer.CreateGenericSerialReader(SettingsFile.MakeAtPath("Preferences")));
		if (!SettingsFile.Contains("Engine"))
			return;
		try
		{
			var r = ObjectTextSerializer.CreateGenericSerialReader(SettingsFile.MakeAtPath("Engine"));
			if (r.HasValueAt("WindowSize"))
				Window.Size = r.ReadFromPath<IntVector2>("WindowSize");
			if (r.HasValueAt("FullScreenResolution") && r.HasValueAt("FullScreenRefreshRate"))
				Window.FullScreenMode = new ScreenMode(r.ReadFromPath<IntVector2>("FullScreenResolution"), r.ReadFromPath<int>("FullScreenRefreshRate"));
			if (r.HasValueAt("MonitorIndex"))
			{
				int monitor = r.ReadFromPath<int>("MonitorIndex");
				if (monitor >= 0 && monitor < Window.GetAvailableMonitors().Count)
					Window.MonitorIndex = monitor;
			}
			if (r.HasValueAt("WindowMode"))
				Window.WindowMode = r.ReadFromPath<WindowMode>("WindowMode");
			if (r.HasValueAt("VSync"))
				Window.VSync = r.ReadFromPath<VSyncMode>("VSync");
			if (r.HasValueAt("FpsLimit"))
				Window.FpsLimit = r.ReadFromPath<float>("FpsLimit");
			if (r.HasValueAt("DebugMode"))
				_savedDebugMode = r.ReadFromPath<DebugMode>("DebugMode");
			if (r.HasValueAt("TextureQuality") && App.UserSettings != null)
				App.UserSettings.TextureQuality = r.ReadFromPath<TextureQualityLevel>("TextureQuality");
		}
		catch (Exception ex)
		{
			Logger.LogError("Engine settings could not be read: " + ex.Message);
		}
	}

	/// <summary>Makes the folders the app writes to (by default the settings file's folder).</summary>
	protected virtual void SetupDirectories()
	{
		var dir = Path.GetDirectoryName(Path.GetFullPath(GetSettingsFilePath()));
		if (!string.IsNullOrEmpty(dir))
			Directory.CreateDirectory(dir);
	}

	/// <summary>Starts logging to GetLogFilePath().</summary>
	protected virtual void SetupLogging()
	{
		_logFilePath = GetLogFilePath();
		Logger.SetLogFile(_logFilePath);
	}

	protected virtual string GetLogFilePath() => Path.Combine(Directory.GetCurrentDirectory(), "log.txt");
	protected virtual string GetSettingsFilePath() => Path.Combine(Directory.GetCurrentDirectory(), "settings.rules");
	protected virtual string GetWindowIconFilePath() => Path.Combine(Directory.GetCurrentDirectory(), "icon.ico");
	protected virtual string GetWindowCaption() => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? GetType().Name;
	protected virtual bool GetWindowIgnoreDisplayDpi() => false;
	protected virtual bool GetWindowGfxDebug() => false;
	protected virtual string GetWindowFeatureLevel() => "11_0";

	/// <summary>The first state the Director runs.</summary>
	protected abstract IAppState GetInitState();

	protected virtual bool ShouldCreateDeveloperTools() => false;
	protected virtual DeveloperTools CreateDeveloperTools() => new DeveloperTools();
	protected virtual Platform CreatePlatform() => new Platform();

	protected virtual Window CreateWindow() => new Window(GetWindowCaption(), new IntVector2(1600, 900))
	{
		IconFilePath = GetWindowIconFilePath(),
		IgnoreDisplayDpi = GetWindowIgnoreDisplayDpi(),
		GfxDebug = GetWindowGfxDebug(),
		FeatureLevel = GetWindowFeatureLevel(),
	};

	protected virtual GraphicsManager CreateGraphicsManager() => new GraphicsManager(Window.Size);
	protected virtual AudioManager CreateAudioManager() => Platform.CreateAudioManager();
	protected virtual Director CreateDirector() => new Director(GetDirectorGameLoopOrder());
	protected virtual GameLoopOrder GetDirectorGameLoopOrder() => GameLoopOrder.GameModeThenGuiMode;

	/// <summary>The settings file at the path, or an empty one when there is none.</summary>
	protected virtual OTFile GetSettingsFile(FilePath path) => File.Exists((string)path) ? new OTFile((string)path) : new OTFile();

	/// <summary>Logs the exception, lets the game add to the details, and shows the error.</summary>
	protected virtual void OnUnhandledException(Exception ex)
	{
		Logger.LogError("Unhandled exception: " + ex);
		OnUnhandledExceptionLogged(ex);
		string details = ex.ToString();
		AddExtraErrorDetails(ex, ref details);
		ShowError(App.Platform ?? new Platform(), ex.Message, details);
	}

	/// <summary>Called once the exception is in the log.</summary>
	protected virtual void OnUnhandledExceptionLogged(Exception ex) => LastUnhandledException = ex;

	/// <summary>The last exception that reached OnUnhandledException.</summary>
	public Exception? LastUnhandledException { get; private set; }

	/// <summary>Adds to the error's details (by default the log file's path).</summary>
	protected virtual void AddExtraErrorDetails(Exception ex, ref string details)
	{
		if (_logFilePath != null)
			details += $"{Environment.NewLine}{Environment.NewLine}Log file: {_logFilePath}";
	}

	protected virtual void ShowError(Platform platform, string message, string details) => platform.ShowError(message, details);

	/// <summary>Called when the loop has ended, before the settings are saved: stops the sounds still playing.</summary>
	protected virtual void OnExiting()
	{
		foreach (var instance in Audio.Playing)
			instance.Stop();
	}
}
