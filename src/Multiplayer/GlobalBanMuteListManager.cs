/*
 * Holds process-wide sets of banned and muted player keys, filled from text lists with one key per
 * line. DownloadBanMuteLists starts both downloads without waiting, because DownloadList is async
 * void. The sets therefore fill only after the downloads complete, and failures are just logged. A
 * banned player also counts as muted.
 */
using System.Collections.Generic;
using Halfling;
using Halfling.Logging;

namespace Garvetix.Multiplayer;

internal static class GlobalBanMuteListManager
{
	private static readonly HashSet<string> s_bannedPlayers = new HashSet<string>();

	private static readonly HashSet<string> s_mutedPlayers = new HashSet<string>();

	public static bool IsPlayerBanned(string uniquePlayerKey)
	{
		lock (GlobalBanMuteListManager.s_bannedPlayers)
		{
			return GlobalBanMuteListManager.s_bannedPlayers.Contains(uniquePlayerKey);
		}
	}

	public static bool IsPlayerMuted(string uniquePlayerKey)
	{
		// Takes the muted lock and then the banned lock; every other method takes only one of
		// these locks, so this pair is never taken in the opposite order.
		lock (GlobalBanMuteListManager.s_mutedPlayers)
		{
			lock (GlobalBanMuteListManager.s_bannedPlayers)
			{
				return GlobalBanMuteListManager.s_mutedPlayers.Contains(uniquePlayerKey) || GlobalBanMuteListManager.s_bannedPlayers.Contains(uniquePlayerKey);
			}
		}
	}

	public static void DownloadBanMuteLists(string banListUrl, string muteListUrl)
	{
		GlobalBanMuteListManager.DownloadList(banListUrl, GlobalBanMuteListManager.s_bannedPlayers);
		GlobalBanMuteListManager.DownloadList(muteListUrl, GlobalBanMuteListManager.s_mutedPlayers);
	}

	/// <summary>
	/// Callers cannot await this method; the set is filled later, when the download task completes.
	/// </summary>
	internal static async void DownloadList(string url, HashSet<string> players)
	{
		try
		{
			System.Uri uri = new System.Uri(url);
			// A file URI whose file is missing returns quietly, without the logging that other
			// failures get.
			if (uri.IsFile && !System.IO.File.Exists(uri.LocalPath))
			{
				return;
			}
			System.IO.TextReader reader = new System.IO.StreamReader(await Util.DownloadFileAsync(uri));
			try
			{
				// Holds the lock for the whole read, so IsPlayerBanned or IsPlayerMuted calls wait
				// until the list is fully loaded.
				lock (players)
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						// Each line is trimmed of surrounding whitespace before it is added, and
						// duplicate lines collapse in the set.
						players.Add(line.Trim());
					}
				}
			}
			finally
			{
				if (reader != null)
				{
					((System.IDisposable)reader).Dispose();
				}
			}
		}
		catch (System.Exception value)
		{
			Logger.Log(value.ToString());
		}
	}
}
