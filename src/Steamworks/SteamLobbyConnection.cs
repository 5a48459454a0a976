/*
 * Finds, joins, creates and leaves Steam matchmaking lobbies, tagging each with a segregation
 * value and a lobby type so that queries only see compatible lobbies. Instances exist only for
 * lobbies that were joined or created successfully, which is why IsJoined starts true; Leave
 * clears it once and raises Closed. The static methods await Steam API calls through
 * GetAsyncResult, so they need Steam initialized and its callbacks pumped to finish. Display names
 * are generated from the lobby ID, so every call produces the same name for a given lobby.
 */
using Halfling;
using Halfling.Pooling;
using Halfling.Random;
using Mp = Garvetix.Multiplayer;
using Steamworks;

namespace Garvetix.Steamworks
{
    class SteamLobbyConnection
    {
        private const int MAX_MEMBERS = 250;
        private const int AUTO_JOIN_SLOTS_AVAILABLE = 50;
        private const int JOIN_ATTEMPTS = 10;
        private const string LOBBY_TYPE_KEY = "LobbyType";
        /// <summary>
        /// Developer-mode clients use a separate value, so they neither find nor are found by other
        /// clients' lobbies.
        /// </summary>
        private static readonly string SEGREGATION = GameApp.IsDeveloperMode ? "stable_dev" : "stable";


        public event EventHandler<EventArgs>? Closed;


        /// <summary>
        /// Static slot for the active connection; nothing in this class sets or clears it.
        /// </summary>
        public static SteamLobbyConnection? Current { get; set; }

        public CSteamID LobbyID { get; }
        public string LobbyName
        {
            get
            {
                // The seed passed here is replaced inside GetLobbyName, so the name depends only
                // on LobbyID.
                using (var rand = TempFastRand.Alloc(0ul))
                    return GetLobbyName(LobbyID, rand);
            }
        }
        /// <summary>
        /// Read from lobby data on every access; null when the type key is missing or cannot be
        /// parsed.
        /// </summary>
        public Mp.LobbyType? LobbyType => GetLobbyType(LobbyID);
        public bool IsJoined { get; private set; } = true;


        private SteamLobbyConnection (CSteamID lobbyID) => LobbyID = lobbyID;


        public static async Task<SteamLobbyConnection?> JoinLobby (CSteamID lobbyID)
        {
            if (!Steam.IsInitialized)
                return null;
            // enter is null on an IO failure; the lifted comparison then yields false, and null is
            // returned.
            var enter = await Steam.GetAsyncResult<LobbyEnter_t>(SteamMatchmaking.JoinLobby(lobbyID));


            if (enter?.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
                return new SteamLobbyConnection(lobbyID);
            else
                return null;
        }


        public static async Task<SteamLobbyConnection?> JoinOrCreateBestLobby (Mp.LobbyType lobbyType)
        {
            if (!Steam.IsInitialized)
                return null;


            // The filters are added inside the loop, before each RequestLobbyList, so every query
            // carries its own set.
            for (int i = 0; i < JOIN_ATTEMPTS; i++)
            {
                SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
                // Auto-join only considers lobbies with at least 50 free slots, while lobbies it
                // creates allow up to 250 members.
                SteamMatchmaking.AddRequestLobbyListFilterSlotsAvailable(AUTO_JOIN_SLOTS_AVAILABLE);
                SteamMatchmaking.AddRequestLobbyListStringFilter("Segregation", SEGREGATION, ELobbyComparison.k_ELobbyComparisonEqual);
                SteamMatchmaking.AddRequestLobbyListStringFilter(LOBBY_TYPE_KEY, lobbyType.ToString(), ELobbyComparison.k_ELobbyComparisonEqual);


                var matches = await Steam.GetAsyncResult<LobbyMatchList_t>(SteamMatchmaking.RequestLobbyList());
                // An IO failure ends the search at once instead of retrying.
                if (matches == null)
                    return null;
                if (matches.Value.m_nLobbiesMatching > 0)
                {
                    // Only the first match is tried; if joining it fails, the loop runs another
                    // query, up to 10 in all.
                    var lobbyID = SteamMatchmaking.GetLobbyByIndex(0);
                    var connection = await JoinLobby(lobbyID);
                    if (connection != null)
                        return connection;
                }
                else
                {
                    // With no match, a new public lobby is created; if creation fails, null is
                    // returned without a further attempt.
                    var created = await Steam.GetAsyncResult<LobbyCreated_t>(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, MAX_MEMBERS));
                    if (created?.m_eResult == EResult.k_EResultOK)
                    {
                        var lobbyID = new CSteamID(created.Value.m_ulSteamIDLobby);
                        // Tagging the new lobby with the same keys the filters use makes it
                        // findable by later searches.
                        SteamMatchmaking.SetLobbyData(lobbyID, "Segregation", SEGREGATION);
                        SteamMatchmaking.SetLobbyData(lobbyID, LOBBY_TYPE_KEY, lobbyType.ToString());
                        return new SteamLobbyConnection(lobbyID);
                    }
                    return null;
                }
            }
            return null;
        }


