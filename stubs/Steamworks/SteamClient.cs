// Stands in for the Steam API (Steamworks): the user and the client (SteamFriends, SteamUtils, SteamApps),
// the overlay and its callback struct. Without the Steam client no user is signed in and there is no overlay.

namespace Steamworks;

public static class SteamFriends
{
	/// <summary>No user is signed in, so the name is empty.</summary>
	public static string GetPersonaName() => "";

	public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
	{
		// No Steam client: there is no overlay to open.
	}

	public static void ActivateGameOverlayToWebPage(string pchURL, EActivateGameOverlayToWebPageMode eMode)
	{
		// No Steam client: there is no overlay to open.
	}
}

public static class SteamUtils
{
	/// <summary>Not a Steam Deck as far as Steam can tell: no client answers.</summary>
	public static bool IsSteamRunningOnSteamDeck() => false;

	/// <summary>No client, so no overlay.</summary>
	public static bool IsOverlayEnabled() => false;

	/// <summary>The on-screen keyboard belongs to the client, so it can't be shown.</summary>
	public static bool ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode eKeyboardMode, int nTextFieldXPosition, int nTextFieldYPosition, int nTextFieldWidth, int nTextFieldHeight) => false;
}

public static class SteamApps
{
	/// <summary>No client has a language set, so the answer is empty (the game then takes the system's).</summary>
	public static string GetCurrentGameLanguage() => "";
}

/// <summary>Raised when the overlay opens or closes; never raised without the Steam client.</summary>
public struct GameOverlayActivated_t
{
	public byte m_bActive;
}

public enum EOverlayToStoreFlag
{
	k_EOverlayToStoreFlag_None = 0,
}

public enum EActivateGameOverlayToWebPageMode
{
	k_EActivateGameOverlayToWebPageMode_Default = 0,
}

public enum EFloatingGamepadTextInputMode
{
	k_EFloatingGamepadTextInputModeModeSingleLine = 0,
	k_EFloatingGamepadTextInputModeModeMultipleLines = 1,
}

public static class SteamUser
{
	/// <summary>No one is signed in without the client: the Nil id.</summary>
	public static CSteamID GetSteamID() => CSteamID.Nil;
}
