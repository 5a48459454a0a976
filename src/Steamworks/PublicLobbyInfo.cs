/*
 * Immutable record describing a public lobby: its Steam ID, name, current member count and maximum
 * member count.
 */
using Steamworks;

namespace Garvetix.Steamworks
{

public record PublicLobbyInfo(CSteamID LobbyID, string LobbyName, int CurMembers, int MaxMembers)
{
	public CSteamID LobbyID { get; init; } = LobbyID;
	public string LobbyName { get; init; } = LobbyName;
	public int CurMembers { get; init; } = CurMembers;
	public int MaxMembers { get; init; } = MaxMembers;
}

}