        /// <summary>
        /// Lists every lobby matching the segregation value and the type, with no free-slot filter;
        /// returns an empty list without Steam or on an IO failure.
        /// </summary>
        public static async Task<List<PublicLobbyInfo>> GetAllPublicLobbies (CSteamID? curLobby, Mp.LobbyType lobbyType)
        {
            var result = new List<PublicLobbyInfo>();
            if (!Steam.IsInitialized)
                return result;


            SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
            SteamMatchmaking.AddRequestLobbyListStringFilter("Segregation", SEGREGATION, ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListStringFilter(LOBBY_TYPE_KEY, lobbyType.ToString(), ELobbyComparison.k_ELobbyComparisonEqual);


            var matches = await Steam.GetAsyncResult<LobbyMatchList_t>(SteamMatchmaking.RequestLobbyList());
            if (matches == null)
                return result;

            using (var rand = TempFastRand.Alloc(0ul))
            {
                bool foundCurLobby = false;
                for (int i = 0; i < matches.Value.m_nLobbiesMatching; i++)
                {
                    var lobbyID = SteamMatchmaking.GetLobbyByIndex(i);
                    // Lifted comparison against the nullable curLobby, which is false whenever
                    // curLobby is null.
                    foundCurLobby |= lobbyID == curLobby;

                    var info = new PublicLobbyInfo(
                        lobbyID,
                        GetLobbyName(lobbyID, rand),
                        SteamMatchmaking.GetNumLobbyMembers(lobbyID),
                        SteamMatchmaking.GetLobbyMemberLimit(lobbyID));
                    result.Add(info);
                }

                // If the player's own lobby was not among the results, it is still listed, placed
                // first.
                if (curLobby != null && !foundCurLobby)
                {
                    var info = new PublicLobbyInfo(
                        curLobby.Value,
                        GetLobbyName(curLobby.Value, rand),
                        SteamMatchmaking.GetNumLobbyMembers(curLobby.Value),
                        SteamMatchmaking.GetLobbyMemberLimit(curLobby.Value));
                    result.Insert(0, info);
                }
            }
            return result;
        }


        public void Leave ()
        {
            // A second call throws; IsJoined is cleared before Closed fires, so handlers see the
            // connection as already left.
            if (!IsJoined)
                throw new InvalidOperationException("Already left lobby.");
            SteamMatchmaking.LeaveLobby(LobbyID);
            IsJoined = false;
            Closed?.Invoke(this, EventArgs.Empty);
        }


        private static string GetLobbyName (CSteamID lobbyID, FastRand rand)
        {
            // Reseeding from the lobby ID makes the generated suffix repeatable, so the same lobby
            // always gets the same name.
            rand.Reseed(lobbyID.m_SteamID);
            string typeName = GetLobbyType(lobbyID) switch
            {
                Mp.LobbyType.CoOp => Localization.Strings.KeyString("LobbyScreen/LobbyTypes/Coop").Text,
                Mp.LobbyType.PvP => Localization.Strings.KeyString("LobbyScreen/LobbyTypes/PvP").Text,
                _ => Localization.Strings.KeyString("Misc/Unknown").Text,
            };
            // The result is the localized type label, a dash, then the generated name.
            return $"{typeName} - {GameApp.Rules.Menus.LobbyNameGenerator.GenerateName(rand, 30)}";
        }


        private static Mp.LobbyType? GetLobbyType (CSteamID lobbyID)
        {
            try
            {
                // Enum.Parse throws on a missing or unknown value, and any exception becomes null.
                return Enum.Parse<Mp.LobbyType>(SteamMatchmaking.GetLobbyData(lobbyID, LOBBY_TYPE_KEY));
            }
            catch (Exception) { return null; }
        }
    }
}
