// Stands in for the missing Halfling engine: the app's window, with no real window behind it (it keeps its size, mode and settings).
using Halfling.Geometry;

namespace Halfling.Windows;

/// <summary>
/// The app's window. Nothing is shown: the window keeps the size, mode and settings the game sets,
/// raises its events when the game or a test acts on it (focus, minimize, drop, close), and
/// reports one 1920x1080 monitor.
/// </summary>
public class Window
{
	static readonly IntVector2[] s_resolutions =
	{
		new IntVector2(1920, 1080), new IntVector2(1680, 1050), new IntVector2(1600, 900),
		new IntVector2(1440, 900), new IntVector2(1366, 768), new IntVector2(1280, 1024),
		new IntVector2(1280, 800), new IntVector2(1280, 720), new IntVector2(1024, 768),
		new IntVector2(800, 600),
	};
	static readonly int[] s_refreshRates = { 60, 50 };

	IntVector2 _size;
	IntVector2 _windowedSize;
	WindowMode _windowMode = WindowMode.RESIZABLE_WINDOW;
	int _monitorIndex;
	ScreenMode _fullScreenMode;

	public Window(string caption, IntVector2 size)
	{
		Caption = caption;
		_size = _windowedSize = size;
		_fullScreenMode = new ScreenMode(new IntVector2(1920, 1080), 60);
	}

	public string Caption { get; set; }
	public string? IconFilePath { get; set; }
	public bool IgnoreDisplayDpi { get; set; }
	public bool GfxDebug { get; set; }
	public string? FeatureLevel { get; set; }

	/// <summary>The size of the window's drawing area in pixels.</summary>
	public IntVector2 Size
	{
		get => _size;
		set
		{
			var size = new IntVector2(Math.Max(value.X, MinWholeWindowSize.X), Math.Max(value.Y, MinWholeWindowSize.Y));
			if (_windowMode == WindowMode.RESIZABLE_WINDOW || _windowMode == WindowMode.BORDERLESS_WINDOW)
				_windowedSize = size;
			if (size == _size)
				return;
			_size = size;
			OnResizedOrModeChanged();
		}
	}

	/// <summary>The size the window has when windowed (kept while it is fullscreen).</summary>
	public IntVector2 WindowedSize => _windowedSize;

	/// <summary>The smallest size the window can be resized to.</summary>
	public IntVector2 MinWholeWindowSize { get; set; }

	public WindowMode WindowMode
	{
		get => _windowMode;
		set
		{
			if (value == _windowMode)
				return;
			_windowMode = value;
			ApplyModeSize();
		}
	}

	public int MonitorIndex
	{
		get => _monitorIndex;
		set
		{
			if (value < 0 || value >= GetAvailableMonitors().Count)
				throw new ArgumentOutOfRangeException(nameof(value));
			_monitorIndex = value;
		}
	}

	/// <summary>The resolution and refresh rate used in exclusive fullscreen.</summary>
	public ScreenMode FullScreenMode
	{
		get => _fullScreenMode;
		set
		{
			_fullScreenMode = value;
			if (_windowMode == WindowMode.EXCLUSIVE_FULLSCREEN)
				ApplyModeSize();
		}
	}

	public VSyncMode VSync { get; set; } = VSyncMode.ON;

	/// <summary>The highest frame rate the app loop runs at; 0 for no limit.</summary>
	public float FpsLimit { get; set; }

	public WindowCursors Cursors { get; } = new WindowCursors();

	public bool IsFocused { get; private set; } = true;
	public bool IsMinimized { get; private set; }

	/// <summary>True after FlashNotif until the window gets the focus.</summary>
	public bool IsFlashingNotification { get; private set; }

	public event EventHandler? ResizedOrModeChanged;
	public event EventHandler? Activated;
	public event EventHandler? Deactivated;
	public event EventHandler? Minimized;
	public event EventHandler? Restored;
	public event EventHandler<DragEventArgs>? DragEnter;
	public event EventHandler<DragEventArgs>? DragDrop;

	/// <summary>The frame time the loop aims at: the FPS limit, else the vertical sync rate.</summary>
	public float TargetFrameSeconds
	{
		get
		{
			if (FpsLimit > 0)
				return 1f / FpsLimit;
			int rate = _fullScreenMode.RefreshRate > 0 ? _fullScreenMode.RefreshRate : 60;
			return VSync switch
			{
				VSyncMode.ON => 1f / rate,
				VSyncMode.FRAMES_2 => 2f / rate,
				_ => 0f,
			};
		}
	}

	/// <summary>Flashes the taskbar entry to get the user's attention.</summary>
	public void FlashNotif()
	{
		if (!IsFocused)
			IsFlashingNotification = true;
	}

	/// <summary>Gives the window the focus (true) or takes it away (false), raising Activated or Deactivated.</summary>
	public void SetFocused(bool focused)
	{
		if (focused == IsFocused)
			return;
		IsFocused = focused;
		if (focused)
		{
			IsFlashingNotification = false;
			Activated?.Invoke(this, EventArgs.Empty);
		}
		else
		{
			Deactivated?.Invoke(this, EventArgs.Empty);
		}
	}

	public void Minimize()
	{
		if (IsMinimized)
			return;
		IsMinimized = true;
		Minimized?.Invoke(this, EventArgs.Empty);
	}

