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

	[Serialize]
	public string Title = "";

	/// <summary>
	/// The body, with the text renderer's XML formatting.
	/// </summary>
	[Serialize]
	public string Text = "";

	/// <summary>
	/// A page to read more, opened from the news dialog; none when left out.
	/// </summary>
	[Serialize(Optional = true)]
	public string? URL;

	public bool IsUnread => !Settings.ReadNewsArticles.Contains(ID);
}
