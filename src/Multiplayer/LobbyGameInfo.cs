/*
 * Describes one game for lobby listings: its name, host, player counts, mode, version, rules hash,
 * mods, progress and password flag. The field constructor rejects null reference arguments, and
 * the reader constructor fills the serialized fields and then sanitizes the game and host names.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Garvetix.Mods;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;

namespace Garvetix.Multiplayer;

[ReflectiveSerialization(Explicit = true)]
class LobbyGameInfo
{
	/// <summary>
	/// Has no [Serialize] attribute and neither constructor sets it, so it stays null until
	/// assigned elsewhere.
	/// </summary>
	public EndPoint EndPoint;

	[Serialize]
	public string GameName;
	[Serialize]
	public string HostName;
	[Serialize]
	public int CurPlayers;
	[Serialize]
	public int MaxPlayers;

	[Serialize]
	public string Mode;
	[Serialize]
	public int? OfficialRuleset;
	[Serialize]
	public List<(string Key, int Value)> ModeSettings;
	[Serialize]
	public string GameVersion;
	[Serialize]
	public int RulesHash;
	[Serialize]
	public HashSet<ModData> Mods;
	[Serialize]
	public bool IsClosed;

	[Serialize]
	public bool IsInProgress;
	[Serialize]
	public TimeSpan? TimeRemaining;
	[Serialize]
	public int? CurrentRound;
	[Serialize]
	public int? MaxTotalRounds;

	[Serialize]
	public bool HasPassword;

	public LobbyGameInfo(string gameName, string hostName, int curPlayers, int maxPlayers
		, string mode, int? officialRuleset, List<(string key, int value)> modeSettings
		, string gameVersion, int rulesHash, HashSet<ModData> mods, bool isClosed
		, bool isInProgress, TimeSpan? timeRemaining, int? currentRound, int? maxTotalRounds
		, bool hasPassword)
	{
		// Only reference parameters are checked; the nullable values, such as officialRuleset or
		// timeRemaining, may be null.
		if(null == gameName) throw new ArgumentNullException(nameof(gameName));
		if(null == hostName) throw new ArgumentNullException(nameof(hostName));
		if(null == mode) throw new ArgumentNullException(nameof(mode));
		if(null == modeSettings) throw new ArgumentNullException(nameof(modeSettings));
		if(null == gameVersion) throw new ArgumentNullException(nameof(gameVersion));
		if(null == mods) throw new ArgumentNullException(nameof(mods));

		GameName = gameName;
		HostName = hostName;
		CurPlayers = curPlayers;
		MaxPlayers = maxPlayers;

		Mode = mode;
		OfficialRuleset = officialRuleset;
		// The settings list here and the mod set below are stored by reference, not copied, so
		// later changes made by the caller show through this object.
		ModeSettings = modeSettings;
		GameVersion = gameVersion;
		RulesHash = rulesHash;
		Mods = mods;
		IsClosed = isClosed;
		IsInProgress = isInProgress;
		TimeRemaining = timeRemaining;
		CurrentRound = currentRound;
		MaxTotalRounds = maxTotalRounds;
		HasPassword = hasPassword;
	}

	[GenericConstructor]
	public LobbyGameInfo(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);

		// Sanitizing runs after ReflectiveRead so it replaces the received names; other strings,
		// such as Mode and GameVersion, are kept as they were read.
		GameName = TextUtils.SanitizeMPGameName(GameName);
		HostName = TextUtils.SanitizePlayerName(HostName);
	}
}
