// Stands in for the Steam API (Steamworks): lobbies (SteamMatchmaking) and their callback structs.
// Without the Steam client there are no lobbies: searches find nothing, joins and creations never answer.

namespace Steamworks;

public static class SteamMatchmaking
{
	/// <summary>Asks to join a lobby; without the client the call is refused (Invalid) and never answers.</summary>
	public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => SteamAPICall_t.Invalid;

	/// <summary>Asks to create a lobby; without the client the call is refused (Invalid) and never answers.</summary>
	public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) => SteamAPICall_t.Invalid;

	/// <summary>Asks for the lobby list; without the client the call is refused (Invalid) and never answers.</summary>
	public static SteamAPICall_t RequestLobbyList() => SteamAPICall_t.Invalid;

	/// <summary>No lobby list was ever received, so every index is out of range: the Nil id.</summary>
	public static CSteamID GetLobbyByIndex(int iLobby) => CSteamID.Nil;

	/// <summary>A lobby this machine is not in and knows nothing of has no known members.</summary>
	public static int GetNumLobbyMembers(CSteamID steamIDLobby) => 0;

	/// <summary>No lobby's data is known here; Steam answers 0 for an unknown lobby.</summary>
	public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => 0;

	/// <summary>No lobby's data is known here; Steam answers "" for a missing key.</summary>
	public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => "";

	/// <summary>Only a lobby's owner may set its data, and no lobby is owned here.</summary>
	public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => false;

	/// <summary>Only a lobby's members may send to its chat, and this machine is in no lobby.</summary>
	public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody) => false;

	/// <summary>No chat message was ever received here, so every entry is empty: 0 bytes, from Nil.</summary>
	public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
	{
		pSteamIDUser = CSteamID.Nil;
		peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
		return 0;
	}

	public static void LeaveLobby(CSteamID steamIDLobby)
	{
		// No Steam client: this machine is in no lobby, so there is nothing to leave.
	}

	public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter)
	{
		// No Steam client: the next RequestLobbyList is refused, so filters have nothing to narrow.
	}

	public static void AddRequestLobbyListFilterSlotsAvailable(int nSlotsAvailable)
	{
		// No Steam client: the next RequestLobbyList is refused, so filters have nothing to narrow.
	}

	public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
	{
		// No Steam client: the next RequestLobbyList is refused, so filters have nothing to narrow.
	}
}

public enum ELobbyType
{
	k_ELobbyTypePublic = 2,
}

public enum ELobbyComparison
{
	k_ELobbyComparisonEqual = 0,
}

public enum ELobbyDistanceFilter
{
	k_ELobbyDistanceFilterWorldwide = 3,
}

public enum EChatRoomEnterResponse
{
	k_EChatRoomEnterResponseSuccess = 1,
}

public enum EChatEntryType
{
	k_EChatEntryTypeInvalid = 0,
	k_EChatEntryTypeChatMsg = 1,
}

/// <summary>A message in a lobby's chat (never raised without the client).</summary>
public struct LobbyChatMsg_t
{
	public ulong m_ulSteamIDLobby;
	public ulong m_ulSteamIDUser;
	public byte m_eChatEntryType;
	public uint m_iChatID;
}

/// <summary>The answer to JoinLobby.</summary>
public struct LobbyEnter_t
{
	public uint m_EChatRoomEnterResponse;
}

/// <summary>The answer to RequestLobbyList.</summary>
public struct LobbyMatchList_t
{
	public uint m_nLobbiesMatching;
}

/// <summary>The answer to CreateLobby.</summary>
public struct LobbyCreated_t
{
	public EResult m_eResult;
	public ulong m_ulSteamIDLobby;
}
