/*
 * Defines the contract shared by lobby back ends. Games, players and chat are exposed as data
 * sources, with an Enable/DisableAndClear lifecycle and an Update method. A default EstimatePing
 * method is included, so implementations need not supply their own.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Halfling.Gui.Components.DataBinding;
using Halfling.Network;
using Halfling.Timing;

namespace Garvetix.Multiplayer;

internal interface ILobbyProvider
{
	event EventHandler<EventArgs> Disconnected;

	bool IsConnected { get; }

	bool IsEnabled { get; }

	IDataSource<LobbyGameInfo> Games { get; }

	IDataSource<LobbyPlayerInfo> Players { get; }

	IChatProvider Chat { get; }

	string LobbyName { get; }

	LobbyType? LobbyType { get; }

	string LocalUniquePlayerKey { get; }

	void Enable(LobbySubscriptions subscriptions = LobbySubscriptions.None, LobbyPlayerInfo localPlayerInfo = null, LobbyGameInfo localGameInfo = null);

	void DisableAndClear(bool clearEventSubscribers);

	void Update();

	void SetSubscriptions(LobbySubscriptions subscriptions);

	void SetLocalLobbyGameInfo(LobbyGameInfo gameInfo);

	void SetLocalLobbyPlayerInfo(LobbyPlayerInfo playerInfo);

	/// <summary>
	/// Pings up to four times and averages the successful results, stopping at the first failure.
	/// Results of 40 and 60 followed by a failure give 50; a failure on the first ping gives null.
	/// </summary>
	async Task<Time?> EstimatePing(EndPoint endPoint)
	{
		Time totalLatency = Time.Zero;
		int totalPings = 0;
		for (int i = 0; i < 4; i++)
		{
			Time? time = await GameApp.Messenger.Ping(endPoint);
			if (!time.HasValue)
			{
				break;
			}
			Time value = time.GetValueOrDefault();
			totalLatency += value;
			totalPings++;
		}
		Time? result;
		if (totalPings <= 0)
		{
			result = null;
		}
		else
		{
			result = (Time)(totalLatency / (Time)totalPings);
		}
		return result;
	}
}
