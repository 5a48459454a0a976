// Stands in for the Steam API (Steamworks): Workshop items (SteamUGC), cloud storage (SteamRemoteStorage)
// and their callback structs. Without the Steam client nothing is subscribed or stored.

namespace Steamworks;

/// <summary>The id of a Workshop item; ToString gives the number (the game keeps it as a mod's id).</summary>
public readonly struct PublishedFileId_t : IEquatable<PublishedFileId_t>
{
	public readonly ulong m_PublishedFileId;

	public PublishedFileId_t(ulong value) => m_PublishedFileId = value;

	public bool Equals(PublishedFileId_t other) => m_PublishedFileId == other.m_PublishedFileId;
	public override bool Equals(object? obj) => obj is PublishedFileId_t other && Equals(other);
	public override int GetHashCode() => m_PublishedFileId.GetHashCode();
	public override string ToString() => m_PublishedFileId.ToString();
}

[Flags]
public enum EItemState
{
	k_EItemStateNone = 0,
	k_EItemStateInstalled = 4,
}

public static class SteamUGC
{
	/// <summary>No user is signed in, so nothing is subscribed.</summary>
	public static uint GetNumSubscribedItems() => 0u;

	/// <summary>Nothing is subscribed: no entry of the array is written, 0 is returned.</summary>
	public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries) => 0u;

	/// <summary>An item that is not subscribed has no state flags.</summary>
	public static uint GetItemState(PublishedFileId_t nPublishedFileID) => (uint)EItemState.k_EItemStateNone;

	/// <summary>No item is installed, so there is no install info.</summary>
	public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
	{
		punSizeOnDisk = 0ul;
		pchFolder = "";
		punTimeStamp = 0u;
		return false;
	}

	/// <summary>Without the client the call is refused (Invalid) and never answers.</summary>
	public static SteamAPICall_t SubscribeItem(PublishedFileId_t nPublishedFileID) => SteamAPICall_t.Invalid;

	/// <summary>Without the client the call is refused (Invalid) and never answers.</summary>
	public static SteamAPICall_t UnsubscribeItem(PublishedFileId_t nPublishedFileID) => SteamAPICall_t.Invalid;
}

public static class SteamRemoteStorage
{
	/// <summary>No user is signed in, so there is no cloud quota: both are 0.</summary>
	public static bool GetQuota(out ulong pnTotalBytes, out ulong puAvailableBytes)
	{
		pnTotalBytes = 0ul;
		puAvailableBytes = 0ul;
		return false;
	}
}

/// <summary>The answer to SubscribeItem.</summary>
public struct RemoteStorageSubscribePublishedFileResult_t
{
	public EResult m_eResult;
}

/// <summary>Raised when the user subscribes to an item; never raised without the Steam client.</summary>
public struct RemoteStoragePublishedFileSubscribed_t
{
}

/// <summary>Raised when the user unsubscribes from an item; never raised without the Steam client.</summary>
public struct RemoteStoragePublishedFileUnsubscribed_t
{
}

/// <summary>Raised when an item finishes installing; never raised without the Steam client.</summary>
public struct ItemInstalled_t
{
}
