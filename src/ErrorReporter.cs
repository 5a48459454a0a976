using System;
using System.Collections.Generic;
using System.IO;
using Halfling.Logging;

namespace Garvetix;

/// <summary>
/// Collects the game's error reports. No report server is reachable from here, so each report is
/// kept on this machine: it goes to the log, and with the files attached for crashes it is also
/// written to a report folder beside the logs.
/// </summary>
internal static class ErrorReporter
{
	/// <summary>
	/// Files to keep with the next report (data, file name), e.g. a ship that failed to load.
	/// They are written once, with that report, and then cleared.
	/// </summary>
	public static List<(byte[] Data, string Name)> AttachFilesOnCrash { get; } = new();

	public static void OnException(Exception ex)
	{
		Logger.LogError("Error report: " + ex);
		WriteReport("error", ex.ToString());
	}

	/// <summary>
	/// A multiplayer game has gone out of sync; isLocal tells whether this machine found it.
	/// </summary>
	public static void OnOutOfSync(bool isHost, bool isLocal, int inputTick, bool desyncDebuggingEnabled)
	{
		string text = $"Out of sync at input tick {inputTick}: {(isHost ? "host" : "client")}, " +
			$"found {(isLocal ? "here" : "by a peer")}, desync debugging {(desyncDebuggingEnabled ? "on" : "off")}.";
		Logger.LogError("Error report: " + text);
		WriteReport("desync", text);
	}

	private static void WriteReport(string kind, string text)
	{
		if (AttachFilesOnCrash.Count == 0)
			return;
		try
		{
			var folder = Paths.LogsFolder / $"{kind} report {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
			Directory.CreateDirectory(folder);
			File.WriteAllText(folder / "report.txt", text);
			foreach (var (data, name) in AttachFilesOnCrash)
				File.WriteAllBytes(folder / Path.GetFileName(name), data);
			AttachFilesOnCrash.Clear();
		}
		catch (Exception ex)
		{
			// A report that can't be written must not raise a second error.
			Logger.LogError("Could not write the error report: " + ex.Message);
		}
	}
}
