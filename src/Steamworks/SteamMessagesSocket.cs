/*
 * Adapts Steam's connectionless messaging to the engine's IVirtualSocket and also passes IP
 * traffic through to a wrapped IP socket. Sends are routed by destination type: an IPEndPoint goes
 * to the inner socket, and a SteamEndPoint goes through SendMessageToUser on channel 0. Steam
 * messages are polled at the start of each frame, wrapped as MessageData and raised through
 * PacketReceivedAsync, the same event that packets from the IP socket are forwarded through. A
 * dictionary keeps one SteamEndPoint per peer identity, stamps it on each use and drops it after a
 * minute without traffic. Close undoes the callback and frame subscriptions made in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Halfling;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Timing;
using Steamworks;

namespace Garvetix.Steamworks
{

internal class SteamMessagesSocket : IVirtualSocket
{
	public event PacketReceiveHandler PacketReceivedAsync;
	public int MaxPacketSize => 1200; // Same as IP; in order to weed out fragmented packets which this doesn't support, and fails is some hard-to-detect ways
	public EndPoint BroadcastEndPoint => null;

	private static readonly Time EP_EXPIRE_AFTER = 60f;
	private static readonly Time EP_EXPIRE_CHECK_INTERVAL = 10f;

	/// <summary>
	/// Reused array of native message pointers, so each frame drains at most 100 messages and any
	/// others stay queued for later frames.
	/// </summary>
	private readonly nint[] _receivedMessages = new nint[100];
	/// <summary>
	/// Keeps one endpoint instance per peer, so the LastUsed stamp survives from one message to the
	/// next.
	/// </summary>
	private readonly Dictionary<SteamNetworkingIdentity, SteamEndPoint> _endPoints = new();
	private readonly IVirtualSocket _ipSocket;
	private readonly bool _ownsIPSocket;
	private Time _lastEPExpireTime;

	public SteamMessagesSocket(IVirtualSocket ipSocket, bool ownsIPSocket = true)
	{
		if (ipSocket == null) throw new ArgumentNullException(nameof(ipSocket));

		// SetConfigValue takes a pointer, so the value is passed by the address of the local
		// parameter, which stays valid for the call; global scope applies the setting to all Steam
		// networking in the process.
		void _SetConfigInt32(ESteamNetworkingConfigValue param, int value)
		{
			unsafe
			{
				SteamNetworkingUtils.SetConfigValue(param, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, 0,
					ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, (nint)(&value));
			}
		}

		static void _SetConfigFloat(ESteamNetworkingConfigValue param, float value)
		{
			unsafe
			{
				SteamNetworkingUtils.SetConfigValue(param, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, 0,
					ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Float, (nint)(&value));
			}
		}

		_ipSocket = ipSocket;
		_ipSocket.PacketReceivedAsync += OnIPMessageReceived;
		_ownsIPSocket = ownsIPSocket;

		SteamNetworkingUtils.InitRelayNetworkAccess();

		// Senders fill the buffers if they run faster than the receiver. It is important we set the
		// window/buffer sizes very big so that we don't lose packets.
		_SetConfigInt32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, Int32.MaxValue);
		_SetConfigInt32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, Int32.MaxValue);

		Steam.RegisterCallback<SteamNetworkingMessagesSessionRequest_t>(OnSessionRequest);
		// Receiving is polled from the frame loop instead of being pushed by a Steam callback.
		App.Director.FrameStarting += OnReceiveMessages;
	}

	public unsafe bool SendPacket(MessageData data, EndPoint destination)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		if (destination == null) throw new ArgumentNullException(nameof(destination));

		// Testing IP
		if (destination is IPEndPoint ipDest)
			return _ipSocket.SendPacket(data, ipDest);

		if (destination is not SteamEndPoint steamDest)
			throw new ArgumentException("Destination must be a SteamEndPoint.", nameof(destination));

		// Steam
		if (App.Clock != null)
			steamDest.LastUsed = App.Clock.Time;

		var destId = steamDest.SteamID;
		// The pooled buffer can be longer than the payload, so only data.Length bytes are sent,
		// and the buffer stays pinned while the native call runs.
		var sendBuf = data.GetStream(true).GetBuffer();
		fixed (byte* sendBufPtr = sendBuf)
		{
			EResult err = SteamNetworkingMessages.SendMessageToUser(
				ref destId,
				(nint)sendBufPtr,
				(uint)data.Length,
				Constants.k_nSteamNetworkingSend_NoNagle | Constants.k_nSteamNetworkingSend_NoDelay,
				0);

			// Any result other than OK is reported as false rather than as an exception.
			return err == EResult.k_EResultOK;
		}
	}

	public void Close()
	{
		Steam.UnregisterCallback<SteamNetworkingMessagesSessionRequest_t>(OnSessionRequest);
		App.Director.FrameStarting -= OnReceiveMessages;

		_ipSocket.PacketReceivedAsync -= OnIPMessageReceived;
		if (_ownsIPSocket)
			_ipSocket.Close();
	}

	#region Receiving

	private unsafe void OnReceiveMessages(object? o, EventArgs? e)
	{
		var now = App.Clock.Time;
		var avail = SteamNetworkingMessages.ReceiveMessagesOnChannel(0, _receivedMessages, _receivedMessages.Length);
		for (var i = 0; i < avail; i++)
		{
			var raw = System.Runtime.InteropServices.Marshal.PtrToStructure<SteamNetworkingMessage_t>(_receivedMessages[i])!;
			using (var recvdData = MessageData.Alloc((byte*)raw.m_pData, (int)raw.m_cbSize))	// Yes, this could be -1, but we won't check for that
			{
				var sender = GetEndPoint(raw.m_identityPeer);
				sender.LastUsed = now;

				// Hand it over to the bigger queue
				PacketReceivedAsync?.Invoke(recvdData, sender);
			}
			// Runs after the handlers return and recvdData is disposed, giving the native message
			// back to Steam.
			SteamNetworkingMessage_t.Release(_receivedMessages[i]);
		}

		// Periodically check for inactive SteamEndPoints and remove them
		if (now - EP_EXPIRE_CHECK_INTERVAL > _lastEPExpireTime)
		{
			ExpireEndPoints(now);
			_lastEPExpireTime = now;
		}
	}

	#endregion
	#region Callbacks

	/// <summary>
	/// Every incoming session is accepted without filtering the peer.
	/// </summary>
	private static void OnSessionRequest(SteamNetworkingMessagesSessionRequest_t request)
	{
		SteamNetworkingMessages.AcceptSessionWithUser(ref request.m_identityRemote);
	}

	// Messages transmitted from regular IP socket
	private void OnIPMessageReceived(MessageData data, EndPoint sender)
		=> PacketReceivedAsync?.Invoke(data, sender);

	#endregion
	#region EndPoint Management

	/// <summary>
	/// Creates and caches an endpoint the first time an identity is seen.
	/// </summary>
	private SteamEndPoint GetEndPoint(SteamNetworkingIdentity id)
	{
		if (!_endPoints.TryGetValue(id, out var ep))
			_endPoints.Add(id, ep = new SteamEndPoint(id));

		return ep;
	}

	private void ExpireEndPoints(Time now)
	{
		TempList<SteamNetworkingIdentity> expired = null;
		// Ids are collected first because removing entries while enumerating the dictionary would
		// throw.
		foreach (var(id, ep) in _endPoints)
		{
			// For example, an endpoint last used at 100 expires at now 161 (101 > 100) but not at
			// exactly 160.
			if (now - EP_EXPIRE_AFTER > ep.LastUsed)
			{
				expired ??= TempList<SteamNetworkingIdentity>.Alloc();
				expired.Add(id);
			}
		}

		if (expired != null)
		{
			for (var i = 0; i < expired.Count; i++)
				_endPoints.Remove(expired[i]);
			expired.Dispose();
		}
	}

	#endregion
}

}
