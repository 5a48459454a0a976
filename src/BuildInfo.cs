using System;
using System.IO;

namespace Garvetix;

/// <summary>
/// Facts about the build that is running: when its assembly was built, and the commit of the work
/// tree it runs from.
/// </summary>
internal static class BuildInfo
{
	/// <summary>
	/// The time the game's assembly was written by the build.
	/// </summary>
	public static DateTime BuildDate { get; } = File.GetLastWriteTime(typeof(BuildInfo).Assembly.Location);

	/// <summary>
	/// The commit checked out in the git work tree of the working folder (the project's root, where
	/// the game finds its Data folder), or empty when the game runs outside a work tree.
	/// </summary>
	public static string GitCommitHash => s_gitCommitHash ??= ReadGitCommitHash(Path.Combine(Environment.CurrentDirectory, ".git"));

	private static string? s_gitCommitHash;

	private static string ReadGitCommitHash(string gitFolder)
	{
		string headFile = Path.Combine(gitFolder, "HEAD");
		if (!File.Exists(headFile))
			return "";

		// HEAD holds either a commit hash (detached) or "ref: refs/heads/<branch>"; a branch's
		// commit is in its loose ref file or, after git packs refs, in packed-refs.
		string head = File.ReadAllText(headFile).Trim();
		if (!head.StartsWith("ref: ", StringComparison.Ordinal))
			return head;

		string refName = head.Substring(5);
		string refFile = Path.Combine(gitFolder, refName);
		if (File.Exists(refFile))
			return File.ReadAllText(refFile).Trim();

		string packedRefs = Path.Combine(gitFolder, "packed-refs");
		if (File.Exists(packedRefs))
		{
			foreach (string line in File.ReadAllLines(packedRefs))
			{
				if (line.EndsWith(" " + refName, StringComparison.Ordinal))
					return line.Substring(0, line.IndexOf(' '));
			}
		}
		return "";
	}
}
