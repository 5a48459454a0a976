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

	/// <summary>Without the client no item can be created: the call is refused (Invalid) and never answers.</summary>
	public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType) => SteamAPICall_t.Invalid;

	/// <summary>Without the client there is no update to start: the handle is invalid.</summary>
	public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID) => UGCUpdateHandle_t.Invalid;

	/// <summary>An invalid update handle takes nothing: false.</summary>
	public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle) => false;

	/// <summary>An invalid update handle takes nothing: false.</summary>
	public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription) => false;

	/// <summary>An invalid update handle takes nothing: false.</summary>
	public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder) => false;

	/// <summary>An invalid update handle takes nothing: false.</summary>
	public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile) => false;

	/// <summary>Without the client nothing is submitted: the call is refused (Invalid) and never answers.</summary>
	public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote) => SteamAPICall_t.Invalid;
}

/// <summary>The kind of a Workshop item (only those the game creates).</summary>
public enum EWorkshopFileType
{
	k_EWorkshopFileTypeCommunity = 0,
}

/// <summary>The handle of one update of a Workshop item.</summary>
public readonly struct UGCUpdateHandle_t : IEquatable<UGCUpdateHandle_t>
{
	public static readonly UGCUpdateHandle_t Invalid = new UGCUpdateHandle_t(0xffffffffffffffff);

	public readonly ulong m_UGCUpdateHandle;

	public UGCUpdateHandle_t(ulong value) => m_UGCUpdateHandle = value;

	public bool Equals(UGCUpdateHandle_t other) => m_UGCUpdateHandle == other.m_UGCUpdateHandle;
	public override bool Equals(object? obj) => obj is UGCUpdateHandle_t other && Equals(other);
	public override int GetHashCode() => m_UGCUpdateHandle.GetHashCode();
	public static bool operator ==(UGCUpdateHandle_t a, UGCUpdateHandle_t b) => a.Equals(b);
	public static bool operator !=(UGCUpdateHandle_t a, UGCUpdateHandle_t b) => !a.Equals(b);
}

/// <summary>The answer to CreateItem.</summary>
public struct CreateItemResult_t
{
	public EResult m_eResult;
	public PublishedFileId_t m_nPublishedFileId;
	public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
}

/// <summary>The answer to SubmitItemUpdate.</summary>
public struct SubmitItemUpdateResult_t
{
	public EResult m_eResult;
	public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
	public PublishedFileId_t m_nPublishedFileId;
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
