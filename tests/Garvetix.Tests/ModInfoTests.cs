/*
 * Writes mod folders into a temporary folder, loads them through ModInfo, and checks the loaded
 * IDs, install sources, version checks, reported errors and the patches the mods apply to a rules
 * tree. Load writes one mod.rules and loads it as a user's mod. The tests belong to one xUnit
 * collection, so they don't run in parallel with its other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvetix.Mods;
using Halfling.IO;
using Halfling.ObjectText;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>Mods found in the game's and the user's mods folders, as the loading screen reads and applies them.</summary>
	[Collection(WorkingFolder.Name)]
	public class ModInfoTests
	{
		/// <summary>
		/// The versions go into the list as given, so callers quote each one; an empty string gives
		/// an empty list.
		/// </summary>
		static string ModRules(string id, string versions, string extra = "")
			=> $"ID = \"{id}\"; Name = \"{id}\"; CompatibleGameVersions [ {versions} ] {extra}";

		/// <summary>
		/// Doubled braces are literal braces in the interpolated string: the result is one
		/// Overrides action on Ships/Scout.
		/// </summary>
		static string Speed(int speed)
			=> $"Actions [ {{ Type = Overrides; OverrideIn = Ships/Scout; Overrides {{ Speed = {speed}; }} }} ]";

		[Fact]
		public void EnabledModsLoadInIDOrderAndPatchTheRules()
		{
			using var tmp = new TempFolder();
			// The folder names sort the other way from the IDs, so a load order by folder would
			// put tester.b first.
			tmp.Write("Mods/a_second/mod.rules", ModRules("tester.b", "\"0.25.2\"", Speed(9)));
			// A mod one folder deeper (as some downloads unpack) is found too.
			tmp.Write("Mods/b_first/inner/mod.rules", ModRules("tester.a", "\"0.25.1\"", Speed(7) + " ModifiesMultiplayer = false;"));
			tmp.Write("Mods/off/mod.rules", ModRules("tester.off", "\"0.25.2\""));
			tmp.Write("Mods/old/mod.rules", ModRules("tester.old", "\"0.24.0\""));
			tmp.Write("config/Garvetix/Mods/mine/mod.rules", ModRules("tester.user", "\"0.25.2\""));
			// Mods/off is left out of the set, so it is not loaded; Mods/old is enabled but lists
			// only 0.24.0.
			Settings.EnabledMods = new HashSet<AbsolutePath>
			{
				new AbsolutePath("Mods/a_second"), new AbsolutePath("Mods/b_first"), new AbsolutePath("Mods/old"),
				new AbsolutePath(Path.Combine(tmp.Path, "config/Garvetix/Mods/mine")),
			};

			var errors = new List<(string, string)>();
			var mods = ModInfo.LoadMods(true, true, out bool autoDisabled, errors);

			Assert.Empty(errors);
			Assert.Equal(new[] { "tester.a", "tester.b", "tester.user" }, mods.Select(m => m.ID));
			Assert.Equal(new[] { ModInstallSource.BuiltIn, ModInstallSource.BuiltIn, ModInstallSource.User }, mods.Select(m => m.InstallSource).ToArray());
			Assert.False(mods[0].ModifiesGameplay);
			// The incompatible mod is switched off in the settings.
			Assert.True(autoDisabled);
			Assert.DoesNotContain(new AbsolutePath("Mods/old"), Settings.EnabledMods);

			var rules = new OTFile(new StringReader("Ships { Scout { Speed = 5; } }"));
			foreach (var mod in mods)
				mod.ApplyPreLoadMods(rules);
			// tester.a sets Speed to 7 and tester.b then sets it to 9, so the last mod in order
			// wins.
			Assert.Equal("9", ((OTFieldNode)rules.FindAtPath("Ships/Scout/Speed")).Value);
		}

		static ModInfo Load(TempFolder tmp, string folder, string rules, IList<(string, string)>? errors = null)
		{
			tmp.Write(folder + "/mod.rules", rules);
			// The bool result is dropped, so a failed load with an error list returns a null mod.
			ModInfo.TryLoadMod(Path.Combine(tmp.Path, folder), ModInstallSource.User, null, out var mod, errors);
			return mod!;
		}

		[Fact]
		public void ModsAreCompatibleWithThisOrAListedEarlierVersionOnly()
		{
			using var tmp = new TempFolder();
			Assert.True(Load(tmp, "a", ModRules("t.a", "\"0.25.2\"")).IsCompatibleWithGameVersion());
			// Neither listed version is 0.25.2, yet 0.25.0 in the list is enough.
			Assert.True(Load(tmp, "b", ModRules("t.b", "\"0.9\", \"0.25.0\"")).IsCompatibleWithGameVersion());
			Assert.False(Load(tmp, "c", ModRules("t.c", "\"0.24.0\"")).IsCompatibleWithGameVersion());
			Assert.False(Load(tmp, "d", "ID = t.d; Name = D;").IsCompatibleWithGameVersion());
		}

		[Fact]
		public void BadModsAreReportedOrThrownAndFoldersWithoutModRulesSkipped()
		{
			using var tmp = new TempFolder();
			var errors = new List<(string, string)>();
			// The ID needs an author and a name on either side of a period.
			foreach (var id in new[] { ".b", "a." })
				Assert.Null(Load(tmp, "bad" + id, $"ID = \"{id}\"; Name = N;", errors));
			// Each error is keyed by its folder name, "bad" joined with the ID.
			Assert.Equal(new[] { "bad.b", "bada." }, errors.Select(e => e.Item1));
			Assert.Contains("author_name.mod_name", errors[0].Item2);

			// Without an error list the failure is thrown.
			Assert.ThrowsAny<Exception>(() => Load(tmp, "noname", "ID = a.b;"));

			// No mod.rules, or one hidden among two subfolders: not a mod, and no error.
			tmp.Write("two/x/mod.rules", ModRules("t.x", "\"0.25.2\""));
			Directory.CreateDirectory(Path.Combine(tmp.Path, "two/y"));
			Assert.False(ModInfo.TryLoadMod(Path.Combine(tmp.Path, "two"), ModInstallSource.User, null, out _, errors));
			// Only the two errors from the bad IDs are in the list: the folder with two subfolders
			// adds none.
			Assert.Equal(2, errors.Count);
		}

		[Fact]
		public void AFailingActionNamesTheMod()
		{
			using var tmp = new TempFolder();
			var mod = Load(tmp, "m", ModRules("t.broken", "", "Actions [ { Type = Remove; Remove = Nope; } ]"));
			var ex = Assert.ThrowsAny<Exception>(() => mod.ApplyPreLoadMods(new OTFile()));
			Assert.Equal("Error loading mod: t.broken", ex.Message);
			// The exception names the mod's ID and keeps the KeyNotFoundException from the Remove
			// action as its inner exception.
			Assert.IsType<KeyNotFoundException>(ex.InnerException);
		}
	}
}
