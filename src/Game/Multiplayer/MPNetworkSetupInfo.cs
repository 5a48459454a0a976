/*
 * Holds the serialized player roster for a networked game: an instance ID, a team flag, one entry
 * per human player, and the desync-debugging setting read from Settings when the object is
 * created. The second constructor builds the roster from the setup's player list. It skips
 * non-human players and marks any non-host human without a live connection as already left.
 */
using Garvetix.Data;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace Garvetix.Game.Multiplayer;

[ReflectiveSerialization(Explicit = true)]
class MPNetworkSetupInfo
{
	[Serialize]
	public ulong InstanceID;
	[Serialize]
	public bool HasTeams;
	[Serialize]
	public readonly List<MPNetworkPlayerSetupInfo> Players = new List<MPNetworkPlayerSetupInfo>();
	/// <summary>
	/// Whether desync debugging will be enabled for this game.
	/// </summary>
	[Serialize]
	public readonly bool EnableDesyncDebugging = Settings.EnableDesyncDebugging;

	/// <summary>
	/// Leaves Players empty; entries must be added separately.
	/// </summary>
	public MPNetworkSetupInfo(ulong instanceID, bool hasTeams)
	{
		InstanceID = instanceID;
		HasTeams = hasTeams;
	}

	public MPNetworkSetupInfo(ulong instanceID, ConnectionSet<RemoteConnection> connections, List<MPPlayerInit> players, bool hasTeams)
	{
		InstanceID = instanceID;

		for (int i = 0; i < players.Count; i++)
		{
			MPPlayerInit p = players[i];
			if (p.IsHuman)
			{
				// The host player is initially a loopback connection, so check for it specifically
				bool willLeaveLate = !p.IsHost && !connections.Contains(p.PlayerID);

				MPNetworkPlayerSetupInfo info = new MPNetworkPlayerSetupInfo(p.PlayerID, p.Name, p.IsHost, p.IsObserver, hasLeft: willLeaveLate);
				Players.Add(info);
			}
		}

		HasTeams = hasTeams;
	}
}

[ReflectiveSerialization(Explicit = true)]
class MPNetworkPlayerSetupInfo
{
	[Serialize]
	public readonly MessengerID PlayerID;
	[Serialize]
	public readonly string Name;
	[Serialize]
	public readonly bool IsHost;
	[Serialize]
	public readonly bool IsObserver;
	/// <summary>
	/// The only mutable player field; the others are fixed at construction.
	/// </summary>
	[Serialize]
	public bool HasLeft;

	public MPNetworkPlayerSetupInfo(MessengerID playerID, string name, bool isHost, bool isObserver, bool hasLeft = false)
	{
		PlayerID = playerID;
		Name = name;
		IsHost = isHost;
		IsObserver = isObserver;
		HasLeft = hasLeft;
	}
}
