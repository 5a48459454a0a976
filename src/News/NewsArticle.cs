using Halfling.Serialization;

namespace Garvetix.News;

/// <summary>
/// One article of the game's news, read from the news file.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class NewsArticle
{
	/// <summary>
	/// Read articles are kept by ID in Settings.ReadNewsArticles.
	/// </summary>
	[Serialize]
	public string ID = "";

	public bool IsUnread => !Settings.ReadNewsArticles.Contains(ID);
}
