using Garvetix.Steamworks;
using Halfling.Serialization;

namespace Garvetix.News;

/// <summary>
/// A short notice of the game's news, shown on the title screen as a link until the player hides
/// it; hidden alerts are kept by ID in Settings.HiddenNewsAlerts.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class NewsAlert
{
	[Serialize]
	public string ID = "";

	/// <summary>
	/// The link's text, with the text renderer's XML formatting.
	/// </summary>
	[Serialize]
	public string Text = "";

	[Serialize]
	public string URL = "";

	public bool IsHidden => Settings.HiddenNewsAlerts.Contains(ID);

	/// <summary>
	/// Opens the alert's page, in the Steam overlay when it is there, else in the browser.
	/// </summary>
	public void OpenAlert()
	{
		Steam.OpenURL(URL, out _);
	}
}
