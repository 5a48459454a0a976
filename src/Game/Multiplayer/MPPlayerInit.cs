/*
 * Serialized setup record for one player, carrying identity, team, human and AI flags, optional AI
 * rules and the player's ships; observer status is derived from the team value rather than stored.
 */
using Garvetix.Data;
using Garvetix.Ships.AI;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Timing;
using System.Collections.Generic;

namespace Garvetix.Game.Multiplayer;

[ReflectiveSerialization(Explicit = true)]
class MPPlayerInit
{
	[Serialize] public MessengerID PlayerID;
	/// <summary>
	/// May be null; the field is marked optional and uses the nullable serializer for both writing
	/// and reading.
	/// </summary>
	[Serialize(Optional = true, OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
	public string? UniquePlayerKey;
	[Serialize] public string Name;
	[Serialize] public int Team;
	[Serialize] public bool IsHost;
	[Serialize] public bool IsHuman;
	/// <summary>
	/// Not set by the constructor, so it is false unless assigned later or deserialized.
	/// </summary>
	[Serialize] public bool IsRecordedHuman;
	[Serialize] public bool IsAIPlayer;
	[Serialize] public ID<ShipAIRules>? AIType;

	public bool IsObserver => Team == -5;

	[Serialize]
	public readonly List<MPShipInit> Ships = new List<MPShipInit>();

	public MPPlayerInit(MessengerID playerID, string? uniquePlayerKey, string name, int team, bool isHuman, bool isHost, bool isAIPlayer, ID<ShipAIRules>? aiType)
	{
		PlayerID = playerID;
		UniquePlayerKey = uniquePlayerKey;
		Name = name;
		Team = team;
		IsHuman = isHuman;
		IsHost = isHost;
		IsAIPlayer = isAIPlayer;
		AIType = aiType;
	}

	public static List<MPPlayerInit> CreateFakeSPPlayerList()
	{
		// A single human host on team 0 with a default MessengerID and no unique key.
		var player = new MPPlayerInit(new MessengerID(), uniquePlayerKey: null, "Player", 0, true, true, false, null);
		var players = new List<MPPlayerInit>();
		players.Add(player);

		return players;
	}

}
