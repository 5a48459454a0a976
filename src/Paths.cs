using System;
using Halfling.IO;

namespace Garvetix;

/// <summary>
/// The game's folders and files. The game's own data is in the Data folder of the working folder
/// (GameApp.SetupDirectories makes the project's root the working folder, so Data is found there);
/// it is read each time, since that working folder can change at startup. Everything the game
/// writes for the user is under one folder in the user's application data (RootSavePath).
/// </summary>
internal static class Paths
{
	public static AbsolutePath DataFolder => new AbsolutePath("Data");

	public static AbsolutePath RulesFile => DataFolder / "rules.rules";

	public static AbsolutePath LoadingScreenFile => DataFolder / "loading_screen.rules";

	/// <summary>
	/// One "&lt;language id&gt;.rules" file for each language.
	/// </summary>
	public static AbsolutePath StringsFolder => DataFolder / "Strings";

	/// <summary>
	/// The ships copied into SavedShipsFolder when that folder is first made.
	/// </summary>
	public static AbsolutePath InitSavedShipsFolder => DataFolder / "InitialShips";

	/// <summary>
	/// Shown as a ship library only when it exists.
	/// </summary>
	public static AbsolutePath ClassicShipsFolder => DataFolder / "ClassicShips";

	/// <summary>
	/// Mods that come with the game, beside its Data folder.
	/// </summary>
	public static AbsolutePath BuiltInModsFolder => new AbsolutePath("Mods");

	public static AbsolutePath RootSavePath =>
		new AbsolutePath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) / "Garvetix";

	/// <summary>
	/// Save roots of earlier versions, moved to RootSavePath when it does not exist yet. The game has
	/// had no other save root.
	/// </summary>
	public static AbsolutePath[] OldRootSavePaths => Array.Empty<AbsolutePath>();

	public static AbsolutePath SettingsFile => RootSavePath / "settings.rules";

	/// <summary>
	/// Where the settings file was before it moved up into RootSavePath.
	/// </summary>
	public static AbsolutePath OldSettingsFile => RootSavePath / "Settings" / "settings.rules";

	public static AbsolutePath SavedGamesFolder => RootSavePath / "Saves";

	public static AbsolutePath QuickSavesFolder => SavedGamesFolder / "Quick";

	public static AbsolutePath AutoSavesFolder => SavedGamesFolder / "Auto";

	public static AbsolutePath SavedShipsFolder => RootSavePath / "Ships";

	public static AbsolutePath LostShipsFolder => RootSavePath / "Lost Ships";

	public static AbsolutePath ShipsCacheFolder => RootSavePath / "Cache" / "Ships";

	public static AbsolutePath LogsFolder => RootSavePath / "Logs";

	public static AbsolutePath MPRecordingsFolder => RootSavePath / "Recordings";

	public static AbsolutePath UserModsFolder => RootSavePath / "Mods";

	/// <summary>
	/// Lists of unique player keys, one a line, downloaded at startup from the game's host like its
	/// dynamic config and news.
	/// </summary>
	public const string BanListUrl = "https://game-host.example/ban_list.txt";

	public const string MuteListUrl = "https://game-host.example/mute_list.txt";
}
