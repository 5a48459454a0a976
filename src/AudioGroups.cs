using Halfling.Audio;

namespace Garvetix;

/// <summary>
/// The game's audio groups. Master holds the other three, so its volume scales all sound. Their
/// volumes are set by Settings once the groups exist (Settings.ApplyMasterVolume and the others).
/// </summary>
internal static class AudioGroups
{
	public static bool IsInitialized { get; private set; }

	public static AudioGroup Master { get; private set; } = null!;

	public static AudioGroup Effects { get; private set; } = null!;

	public static AudioGroup Music { get; private set; } = null!;

	public static AudioGroup Interface { get; private set; } = null!;

	/// <summary>
	/// Creates the groups on the app's audio manager; called once, at the start of the app.
	/// </summary>
	public static void Init()
	{
		Master = Halfling.App.Audio.CreateAudioGroup(nameof(Master));
		Effects = Halfling.App.Audio.CreateAudioGroup(nameof(Effects), Master);
		Music = Halfling.App.Audio.CreateAudioGroup(nameof(Music), Master);
		Interface = Halfling.App.Audio.CreateAudioGroup(nameof(Interface), Master);
		IsInitialized = true;
	}
}
