using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Garvetix.Generators.Planets;
using Halfling;
using Halfling.Geometry;
using Halfling.Performance;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>
	/// The switches that the program reads from its process's command line: each run starts a
	/// process of its own (this test assembly, see Program.cs) that starts the program with them.
	/// </summary>
	public class CommandLineTests
	{
		internal const string ReportSwitch = "--report-game";

		[Fact]
		public void HeadlessWithoutModsOnTwoCoresUnderItsOwnCaption()
		{
			string report = RunGameProcess("--headless", "--no-mods", "--cores", "2", "--caption", "Fleet Test");
			Assert.Contains("Caption: Fleet Test\n", report);
			Assert.Contains("Platform: HeadlessPlatform\n", report);
			Assert.Contains("Audio: NullAudioManager\n", report);
			Assert.Contains("Helper threads: 1\n", report);
			// The enabled mod in the user's folder is not loaded.
			Assert.Contains("Running in --no-mods mode. All mods have been disabled.", report);
			Assert.Contains("Loaded mods: 0\n", report);
		}

		[Fact]
		public void NoAudioAndNoPlanets()
		{
			string report = RunGameProcess("--no-audio", "--no-planets");
			Assert.Contains("Not using audio as specified on the command-line.", report);
			Assert.Contains("Audio: NullAudioManager\n", report);
			Assert.Contains("Platform: Platform\n", report);
			Assert.Contains("Planet draws: 0\n", report);
			Assert.Contains("Loaded mods: 1\n", report);
		}

		/// <summary>Runs the program in a process of its own with these switches and returns its report.</summary>
		static string RunGameProcess(params string[] args)
		{
			var self = new Uri(typeof(CommandLineTests).Assembly.CodeBase!).LocalPath;
			var info = new ProcessStartInfo(Process.GetCurrentProcess().MainModule!.FileName,
				string.Join(" ", new[] { self, "--nosteam", ReportSwitch }.Concat(args).Select(a => "\"" + a + "\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				WorkingDirectory = TestApp.Root,
			};
			using var process = Process.Start(info)!;
			string output = process.StandardOutput.ReadToEnd();
			Assert.True(process.WaitForExit(120_000));
			Assert.Equal(0, process.ExitCode);
			return output;
		}

		/// <summary>
		/// In the process started by <see cref="RunGameProcess"/>: starts the program with an enabled
		/// mod in the user's folder, and prints what the switches set up, then the program's log.
		/// </summary>
		internal static int ReportGame(string[] args)
		{
			using var game = new GameFixture(args.Where(a => a != "--nosteam" && a != ReportSwitch).ToArray(), folder =>
			{
				string mod = Directory.CreateDirectory(Path.Combine(folder, "Mods", "fleet")).FullName;
				File.WriteAllText(Path.Combine(mod, "mod.rules"), "ID = \"tester.fleet\"; Name = \"Fleet\"; CompatibleGameVersions [ \"0.25.2\" ]");
				File.WriteAllText(Path.Combine(folder, "settings.rules"), $"GameSettings = {{ EnabledMods = [ \"{mod}\" ]; }};");
			});
			Console.Write(game.Run(() =>
			{
				long draws = App.Graphics.DrawCalls;
				using (var planet = new Planet(new PlanetStyleRules(), new IntVector2(16, 16), 1))
					planet.Draw(new RotRect(Vector2.Zero, new Vector2(16, 16), Direction.Zero), new Vector3(-1, -1, 1), App.Clock.Time);
				return $"Caption: {App.Window.Caption}\nPlatform: {App.Platform.GetType().Name}\nAudio: {App.Audio.GetType().Name}\n"
					+ $"Helper threads: {FastParallel.ThreadCount}\nLoaded mods: {GameApp.Assets.LoadedMods.Count}\n"
					+ $"Planet draws: {App.Graphics.DrawCalls - draws}\n" + TestWidgets.ReadLog();
			}));
			return 0;
		}
	}
}
