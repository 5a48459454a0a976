// Stands in for the missing Halfling engine: the platform services (clipboard, special folders, audio device, error display).
using Halfling.Audio;
using Halfling.IO;

namespace Halfling.Application;

/// <summary>
/// What the operating system offers the app. The clipboard is kept by the platform object (no
/// system clipboard is reached); special folders are the system's.
/// </summary>
public class Platform
{
	string _clipboardText = string.Empty;

	public virtual string GetClipboardText() => _clipboardText;

	public virtual void SetClipboardText(string text) => _clipboardText = text ?? string.Empty;

	public virtual bool TryGetSpecialFolder(SpecialFolder folder, out AbsolutePath path)
	{
		string dir = GetFolderPath(folder);
		if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
		{
			path = default!;
			return false;
		}
		path = new AbsolutePath(dir);
		return true;
	}

	/// <summary>The place of the folder on this system, whether it is there or not (a user may have no Desktop folder).</summary>
	public virtual AbsolutePath GetSpecialFolder(SpecialFolder folder) => new AbsolutePath(GetFolderPath(folder));

	static string GetFolderPath(SpecialFolder folder) => Environment.GetFolderPath(folder switch
	{
		SpecialFolder.Desktop => Environment.SpecialFolder.DesktopDirectory,
		SpecialFolder.RoamingAppData => Environment.SpecialFolder.ApplicationData,
		_ => throw new ArgumentOutOfRangeException(nameof(folder)),
	}, Environment.SpecialFolderOption.DoNotVerify);

	/// <summary>The audio manager of the platform's audio device (none here: a manager that keeps state and plays nothing).</summary>
	public virtual AudioManager CreateAudioManager() => new AudioManager();

	/// <summary>Shows an error to the user: written to the standard error stream.</summary>
	public virtual void ShowError(string message, string details)
	{
		Console.Error.WriteLine(message);
		Console.Error.WriteLine(details);
	}
}

/// <summary>The platform for running with no display (--headless): no audio device.</summary>
public class HeadlessPlatform : Platform
{
	public HeadlessPlatform(Platform inner)
	{
		Inner = inner ?? throw new ArgumentNullException(nameof(inner));
	}

	public Platform Inner { get; }

	public override string GetClipboardText() => Inner.GetClipboardText();
	public override void SetClipboardText(string text) => Inner.SetClipboardText(text);
	public override bool TryGetSpecialFolder(SpecialFolder folder, out AbsolutePath path) => Inner.TryGetSpecialFolder(folder, out path);
	public override AudioManager CreateAudioManager() => new NullAudioManager();
	public override void ShowError(string message, string details) => Inner.ShowError(message, details);
}
