using Halfling.Serialization;

namespace Garvetix.Codex
{
	[ReflectiveSerialization(Explicit = true)]
	internal class CodexRules
	{
		[Serialize(Optional = true)]
		public CodexPageRules[] CodexPages = new CodexPageRules[0];

		/// <summary>
		/// IDs of the tutorial pages that must all be seen before tips are shown on startup.
		/// </summary>
		[Serialize(Optional = true)]
		public string[] TipsRequiredTutorials = new string[0];
	}
}
