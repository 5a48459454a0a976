/*
 * Identifies a lobby player by name, with an optional game name and an endpoint that is not
 * serialized.
 */
using System.Net;
using Garvetix.Localization;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;

namespace Garvetix.Multiplayer;

[ReflectiveSerialization(Explicit = true)]
class LobbyPlayerInfo
{
	public EndPoint PlayerEP;

	[Serialize]
	public string PlayerName;
	/// <summary>
	/// NullableSerializer lets GameName be sent as null, and the reader constructor keeps it null
	/// instead of sanitizing it.
	/// </summary>
	[Serialize(OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
	public string GameName;

	public LobbyPlayerInfo(EndPoint playerEP, string playerName, string gameName)
	{
		PlayerEP = playerEP;
		PlayerName = playerName;
		GameName = gameName;
	}

	[GenericConstructor]
	public LobbyPlayerInfo(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);

		PlayerName = TextUtils.SanitizePlayerName(PlayerName);
		GameName = GameName != null
			? TextUtils.SanitizeMPGameName(GameName)
			: null;
	}

	/// <summary>
	/// Builds the entry for the local player with no endpoint; a given game name is sanitized here,
	/// the same way received names are.
	/// </summary>
	public static LobbyPlayerInfo CreateLocal(string gameName = null) => new(
		playerEP: null,
		playerName: GameApp.Instance.GetLocalPlayerName(),
		gameName: gameName != null ? TextUtils.SanitizeMPGameName(gameName) : null );
}
