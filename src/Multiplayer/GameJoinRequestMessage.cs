/*
 * Builds a join request from local state: the current multiplayer game version, rules hash, loaded
 * gameplay mods and password. The reader constructor restores these fields and then sanitizes the
 * player name.
 */
using System.Collections.Generic;
using Garvetix.Localization;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Multiplayer;

[ReflectiveSerialization(Explicit = true)]
class GameJoinRequestMessage
{
	[Serialize]
	public string PlayerName;
	[Serialize]
	public string GameVersion;
	[Serialize]
	public int RulesHash;
	[Serialize]
	public HashSet<ModData> Mods;
	[Serialize]
	public string Password;

	public GameJoinRequestMessage(string playerName, string password)
	{
		PlayerName = playerName;
		GameVersion = Versions.MPGameVersion;
		RulesHash = GameApp.Rules.RulesHash;
		// Copied into a new set, so later changes to the loaded mod list don't alter this message;
		// ModData equality by ID and Version decides duplicates.
		Mods = new HashSet<ModData>( GameApp.Assets.LoadedGameplayMods );
		Password = password ?? "";
	}

	[GenericConstructor]
	public GameJoinRequestMessage(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);

		PlayerName = TextUtils.SanitizePlayerName(PlayerName);
	}
}
