using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Halfling;
using Halfling.Logging;
using Halfling.ObjectText;
using Halfling.Serialization;

namespace Garvetix.News;

/// <summary>
/// Downloads the game's news: articles, shown in the news dialog, and alerts, shown on the title
/// screen. The last news downloaded stays until the next check.
/// </summary>
internal static class NewsChecker
{
	/// <summary>
	/// The news file: lists of articles and alerts, either of which may be left out.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	private class NewsFile
	{
		[Serialize(Optional = true)]
		public List<NewsArticle> Articles = new List<NewsArticle>();

		[Serialize(Optional = true)]
		public List<NewsAlert> Alerts = new List<NewsAlert>();
	}

	public static IReadOnlyList<NewsArticle> Articles { get; private set; } = Array.Empty<NewsArticle>();

	public static IReadOnlyList<NewsAlert> Alerts { get; private set; } = Array.Empty<NewsAlert>();

	/// <summary>
	/// Raised, with a null sender, after news has been downloaded and read.
	/// </summary>
	public static event EventHandler<EventArgs>? NewsUpdated;

	/// <summary>
	/// Downloads and reads the news at the URL; true when it has an unread article. A failed
	/// download or read is logged, leaves the news as it was and gives false.
	/// </summary>
	public static async Task<bool> CheckForNews(string url)
	{
		try
		{
			var news = new NewsFile();
			using (Stream stream = await Util.DownloadFileAsync(url))
			{
				var file = new OTFile(new StreamReader(stream));
				App.ObjectTextSerializer.ReadContent(file, news, ReadFlags.None, null, null);
			}
			Articles = news.Articles;
			Alerts = news.Alerts;
		}
		catch (Exception e)
		{
			Logger.Log("Unable to check for news: " + e.Message);
			return false;
		}
		NewsUpdated?.Invoke(null, EventArgs.Empty);
		return Articles.Any(a => a.IsUnread);
	}
}
