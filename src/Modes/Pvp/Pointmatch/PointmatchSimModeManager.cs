/*
 * Runs the simulation side of a point-scoring PvP match. It keeps scores per player and per team,
 * despawns a player whose ships are all gone, respawns them after a delay, and ends the battle
 * when one team remains, a team reaches the goal, or time runs out. Player and team state live in
 * sorted dictionaries that are serialized and fed into the integrity hash in key order, so every
 * peer hashes the same sequence. Replacement ships are loaded ahead of time on background tasks
 * and used by LoadSpawnShip. InitSimRoot must run before the tick methods and the score lookups,
 * because they index the dictionaries it fills.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Timing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Modes.Pvp.Pointmatch
{
    [ReflectiveSerialization(Explicit = true)]
    abstract class PointmatchSimModeManager : PvpSimModeManager
    {
        /// <summary>
        /// A null RespawnAt means the player is not waiting to respawn. A value means they were
        /// despawned and may respawn once logical time reaches it.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        class PlayerInfo
        {
            [Serialize]
            public Time? RespawnAt;

            [Serialize]
            public bool AutoRespawn;

            [Serialize]
            public int Score;

            public PlayerInfo(bool autoRespawn)
            {
                AutoRespawn = autoRespawn;
            }
        }

        [ReflectiveSerialization(Explicit = true)]
        class TeamInfo
        {
            [Serialize]
            public int Score;

            public TeamInfo()
            {
            }
        }

        /// <summary>
        /// Sorted by player index, so integrity hashing sees the entries in the same order on every
        /// peer.
        /// </summary>
        [Serialize(ReadContentOnly = true)]
        readonly SortedDictionary<int, PlayerInfo> _playerInfos = new();

        [Serialize(ReadContentOnly = true)]
        readonly SortedDictionary<int, TeamInfo> _teamInfos = new();

        /// <summary>
        /// Not serialized. Each entry is a pending or finished background load of the ship for that
        /// player and ship slot.
        /// </summary>
        readonly Dictionary<(int PlayerIndex, int ShipIndex), Task<Ship>> _shipRespawnCache = new();

        protected PointmatchSimModeManager(SimRoot sim) : base(sim)
        {
        }

        [GenericConstructor]
        protected PointmatchSimModeManager(GenericSerialReader reader) : base(reader)
        {
        }

        /// <summary>
        /// Reading Result blocks until each load finishes, so disposal waits for any background
        /// load that is still pending.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            foreach (var cacheItem in _shipRespawnCache.Values)
            {
                cacheItem.Result.Dispose();
            }
        }

        public override void InitSimRoot()
        {
            base.InitSimRoot();
            foreach (var playerIndex in GameMode.Players)
            {
                var mpPlayerInit = Init.MPPlayers[playerIndex];

                // Auto-respawn starts on when ship changes are not allowed or the player is an AI.
                // Otherwise a human opts in later through SetPlayerAutoRespawn.
                _playerInfos.Add(playerIndex, new(autoRespawn: !Init.AllowChangeShips || mpPlayerInit.IsAIPlayer));
                // Teams with several players share one entry. The check makes sure it is added
                // only for the first of them.
                var teamIndex = Game.GetPlayerState(playerIndex, deterministic: true).Team;
                if (!_teamInfos.ContainsKey(teamIndex))
                {
                    _teamInfos.Add(teamIndex, new());
                }

                // Starts a background load for each configured ship, so the first respawn can take
                // a ship that is already loaded.
                for (int shipIndex = 0; shipIndex < mpPlayerInit.Ships.Count; shipIndex++)
                {
                    RefreshCachedShip(playerIndex, shipIndex);
                }
            }
        }

        /// <summary>
        /// Hashes each field of each entry. A null RespawnAt is hashed as Time.Zero, so every
        /// player adds the same number of values to the hash.
        /// </summary>
        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);
            foreach (var (playerIndex, playerInfo) in _playerInfos)
            {
                playerIndex.GetIntegrityHash(iHash);
                playerInfo.Score.GetIntegrityHash(iHash);
                if (playerInfo.RespawnAt.HasValue)
                {
                    playerInfo.RespawnAt.Value.GetIntegrityHash(iHash);
                }
                else
                {
                    Time.Zero.GetIntegrityHash(iHash);
                }

                playerInfo.AutoRespawn.GetIntegrityHash(iHash);
            }

            foreach (var (teamIndex, teamInfo) in _teamInfos)
            {
                teamIndex.GetIntegrityHash(iHash);
                teamInfo.Score.GetIntegrityHash(iHash);
            }
        }

        public override void OnInputTick(Time dt)
        {
            base.OnInputTick(dt);
            if (!GameMode.IsBattleEnded)
            {
                // Checked on every input tick until the battle has ended. The winners are computed
                // at the moment any one of the three conditions first holds.
                if (HasOneRemainingTeam() || HasTeamReachedGoal() || HasTimeLimitExpired())
                {
                    GameMode.EndBattle(GetWinningTeams());
                }
            }

            bool HasOneRemainingTeam()
            {
                // A match with only one team never ends this way, because the team count must be
                // above one.
                return GameMode.Teams.Count > 1 && GameMode.CountUndefeatedTeams() <= 1;
            }

            bool HasTimeLimitExpired()
            {
                if (TimeRemaining.HasValue)
                {
                    return TimeRemaining.Value <= Time.Zero;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Acts as a small state machine for each player. A player who is not waiting is despawned
        /// and given a timer once no significant ship of theirs is left. A waiting player respawns
        /// once auto-respawn is on and CanPlayerRespawn holds. If auto-respawn is off, the player
        /// keeps waiting, even past the timer, until SetPlayerAutoRespawn turns it on.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!GameMode.IsBattleEnded)
            {
                foreach (var playerIndex in GameMode.Players)
                {
                    var playerInfo = _playerInfos[playerIndex];
                    if (playerInfo.RespawnAt.HasValue)
                    {
                        if (playerInfo.AutoRespawn && CanPlayerRespawn(playerIndex))
                        {
                            RespawnPlayer(playerIndex);
                            // Clearing the timer puts the player back into the watched state, so
                            // they can be despawned again on a later tick.
                            playerInfo.RespawnAt = null;
                        }
                    }
                    else
                    {
                        if (ShouldRespawnPlayer(playerIndex))
                        {
                            DespawnPlayer(playerIndex, startRespawnTimer: true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the same amount to the player and to the team the player is on now, so negative
        /// points lower both. The lookup throws if InitSimRoot did not register the player.
        /// </summary>
        public void AddPoints(int playerIndex, int points)
        {
            var playerInfo = _playerInfos[playerIndex];
            playerInfo.Score += points;

            var teamIndex = Game.GetPlayerState(playerIndex, deterministic: true).Team;
            var teamInfo = _teamInfos[teamIndex];
            teamInfo.Score += points;
        }

        public int GetPlayerScore(int playerIndex)
        {
            return _playerInfos[playerIndex].Score;
        }

        /// <summary>
        /// Zero-based rank that counts the other players with a strictly higher score, so tied
        /// players share a rank. Scores 10, 7, 7 and 3 give ranks 0, 1, 1 and 3.
        /// </summary>
        public int GetPlayerRank(int playerIndex)
        {
            int rank = 0;
            var playerScore = GetPlayerScore(playerIndex);
            foreach (var (otherPlayerIndex, otherPlayerInfo) in _playerInfos)
            {
                if (playerIndex == otherPlayerIndex)
                {
                    continue;
                }

                if (otherPlayerInfo.Score > playerScore)
                {
                    rank++;
                }
            }

            return rank;
        }

        public int GetPlayerRankInTeam(int playerIndex)
        {
            int rank = 0;
            var playerScore = GetPlayerScore(playerIndex);
            // Reads team membership with deterministic: false, unlike AddPoints and InitSimRoot.
            // Ranking works as in GetPlayerRank, limited to teammates.
            var playerTeamIndex = Game.GetPlayerState(playerIndex, deterministic: false).Team;
            foreach (var (otherPlayerIndex, otherPlayerInfo) in _playerInfos)
            {
                var otherPlayerState = Game.GetPlayerState(otherPlayerIndex, deterministic: false);
                var otherPlayerTeamIndex = otherPlayerState.Team;
                if (playerIndex == otherPlayerIndex || otherPlayerTeamIndex != playerTeamIndex)
                {
                    continue;
                }

                if (otherPlayerInfo.Score > playerScore)
                {
                    rank++;
                }
            }

            return rank;
        }

        public int GetTeamScore(int team)
        {
            return _teamInfos[team].Score;
        }

        /// <summary>
        /// Uses the same ranking scheme as GetPlayerRank, applied to team scores.
        /// </summary>
        public int GetTeamRank(int team)
        {
            int rank = 0;
            var teamScore = GetTeamScore(team);
            foreach (var (otherTeamIndex, otherTeamInfo) in _teamInfos)
            {
                if (team == otherTeamIndex)
                {
                    continue;
                }

                if (otherTeamInfo.Score > teamScore)
                {
                    rank++;
                }
            }

            return rank;
        }

        /// <summary>
        /// Gives the time left before a respawn, never below zero. For example, with RespawnAt at
        /// 12 and logical time at 9, the result is 3, and at logical time 13 it is 0. The result is
        /// null once the battle has ended, for an unknown player, or for a player who is not
        /// waiting.
        /// </summary>
        public Time? GetPlayerRespawnDelayRemaining(int playerIndex)
        {
            if (GameMode.IsBattleEnded)
            {
                return null;
            }

            if (_playerInfos.TryGetValue(playerIndex, out var playerInfo) && playerInfo.RespawnAt.HasValue)
            {
                return Mathx.Max(playerInfo.RespawnAt.Value - Sim.LogicalTime, 0);
            }

            return null;
        }

        public override void OnPlayerForfeited(int playerIndex)
        {
            base.OnPlayerForfeited(playerIndex);
            // Clearing the timer stops FixedUpdate from respawning the player, and
            // ShouldRespawnPlayer returns false for a player who has forfeited, so no new timer
            // starts.
            _playerInfos[playerIndex].RespawnAt = null;
        }

        public bool GetPlayerAutoRespawn(int playerIndex)
        {
            return _playerInfos[playerIndex].AutoRespawn;
        }

        public void SetPlayerAutoRespawn(int playerIndex, bool autoRespawn)
        {
            _playerInfos[playerIndex].AutoRespawn = autoRespawn;
        }

        /// <summary>
        /// All three must hold: a timer is set, it has expired, and the player has at least one
        /// configured ship to spawn.
        /// </summary>
        public bool CanPlayerRespawn(int playerIndex)
        {
            var playerInfo = _playerInfos[playerIndex];
            return playerInfo.RespawnAt.HasValue &&
                Sim.LogicalTime >= playerInfo.RespawnAt.Value &&
                Init.MPPlayers[playerIndex].Ships.Count > 0;
        }

        /// <summary>
        /// Reads the ship settings on the calling thread, then does the load on the thread pool.
        /// The task is stored for LoadSpawnShip to take.
        /// </summary>
        public void RefreshCachedShip(int playerIndex, int shipIndex)
        {
            var shipInit = Init.MPPlayers[playerIndex].Ships[shipIndex];
            _shipRespawnCache[(playerIndex, shipIndex)] = Task.Run(
                () => LoadSpawnShip(playerIndex, shipIndex, shipInit));
        }

        /// <summary>
        /// Shifts the cache entries down by one slot from the removed index, so the keys keep
        /// matching the shorter ship list. For example, removing slot 1 when slots 0 to 3 are
        /// cached drops slot 1 and moves 2 to 1 and 3 to 2. The loop moves entries up to slot 5.
        /// </summary>
        public void OnShipRemoved(int playerIndex, int shipIndex)
        {
            for (int curShipIndex = shipIndex; curShipIndex < 5; curShipIndex++)
            {
                var curKey = (playerIndex, curShipIndex);
                var nextKey = (playerIndex, curShipIndex + 1);
                _shipRespawnCache.Remove(curKey);
                if (_shipRespawnCache.TryGetValue(nextKey, out var nextTask))
                {
                    _shipRespawnCache.Remove(nextKey);
                    _shipRespawnCache[curKey] = nextTask;
                }
            }
        }

        /// <summary>
        /// A player with no ships at all also qualifies, because All returns true on an empty
        /// match.
        /// </summary>
        bool ShouldRespawnPlayer(int playerIndex)
        {
            return
                !GameMode.HasPlayerForfeited(playerIndex) &&
                Sim.Ships.All(s => s.Metadata.PlayerIndex != playerIndex || !s.IsSignificant);
        }

        /// <summary>
        /// Deletes the assigned crew on every ship of the player rather than removing the ships
        /// themselves. Starting a timer resets auto-respawn to the same default as InitSimRoot, so
        /// a human who opted in must opt in again after each despawn when ship changes are allowed.
        /// </summary>
        protected virtual void DespawnPlayer(int playerIndex, bool startRespawnTimer)
        {
            foreach (var ship in Sim.Ships)
            {
                if (ship.Metadata.PlayerIndex == playerIndex)
                {
                    ship.Crew.DeleteAllAssigned();
                }
            }

            if (startRespawnTimer)
            {
                _playerInfos[playerIndex].RespawnAt = Sim.LogicalTime + GetRespawnDelay();
                _playerInfos[playerIndex].AutoRespawn = !Init.AllowChangeShips || Init.MPPlayers[playerIndex].IsAIPlayer;
            }
        }

        /// <summary>
        /// Ships are positioned before they are added to the sim, and invulnerability is applied
        /// after each Add. The subclass hook runs before the camera and selection are updated for
        /// the local player.
        /// </summary>
        protected virtual void RespawnPlayer(int playerIndex)
        {
            using var _ = TempList<Ship>.Alloc(out var spawnedShips);
            SpawnPlayer(playerIndex, true, false, spawnedShips);
            PositionRespawnedShips(playerIndex, spawnedShips);
            foreach (var spawnedShip in spawnedShips)
            {
                Sim.Ships.Add(spawnedShip, giveDefaultCommand: true);
                spawnedShip.SetTemporaryInvulnerability(Rules.ShipSpawnInvulnerabilityDuration);
            }
            
            OnPlayerRespawned(playerIndex, spawnedShips);

            if (playerIndex == Game.LocalPlayerIndex)
            {
                Sim.PlayerInput.ClearSelectedShips();
                Sim.PlayerInput.SelectShips(spawnedShips, playSound: false);

                // Combines the bounding rectangles of all respawned ships into one, so the camera
                // can center on the fleet and zoom out until all of it fits.
                Rect? fleetBounds = null;
                foreach (var ship in spawnedShips)
                {
                    var shipBounds = ship.WorldBoundingCircle.BoundingRect;
                    if (fleetBounds is null)
                    {
                        fleetBounds = shipBounds;
                    }
                    else
                    {
                        fleetBounds = Rect.BoundRects(fleetBounds.Value, shipBounds);
                    }
                }

                Sim.Camera.ViewController.FocusOn(new FixedPointFocusTarget(fleetBounds.Value.Center), false);

                Sim.Camera.ViewController.ZoomOutToFit(fleetBounds.Value.Size);
            }
        }

        /// <summary>
        /// Takes the cached ship and at once queues a fresh load for the same slot, so the next
        /// respawn there also finds a ship ready. Result blocks if the load is still running. When
        /// a slot has no entry, the base loader is used.
        /// </summary>
        protected override Ship LoadSpawnShip(int playerIndex, int shipIndex)
        {
            if (_shipRespawnCache.TryGetValue((playerIndex, shipIndex), out var shipTask))
            {
                var respawnedShip = shipTask.Result;
                RefreshCachedShip(playerIndex, shipIndex);
                return respawnedShip;
            }
            else
            {
                return base.LoadSpawnShip(playerIndex, shipIndex);
            }
        }

        protected virtual void OnPlayerRespawned(int playerIndex, List<Ship> ships) { }

        /// <summary>
        /// A goal of zero or less turns this check off. Otherwise any team at or above the goal
        /// counts.
        /// </summary>
        bool HasTeamReachedGoal()
        {
            if (Init.GoalPoints <= 0)
            {
                return false;
            }

            foreach (var teamInfo in _teamInfos.Values)
            {
                if (teamInfo.Score >= Init.GoalPoints)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns every team that has not forfeited and shares the highest score. With team scores
        /// 5, 8 and 8, the two teams on 8 are returned. If every team has forfeited, the list is
        /// empty.
        /// </summary>
        List<int> GetWinningTeams()
        {
            var winningTeams = new List<int>();
            int bestScore = int.MinValue;
            foreach (var (teamIndex, teamInfo) in _teamInfos)
            {
                if (GameMode.HasTeamForfeited(teamIndex))
                {
                    continue;
                }

                if (teamInfo.Score > bestScore)
                {
                    winningTeams.Clear();
                    winningTeams.Add(teamIndex);
                    bestScore = teamInfo.Score;
                }
                else if (teamInfo.Score == bestScore)
                {
                    winningTeams.Add(teamIndex);
                }
            }

            return winningTeams;
        }

        sealed protected override PvpModeRules GetPvpModeRules()
        {
            return GetPointmatchModeRules();
        }

        protected abstract void PositionRespawnedShips(int playerIndex, List<Ship> ships);

        protected abstract PointmatchModeRules GetPointmatchModeRules();

        protected abstract Time GetRespawnDelay();

        public PointmatchModeRules Rules => GetPointmatchModeRules();

        /// <summary>
        /// The cast throws if Game.Mode is not a PointmatchGameModeManager.
        /// </summary>
        public PointmatchGameModeManager GameMode => (PointmatchGameModeManager)Game.Mode;

        public PointmatchInit Init => GameMode.Init;

        public int LocalPlayerScore => GetPlayerScore(Game.LocalPlayerIndex);

        public int LocalPlayerRank => GetPlayerRank(Game.LocalPlayerIndex);

        public int LocalPlayerRankInTeam => GetPlayerRankInTeam(Game.LocalPlayerIndex);

        /// <summary>
        /// Uses Game.LocalPlayerState for the team, while the player-based properties use
        /// Game.LocalPlayerIndex.
        /// </summary>
        public int LocalTeamScore => GetTeamScore(Game.LocalPlayerState.Team);

        public int LocalTeamRank => GetTeamRank(Game.LocalPlayerState.Team);

        public Time? LocalPlayerRespawnDelayRemaining => GetPlayerRespawnDelayRemaining(Game.LocalPlayerIndex);

    }
}
