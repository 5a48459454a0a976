/*
 * Tests the settings file. The GameSettings node is written as the app saves it, then read back
 * through GameApp's private GetSettingsFile and Settings.ReadFrom. A second test reads an older
 * file whose InitState sits under Preferences. A third checks how RemoveOldFiles prunes logs by
 * last write time.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Halfling;
using Halfling.IO;
using Halfling.ObjectText;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>The settings file, written as GameApp.SaveSettings writes it and read back as the app reads it at start.</summary>
	[Collection(WorkingFolder.Name)]
	public class SettingsFileTests
	{
		// GameApp.GetSettingsFile needs nothing of the app, which can't be started here.
		static OTFile ReadSettingsFile(string path)
		{
			// GetUninitializedObject makes a GameApp without running any constructor, so the
			// private method can be called without starting the app.
			var app = FormatterServices.GetUninitializedObject(typeof(GameApp));
			var method = typeof(GameApp).GetMethod("GetSettingsFile", BindingFlags.NonPublic | BindingFlags.Instance)!;
			return (OTFile)method.Invoke(app, new object[] { new FilePath(path) })!;
		}

		/// <summary>
		/// Only the file's GameSettings node goes to Settings.ReadFrom; other top-level nodes such
		/// as Preferences are left to their own readers.
		/// </summary>
		static void ReadSettings(OTFile file)
			=> Settings.ReadFrom(App.ObjectTextSerializer.CreateGenericSerialReader(file.MakeAtPath("GameSettings")));

		[Fact]
		public void SavedSettingsReadBack()
		{
			using var tmp = new TempFolder();
			// Values unlike those set after saving, so the asserts pass only if the file restores
			// them.
			Settings.KeepLogFiles = 3;
			Settings.InitState = GameApp.InitialState.MultiplayerLobby;
			Settings.EnabledMods = new HashSet<AbsolutePath> { new AbsolutePath("Mods/a") };
			Settings.BannedPlayers = new HashSet<string> { "76561190000000001" };
			var file = new OTFile();
			Settings.WriteTo(App.ObjectTextSerializer.CreateGenericSerialWriter(file.MakeAtPath("GameSettings")));
			file.SaveAs(Path.Combine(tmp.Path, "settings.rules"));

			Settings.KeepLogFiles = 10;
			Settings.InitState = GameApp.InitialState.MainMenu;
			Settings.EnabledMods = new HashSet<AbsolutePath>();
			Settings.BannedPlayers = new HashSet<string>();
			ReadSettings(ReadSettingsFile(Path.Combine(tmp.Path, "settings.rules")));

			Assert.Equal(3, Settings.KeepLogFiles);
			Assert.Equal(GameApp.InitialState.MultiplayerLobby, Settings.InitState);
			Assert.Equal(new[] { new AbsolutePath("Mods/a") }, Settings.EnabledMods);
			Assert.Equal(new[] { "76561190000000001" }, Settings.BannedPlayers);
		}

		[Fact]
		public void OldFilesAreMigratedAndBadValuesSkipped()
		{
			using var tmp = new TempFolder();
			// An older game kept InitState among the engine's preferences, typed by the old names.
			string path = tmp.Write("settings.rules",
				"GameSettings { KeepLogFiles = lots; AutoSave = false; }\n" +
				"Preferences { E0 { Key = InitState; Type = \"StarWright.StarWrightApp+InitialState, StarWright\"; Value = LoadLastSave; } }");
			// "lots" can't be read as a number, so KeepLogFiles keeps this 10, while AutoSave's
			// true is overwritten by the file's false.
			Settings.KeepLogFiles = 10;
			Settings.AutoSave = true;
			Settings.InitState = GameApp.InitialState.MainMenu;

			var file = ReadSettingsFile(path);
			// Preferences are read before GameSettings; in that order the old InitState entry is
			// expected to move into Settings and leave Preferences.
			App.Preferences.ReadFrom(App.ObjectTextSerializer.CreateGenericSerialReader(file.MakeAtPath("Preferences")));
			ReadSettings(file);

			Assert.Equal(GameApp.InitialState.LoadLastSave, Settings.InitState);
			Assert.False(App.Preferences.ContainsKey("InitState"));
			Assert.Equal(10, Settings.KeepLogFiles);
			Assert.False(Settings.AutoSave);

			// No file: the defaults stay.
			Assert.Empty(ReadSettingsFile(Path.Combine(tmp.Path, "none.rules")));
		}

		[Fact]
		public void RemoveOldFilesKeepsTheNewest()
		{
			using var tmp = new TempFolder();
			// Log i is written i days after log 0, so log 3 is the newest and log 0 the oldest.
			for (int i = 0; i < 4; i++)
				File.SetLastWriteTimeUtc(tmp.Write($"Logs/log {i}.txt", ""), new System.DateTime(2024, 1, 1 + i));
			tmp.Write("Logs/notes.md", "");
			var deleted = new List<string>();

			// Keeping 2 of the 4 logs removes log 0 and log 1, and the callback gets them newest
			// first.
			GameApp.RemoveOldFiles(Path.Combine(tmp.Path, "Logs"), ".txt", 2, deleted.Add);
			Assert.Equal(new[] { "log 2.txt", "log 3.txt", "notes.md" }, Directory.GetFiles("Logs").Select(Path.GetFileName).OrderBy(n => n));
			Assert.Equal(new[] { "log 1.txt", "log 0.txt" }, deleted.Select(Path.GetFileName));

			// A keep count of 0 removes every .txt file; notes.md stays because only the extension
			// given is pruned.
			GameApp.RemoveOldFiles(Path.Combine(tmp.Path, "Logs"), ".txt", 0);
			Assert.Equal(new[] { "notes.md" }, Directory.GetFiles("Logs").Select(Path.GetFileName));

			// A missing folder is logged, not thrown.
			GameApp.RemoveOldFiles(Path.Combine(tmp.Path, "none"), ".txt", 0);
		}
	}
}
