using System.Collections.Generic;
using System.IO;
using Garvetix.Localization;
using Halfling.IO;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>String lookup over the game's strings folder and a mod's, as the loading screen sets them up.</summary>
	[Collection(WorkingFolder.Name)]
	public class StringsTests
	{
		const string Head = "__Name = \"{0}\";\n__DebugOnly = false;\n";

		static void LoadStrings(TempFolder tmp, string language)
		{
			tmp.Write("Strings/en.rules", string.Format(Head, "English") +
				"StringsTest { Close = Close; OnlyEnglish = \"In English\"; Blank = \"Blank in English\"; Fmt = \"{0} of {1}\"; Named = \"{count:N0} ships of {name}\"; }");
			tmp.Write("Strings/de.rules", string.Format(Head, "Deutsch") + "StringsTest { Close = Schliessen; Blank = \"\"; }");
			tmp.Write("Mod/de.rules", string.Format(Head, "Deutsch") + "StringsTest { Close = Zu; }");
			Strings.AddStringsFolder(new AbsolutePath(Path.Combine(tmp.Path, "Strings")));
			Strings.AddStringsFolder(new AbsolutePath(Path.Combine(tmp.Path, "Mod")));
			Settings.Language = language;
			Strings.AfterModsApplied();
		}

		[Fact]
		public void TextFallsBackToEnglishThenToTheKey()
		{
			using var tmp = new TempFolder();
			LoadStrings(tmp, "de");

			// The mod's folder, added later, wins over the game's.
			Assert.Equal("Zu", Strings.GetText("StringsTest/Close"));
			Assert.Equal("In English", Strings.GetText("StringsTest/OnlyEnglish"));
			// An untranslated (empty) entry falls back to English too.
			Assert.Equal("Blank in English", Strings.GetText("StringsTest/Blank"));
			Assert.False(Strings.TryGetText("StringsTest/Nothing", out _));
			Assert.Equal("StringsTest/Nothing", Strings.GetText("StringsTest/Nothing"));

			// A key string follows a change of language.
			var close = Strings.KeyString("StringsTest/Close");
			Assert.Equal("Zu", close.Text);
			Strings.LoadLanguage("en");
			Assert.Equal("Close", close.Text);
			Assert.Equal("en", Settings.Language);
		}

		[Fact]
		public void FormatsFillTheTextOrLeaveItAsItIs()
		{
			using var tmp = new TempFolder();
			LoadStrings(tmp, "en");

			Assert.Equal("1 of 2", Strings.FormatText("StringsTest/Fmt", 1, 2));
			Assert.Equal("{0} of {1}", Strings.FormatText("StringsTest/Fmt", 1));
			Assert.Equal("1,200 ships of Red", Strings.NamedFormatText("StringsTest/Named",
				new Dictionary<string, object?> { ["name"] = "Red", ["count"] = 1200 }));
		}
	}
}
