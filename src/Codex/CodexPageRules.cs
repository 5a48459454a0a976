using Halfling.Serialization;

namespace Garvetix.Codex
{
	/// <summary>
	/// One page of the codex: a tutorial page, or a tip that can be shown on startup.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class CodexPageRules
	{
		/// <summary>
		/// The key of the page's state in Settings.CodexPageStates.
		/// </summary>
		[Serialize]
		public string ID;

		[Serialize(Optional = true)]
		public bool IsTip;

		/// <summary>
		/// A page the player has seen, or has hidden, counts as seen.
		/// </summary>
		public bool IsSeen =>
			Settings.CodexPageStates.TryGetValue(ID, out CodexPageState state) &&
			(state & (CodexPageState.Seen | CodexPageState.Hidden)) != 0;
	}
}
