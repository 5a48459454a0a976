using System;
using System.Linq;
using System.Reflection;

namespace Garvetix.Tests
{
	/// <summary>
	/// Runs this assembly's tests with xunit's console runner inside this process, so that the
	/// program under test sees this process's command line. tests/run gives it --nosteam, as the
	/// README's start command gives the game: the Steam restart check stays in force.
	/// Usage: Garvetix.Tests.exe --nosteam &lt;path of xunit.console.exe&gt; [xunit options]
	/// (or Garvetix.Tests.exe --nosteam --mp-client &lt;host's port&gt; [direct]: see <see cref="MultiplayerClient"/>; or
	/// Garvetix.Tests.exe --nosteam --report-game [game switches]: see <see cref="CommandLineTests"/>; or
	/// Garvetix.Tests.exe --nosteam --hud-process media|restart &lt;path&gt;: see <see cref="MediaTests"/>)
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			// The client of the multiplayer tests runs as a second process of this assembly.
			if (args.Length > 1 && args[1] == "--mp-client")
				return MultiplayerClient.Run(int.Parse(args[2]), args.Length > 3 && args[3] == "direct");
			// A test's own process for the program's command-line switches (see CommandLineTests).
			if (args.Length > 1 && args[1] == CommandLineTests.ReportSwitch)
				return CommandLineTests.ReportGame(args);
			// A test's own process for the jobs that leave the program's window (see MediaTests).
			if (args.Length > 3 && args[1] == MediaTests.Switch)
				return MediaTests.Run(args);
			var runner = Assembly.LoadFrom(args[1]);
			var runnerArgs = new[] { typeof(Program).Assembly.Location }.Concat(args.Skip(2)).ToArray();
			return (int)runner.EntryPoint!.Invoke(null, new object[] { runnerArgs })!;
		}
	}
}
