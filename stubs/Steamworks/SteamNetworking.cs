// Stands in for the Steam API (Steamworks): peer-to-peer messages (SteamNetworkingMessages,
// SteamNetworkingUtils), peer identities and message structs. Without the Steam client nothing is sent or received.

using System.Runtime.InteropServices;

namespace Steamworks;

/// <summary>Who a peer is: here always a Steam user id (0 when unset).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SteamNetworkingIdentity : IEquatable<SteamNetworkingIdentity>
{
	private ulong _steamID64;

	public void SetSteamID(CSteamID steamID) => _steamID64 = steamID.m_SteamID;

	public CSteamID GetSteamID() => new CSteamID(_steamID64);

	public bool Equals(SteamNetworkingIdentity other) => _steamID64 == other._steamID64;
	public override bool Equals(object? obj) => obj is SteamNetworkingIdentity other && Equals(other);
	public override int GetHashCode() => _steamID64.GetHashCode();
	public override string ToString() => _steamID64 == 0ul ? "invalid" : $"steamid:{_steamID64}";
}

/// <summary>A received message, as Steam lays it out in native memory (only the fields the game reads).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SteamNetworkingMessage_t
{
	public nint m_pData;
	public int m_cbSize;
	public SteamNetworkingIdentity m_identityPeer;

	/// <summary>
	/// Gives a received message back to Steam. This stand-in never hands out a message, so any
	/// pointer given here is not one of its own.
	/// </summary>
	public static void Release(nint pMsg)
		=> throw new ArgumentException("Not a message received from Steam: without the Steam client none are.", nameof(pMsg));
}

/// <summary>Raised when a peer first sends to this user; never raised without the Steam client.</summary>
public struct SteamNetworkingMessagesSessionRequest_t
{
	public SteamNetworkingIdentity m_identityRemote;
}

public static class Constants
{
	public const int k_nSteamNetworkingSend_NoNagle = 1;
	public const int k_nSteamNetworkingSend_NoDelay = 4;
}

public static class SteamNetworkingMessages
{
	/// <summary>Without the Steam client there is no connection to send through.</summary>
	public static EResult SendMessageToUser(ref SteamNetworkingIdentity identityRemote, nint pubData, uint cubData, int nSendFlags, int nRemoteChannel)
		=> EResult.k_EResultNoConnection;

	/// <summary>Nothing ever arrives without the Steam client: no message is written, 0 is returned.</summary>
	public static int ReceiveMessagesOnChannel(int nLocalChannel, nint[] ppOutMessages, int nMaxMessages) => 0;

	/// <summary>No session request ever arrives here, so there is no session to accept.</summary>
	public static bool AcceptSessionWithUser(ref SteamNetworkingIdentity identityRemote) => false;
}

public static class SteamNetworkingUtils
{
	public static void InitRelayNetworkAccess()
	{
		// No Steam client: there is no relay network to reach.
	}

	/// <summary>Without the Steam client no networking library is loaded to take the value.</summary>
	public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, nint scopeObj,
		ESteamNetworkingConfigDataType eDataType, nint pArg) => false;
}

public enum ESteamNetworkingConfigValue
{
	k_ESteamNetworkingConfig_SendRateMin = 10,
	k_ESteamNetworkingConfig_SendRateMax = 11,
}

public enum ESteamNetworkingConfigScope
{
	k_ESteamNetworkingConfig_Global = 1,
}

public enum ESteamNetworkingConfigDataType
{
	k_ESteamNetworkingConfig_Int32 = 1,
	k_ESteamNetworkingConfig_Float = 3,
}
