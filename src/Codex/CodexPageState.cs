using System;

namespace Garvetix.Codex
{
	/// <summary>
	/// What the player has done with a codex page, kept by page ID in Settings.CodexPageStates.
	/// </summary>
	[Flags]
	internal enum CodexPageState
	{
		Seen = 1,
		Hidden = 2,
	}
}