	public void Restore()
	{
		if (!IsMinimized)
			return;
		IsMinimized = false;
		Restored?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Drops text (a path or a URL) on the window: raises DragEnter, then DragDrop if a DragEnter
	/// handler accepted it. Returns whether the drop was accepted.
	/// </summary>
	public bool Drop(string? text)
	{
		var enter = new DragEventArgs(text);
		DragEnter?.Invoke(this, enter);
		if (!enter.Accept)
			return false;
		var drop = new DragEventArgs(text);
		DragDrop?.Invoke(this, drop);
		return drop.Accept;
	}

	/// <summary>The user closes the window: the Director asks the game whether to quit.</summary>
	public void RequestClose() => App.Director?.RequestExit();

	public IReadOnlyList<MonitorInfo> GetAvailableMonitors() => new[] { new MonitorInfo(0, "Display 1", GetMonitorDesktopBounds(0)) };

	public IntRect GetMonitorDesktopBounds(int monitorIndex)
	{
		if (monitorIndex != 0)
			throw new ArgumentOutOfRangeException(nameof(monitorIndex));
		return new IntRect(0, 0, 1920, 1080);
	}

	public IEnumerable<ScreenMode> GetMonitorScreenModes(int monitorIndex)
	{
		if (monitorIndex != 0)
			throw new ArgumentOutOfRangeException(nameof(monitorIndex));
		foreach (var res in s_resolutions)
		{
			foreach (var rate in s_refreshRates)
				yield return new ScreenMode(res, rate);
		}
	}

	void ApplyModeSize()
	{
		_size = _windowMode switch
		{
			WindowMode.EXCLUSIVE_FULLSCREEN => _fullScreenMode.Resolution,
			WindowMode.BORDERLESS_FULLSCREEN => GetMonitorDesktopBounds(_monitorIndex).Size,
			_ => _windowedSize,
		};
		OnResizedOrModeChanged();
	}

	void OnResizedOrModeChanged()
	{
		// The app's graphics draw to a back buffer the size of the window.
		if (ReferenceEquals(App.Window, this) && App.Graphics != null)
			App.Graphics.BackBufferSize = _size;
		ResizedOrModeChanged?.Invoke(this, EventArgs.Empty);
	}
}

/// <summary>How the window covers the screen.</summary>
public enum WindowMode
{
	RESIZABLE_WINDOW,
	EXCLUSIVE_FULLSCREEN,
	BORDERLESS_FULLSCREEN,
	BORDERLESS_WINDOW,

	Windowed = RESIZABLE_WINDOW,
	Fullscreen = EXCLUSIVE_FULLSCREEN,
	Borderless = BORDERLESS_FULLSCREEN,
}

public enum VSyncMode
{
	OFF,
	ON,
	FRAMES_2,
}

/// <summary>A fullscreen resolution with its refresh rate.</summary>
public struct ScreenMode : IEquatable<ScreenMode>, IComparable<ScreenMode>
{
	public ScreenMode(IntVector2 resolution, int refreshRate)
	{
		Resolution = resolution;
		RefreshRate = refreshRate;
	}

	public IntVector2 Resolution { get; set; }
	public int RefreshRate { get; set; }
	public int Width => Resolution.X;
	public int Height => Resolution.Y;

	/// <summary>Orders by pixel count, then width, then refresh rate.</summary>
	public int CompareTo(ScreenMode other)
	{
		int c = ((long)Width * Height).CompareTo((long)other.Width * other.Height);
		if (c != 0)
			return c;
		c = Width.CompareTo(other.Width);
		return c != 0 ? c : RefreshRate.CompareTo(other.RefreshRate);
	}

	public bool Equals(ScreenMode other) => Resolution == other.Resolution && RefreshRate == other.RefreshRate;
	public override bool Equals(object? obj) => obj is ScreenMode other && Equals(other);
	public override int GetHashCode() => Resolution.GetHashCode() * 397 ^ RefreshRate;
	public static bool operator ==(ScreenMode a, ScreenMode b) => a.Equals(b);
	public static bool operator !=(ScreenMode a, ScreenMode b) => !a.Equals(b);
	public override string ToString() => $"{Width}x{Height} @ {RefreshRate}Hz";
}

/// <summary>A monitor the window can go fullscreen on.</summary>
public sealed class MonitorInfo
{
	public MonitorInfo(int monitorIndex, string name, IntRect desktopBounds)
	{
		MonitorIndex = monitorIndex;
		Name = name;
		DesktopBounds = desktopBounds;
	}

	public int MonitorIndex { get; }
	public string Name { get; }
	public IntRect DesktopBounds { get; }

	public override string ToString() => $"{MonitorIndex + 1}: {Name} ({DesktopBounds.Size.X}x{DesktopBounds.Size.Y})";
}

/// <summary>The window's mouse cursor settings.</summary>
public sealed class WindowCursors
{
	public bool ShowCursor { get; set; } = true;
	public float CursorScale { get; set; } = 1f;
	/// <summary>The cursor shown now; the Director sets it each frame from the top state.</summary>
	public Cursor? Current { get; set; }
}

/// <summary>Text dragged onto the window; a handler sets Accept to take it.</summary>
public class DragEventArgs : EventArgs
{
	public DragEventArgs(string? text)
	{
		Text = text;
	}

	public string? Text { get; }
	public bool Accept { get; set; }
}
