/*
 * Tests the global ban and mute lists. Keys are read from local file URIs passed to
 * DownloadBanMuteLists and checked through IsPlayerBanned and IsPlayerMuted. DownloadList is also
 * called directly, to show that a file that doesn't exist or a string that isn't a URI adds no
 * key. Because the lists load in the background, the first test polls before it asserts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Garvetix.Multiplayer;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>
	/// Puts the class in the WorkingFolder xUnit collection, so its tests don't run in parallel
	/// with the other tests of that collection.
	/// </summary>
	[Collection(WorkingFolder.Name)]
	public class GlobalBanMuteListTests
	{
		[Fact]
		public void ListsReadFromFileUrisBanAndMuteTheirKeys()
		{
			using var tmp = new TempFolder();
			// The padded first key is still found as "1001-banned" below, so surrounding spaces
			// are trimmed from each line.
			string ban = new Uri(tmp.Write("ban.txt", "  1001-banned  \n76561190000000002\n")).AbsoluteUri;
			string mute = new Uri(tmp.Write("mute.txt", "1002-muted\n")).AbsoluteUri;

			GlobalBanMuteListManager.DownloadBanMuteLists(ban, mute);

			// The lists are read in the background.
			var clock = Stopwatch.StartNew();
			// Polls every 10 ms until a key from each file is seen, giving up after 5 seconds; the
			// asserts then fail if a list never arrived.
			while (!(GlobalBanMuteListManager.IsPlayerBanned("76561190000000002") && GlobalBanMuteListManager.IsPlayerMuted("1002-muted")) && clock.ElapsedMilliseconds < 5000)
				Thread.Sleep(10);
			Assert.True(GlobalBanMuteListManager.IsPlayerBanned("1001-banned"));
			Assert.True(GlobalBanMuteListManager.IsPlayerBanned("76561190000000002"));
			Assert.False(GlobalBanMuteListManager.IsPlayerBanned("1002-muted"));
			// A banned player counts as muted too.
			Assert.True(GlobalBanMuteListManager.IsPlayerMuted("1001-banned"));
			Assert.True(GlobalBanMuteListManager.IsPlayerMuted("1002-muted"));
			Assert.False(GlobalBanMuteListManager.IsPlayerMuted("1003-other"));
		}

		[Fact]
		public void AMissingOrUnreachableListIsSkipped()
		{
			using var tmp = new TempFolder();
			var players = new System.Collections.Generic.HashSet<string>();
			// Points at a file in the temp folder that is never written.
			GlobalBanMuteListManager.DownloadList(new Uri(Path.Combine(tmp.Path, "none.txt")).AbsoluteUri, players);
			GlobalBanMuteListManager.DownloadList("not a url", players);
			Assert.Empty(players);
		}
	}
}
