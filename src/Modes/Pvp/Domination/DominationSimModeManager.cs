/*
 * Runs the Domination match inside the simulation. It builds capture and spawn points from a
 * generated map and registers them as sim components. It ends the battle when at most one team is
 * undefeated, when one team holds every capture point uncontested, or when time runs out with a
 * single leader. Each fixed update damages junk ships and enemies standing in spawn circles, and
 * pays team income on a repeating interval. Respawn ships are built ahead of time on background
 * tasks, cached by player and ship slot, and refilled as soon as a cached ship is taken.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Modes.Pvp.Domination
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "DominationMode")]
    internal class DominationSimModeManager : PvpSimModeManager
    {
        public DominationModeRules Rules => GameApp.Rules.DominationMode;
        public DominationGameModeManager GameMode => (DominationGameModeManager)Game.Mode;
        public DominationInit Init => GameMode.Init;
        public IReadOnlyList<CapturePoint> CapturePoints => _capturePoints;
        public IReadOnlyList<SpawnPoint> SpawnPoints => _spawnPoints;

        private readonly List<CapturePoint> _capturePoints = new List<CapturePoint>();
        private readonly List<SpawnPoint> _spawnPoints = new List<SpawnPoint>();
        /// <summary>
        /// Holds in-progress or finished background builds, keyed by player index and ship slot.
        /// LoadSpawnShip takes an entry and immediately starts a new one for the same slot.
        /// OnShipRemoved shifts the entries that follow a removed slot.
        /// </summary>
        private readonly Dictionary<(int player, int shipIndex), Task<Ship>> _shipRespawnCache = new Dictionary<(int, int), Task<Ship>>();

        /// <summary>
        /// Counts down to the next income payout. It is serialized so that a loaded game resumes
        /// partway through the interval instead of restarting it.
        /// </summary>
        [Serialize]
        private Halfling.Timing.Time _timeToNextIncome;

        public DominationSimModeManager(SimRoot sim)
            : base(sim)
        {
        }
        /// <summary>
        /// On load, the map is rebuilt from Init without doodads. The saved state is then read into
        /// each capture point from the path CapturePoints/i written by WriteTo. This relies on the
        /// regenerated list having the same order as the saved one.
        /// </summary>
        [GenericConstructor]
        protected DominationSimModeManager(GenericSerialReader reader)
            : base(reader)
        {
            InitDominationMap(false);
            for (var i = 0; i < _capturePoints.Count; i++)
                reader.ReadContentFromPath($"CapturePoints/{i}", _capturePoints[i]);
        }
        public override void Dispose()
        {
            base.Dispose();
            // Result waits for any build that has not finished, and the finished ship is then
            // disposed.
            foreach (var shipTask in _shipRespawnCache.Values)
                shipTask.Result.Dispose();
        }

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);

            foreach (var cp in _capturePoints)
                cp.GetIntegrityHash(iHash);
        }
        /// <summary>
        /// The domination map, including its doodads, is created before the base initialisation
        /// runs. The income timer then starts at one full interval.
        /// </summary>
        public override void InitSimRoot()
        {
            InitDominationMap(true);

            base.InitSimRoot();
            _timeToNextIncome = Rules.IncomeInterval;
        }
        /// <summary>
        /// Starts a background build for every configured ship of every player. Later respawns can
        /// then take a ready-made ship from the cache.
        /// </summary>
        public override void OnSimStarting(bool loaded)
        {
            base.OnSimStarting(loaded);

            var mpInit = Init.MPPlayers;
            for (int playerIndex = 0; playerIndex < mpInit.Count; playerIndex++)
            {
                var player = mpInit[playerIndex];
                for (int shipIndex = 0; shipIndex < player.Ships.Count; shipIndex++)
                    RefreshCachedShip(playerIndex, shipIndex);
            }
        }

        /// <summary>
        /// While the battle is running, this checks the end conditions in order: too few undefeated
        /// teams, full uncontested capture, and then the time limit.
        /// </summary>
        public override void OnInputTick(Halfling.Timing.Time dt)
        {
            base.OnInputTick(dt);

            if (!GameMode.IsBattleEnded)
            {
                int? winningTeam;
                int capturePoints;
                // When at most one team is left undefeated, the battle ends at once. The winner is
                // the team with the most capture points, counting contested ones. If two teams tie
                // on that count, the winner passed to EndBattle is null.
                if (GameMode.Teams.Count > 1 && GameMode.CountUndefeatedTeams() <= 1)
                {
                    GetWinningTeam(out winningTeam, out capturePoints, false);
                    GameMode.EndBattle(winningTeam);
                    return;
                }

                GetWinningTeam(out winningTeam, out capturePoints, true);
                // With 4 capture points, a team that alone holds all 4 uncontested ends the
                // battle. If any point is contested, fewer than 4 are counted and play continues.
                if (winningTeam != null && capturePoints == _capturePoints.Count)
                {
                    GameMode.EndBattle(winningTeam);
                    return;
                }

                // When the time runs out, the winner is decided on capture points including
                // contested ones. If the leaders are tied, EndBattle is not called and the check
                // repeats on every tick.
                if (TimeRemaining != null)
                {
                    if (TimeRemaining.Value <= (Halfling.Timing.Time)0f)
                    {
                        GetWinningTeam(out winningTeam, out capturePoints, false);
                        if (winningTeam != null)
                            GameMode.EndBattle(winningTeam);
                    }
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!GameMode.IsBattleEnded)
            {
                // damage junk
                foreach (var ship in Sim.Ships)
                {
                    // Junk ships that are not immune take chance-based damage on each tick. The
                    // damage is applied with the ship's own player pushed as the action source.
                    if (ship.IsJunk && !ship.Rules.ImmuneToEnvDamage)
                    {
                        using (Sim.PushCurrentActionSourcePlayer(ship.Metadata.PlayerIndex))
                            ship.ApplyContinuousDamage(Rules.JunkDamageChancePerTick, Rules.JunkDamageFractionPerTick, null, null);
                    }
                }

                // damage enemies in spawn points
                foreach (var sp in _spawnPoints)
                    using (var foundShips = TempList<Ship>.Alloc())
                    {
                        Sim.Ships.DetFindIntersectingWith(sp.Circle, foundShips, false, false,
                            s =>
                            {
                                // Only ships with a team of 0 or more that differs from the spawn
                                // point's team are damaged. Ships with a negative team are never
                                // hit.
                                int team = s.Metadata.Team;
                                return team >= 0 && team != sp.Team;
                            });
                        foreach (var ship in foundShips)
                            ship.ApplyContinuousDamage(sp.Rules.EnemyDamageChancePerTick,
                                sp.Rules.EnemyDamageFractionPerTick,
                                Rules.PerimeterDamageMediaEffects,
                                null);
                    }

                // add income
                _timeToNextIncome -= Sim.FixedUpdater.Interval;
                // The interval is added back rather than the timer being reset, so any overshoot
                // carries into the next period and payouts keep a fixed rhythm.
                if (_timeToNextIncome <= Halfling.Timing.Time.Zero)
                {
                    foreach (var team in GameMode.Teams)
                        GameMode.AddTeamIncome(team, GetTeamIncome(team));
                    _timeToNextIncome += Rules.IncomeInterval;
                }
            }
        }

        // state queries
        public override ConstructionLegality GetConstructionLegality(Ship ship)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));

            // The checks run in order: construction disabled, self-destructing, then junk. The
            // first one that matches decides the result.
            if (!Init.ShipConstruction)
                return ConstructionLegality.IllegalUnknown;

            if (ship.IsSelfDestructing)
                return ConstructionLegality.IllegalSelfDestructing;

            if (ship.IsJunk)
                return ConstructionLegality.IllegalUnknown;

            return ConstructionLegality.Legal;
        }
        /// <summary>
        /// A ship gets instant credits only when its whole bounding circle lies inside its player's
        /// spawn circle. Every other ship uses crew resources, including ships whose player index
        /// is negative, because those have no spawn point.
        /// </summary>
        public override ConstructionMode GetConstructionMode(Ship ship)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));

            SpawnPoint spawnPoint = GetSpawnPointForPlayer(ship.Metadata.PlayerIndex);
            if (spawnPoint != null)
            {
                Circle spawnCircle = spawnPoint.Circle;
                Circle shipCircle = ship.DetWorldBoundingCircle;
                if (spawnCircle.Contains(ref shipCircle))
                    return ConstructionMode.InstantCredits;
            }
            return ConstructionMode.CrewResources;
        }

        public override bool AllowAddCrew(Ship ship, bool automatic) => true;

        /// <summary>
        /// Only manual crew removal is allowed, and it never gives a refund.
        /// </summary>
        public override bool AllowRemoveCrew(Ship ship, bool automatic, out bool givesRefund)
        {
            givesRefund = false;
            return !automatic;
        }

        public override int GetAllegianceForReducedShip(Ship ship, Ship originalShip, out int? updateCrewAllegiance)
        {
            updateCrewAllegiance = null;
            // A reduced ship with no assigned crew or no command parts is given -3 instead of its
            // owner's player index.
            if (ship.Crew.Assigned.Count == 0 || !ship.Commands.HasCommandParts)
                return -3;
            return ship.Metadata.PlayerIndex;
        }

        // custom queries
        public int GetTeamIncome(int team)
        {
            int income = Init.BasicIncome;
            foreach (var cp in _capturePoints)
            {
                if (cp.Team == team)
                    income += cp.Income;
            }
            return income;
        }
        /// <summary>
        /// A defeated player earns nothing. When funds are not shared, the team income is split
        /// with integer division among the counted team players: 30000 across 3 players gives 10000
        /// each.
        /// </summary>
        public int GetPlayerIncome(int playerIndex)
        {
            if (GameMode.IsPlayerDefeated(playerIndex))
                return 0;

            int team = Game.GetPlayerState(playerIndex, false).Team;
            int teamIncome = GetTeamIncome(team);
            if (!Init.ShareTeamFunds)
                teamIncome /= GameMode.CountPlayersOnTeam(team, true);
            return teamIncome;
        }
        public int GetPlayerFleetValue(int playerIndex)
        {
            int value = 0;
            foreach (var ship in Sim.Ships)
                if (ship.Metadata.PlayerIndex == playerIndex)
                    value += ship.TotalPhysicalValue;
            return value;
        }
        public int GetTeamFleetValue(int team)
        {
            int value = 0;
            foreach (var ship in Sim.Ships)
                if (ship.Metadata.Team == team)
                    value += ship.TotalPhysicalValue;
            return value;
        }
        /// <summary>
        /// With shared funds, everything the whole team has on the field counts against the limit.
        /// Otherwise only this player's ships count. The result is the maximum minus that total.
        /// </summary>
        public int GetPlayerRemainingFleetValue(int playerIndex)
        {
            int max = GameMode.GetPlayerMaxFleetValue(playerIndex);
            int used = Init.ShareTeamFunds ? GetTeamFleetValue(Game.GetPlayerState(playerIndex, false).Team) : GetPlayerFleetValue(playerIndex);
            return max - used;
        }
        /// <summary>
        /// When requireUncontested is true, points that are currently contested are left out of the
        /// count.
        /// </summary>
        public int CountTeamCapturePoints(int team, bool requireUncontested) => _capturePoints.Count(cp => cp.Team == team && (!requireUncontested || !cp.IsContested));

        // sim hooks
        public override bool TeamHasUnlimitedRadar(int team) => TeamHasUnlimitedSight(team);
        /// <summary>
        /// Each spawn point the team owns adds its sight circle, paired with the spawn point itself
        /// as the source.
        /// </summary>
        public override void GetCustomSightCircles(int team, ICollection<(Circle, object)> sightCircles)
        {
            foreach (var sp in _spawnPoints)
            {
                if (sp.Team == team)
                    sightCircles.Add((sp.SightCircle, sp));
            }
        }
        /// <summary>
        /// Yields the rotated bounding rectangle of every capture point, followed by every spawn
        /// point.
        /// </summary>
        public override IEnumerable<RotRect> GetMinimapViewRects(Halfling.Geometry.Direction minimapRot)
        {
            foreach (var cp in _capturePoints)
                yield return cp.Circle.BoundingRect.RotateAroundCenter(minimapRot);
            foreach (var sp in _spawnPoints)
                yield return sp.Circle.BoundingRect.RotateAroundCenter(minimapRot);
        }
        public override void DrawMinimapObjects(float pixelScale)
        {
            base.DrawMinimapObjects(pixelScale);
            foreach (var cp in _capturePoints)
                cp.DrawForMinimap(pixelScale);
            foreach (var sp in _spawnPoints)
                sp.DrawForMinimap(pixelScale);
        }

        // non-sim hooks
        protected override void WriteTo(GenericSerialWriter writer)
        {
            base.WriteTo(writer);
            writer.WriteToPath("CapturePoints", _capturePoints);
        }

        // non-sim functions
        public void RefreshCachedShip(int playerIndex, int shipIndex)
        {
            MPShipInit shipInit = Init.MPPlayers[playerIndex].Ships[shipIndex];
            _shipRespawnCache[(playerIndex, shipIndex)] = Task.Run(() => LoadSpawnShip(playerIndex, shipIndex, shipInit));
        }
        /// <summary>
        /// Moves every later entry down one slot. For example, when slot 1 of entries 0 to 4 is
        /// removed, entry 2 moves to 1, entry 3 to 2 and entry 4 to 3, and slot 4 is left empty.
        /// </summary>
        public void OnShipRemoved(int playerIndex, int shipIndex)
        {
            // we know that the backup will be used, so shift every backup cache by one
            // and treat the backup as its own cache
            for (int i = shipIndex; i < 5; ++i)
            {
                _shipRespawnCache.Remove((playerIndex, i));
                if (_shipRespawnCache.TryGetValue((playerIndex, i + 1), out var backup))
                {
                    _shipRespawnCache.Remove((playerIndex, i + 1));
                    _shipRespawnCache[(playerIndex, i)] = backup;
                }
            }
        }
        /// <summary>
        /// Throws when SpawnShip returns null. Otherwise the ship is turned so that its flight
        /// direction matches the spawn point's orientation, and it is placed at the spawn centre.
        /// </summary>
        public void SpawnNewShip(int playerIndex, int shipIndex, bool setControlGroup)
        {
            SpawnPoint spawnPoint = GetSpawnPointForPlayer(playerIndex);
            MPPlayerInit player = Init.MPPlayers[playerIndex];
            var newShip = SpawnShip(player.PlayerID, playerIndex, shipIndex, setControlGroup, false);
            if (newShip == null)
                throw new Exception("Attempted to spawn an illegal ship.");
            newShip.WorldRotation = spawnPoint.SpawnOrientation - (float)newShip.FlightDirection;
            newShip.WorldCenter = spawnPoint.Circle.Center;
            // make sure we're not overlapping with an existing ship
            Algorithms.SeparateCircles(Sim.Rand, 1, Sim.Ships.Count, i =>
                {
                    Circle circle = i == 0 ? newShip.WorldBoundingCircle : Sim.Ships[i - 1].DetWorldBoundingCircle;
                    circle.Radius *= Rules.SpawnSeparationRadiusFactor;
                    return circle;
                },
                (i, center) => newShip.WorldCenter = center);
            // The ship is added to the simulation only after it has been separated from the
            // existing ships.
            Sim.Ships.Add(newShip, true, true, false);
        }

        /// <summary>
        /// Takes the forfeiting player's money and splits it among teammates who are not defeated.
        /// Each share is the remaining money divided by the remaining players, so no remainder is
        /// lost: 10 across 3 players gives 3, 3 and 4. With no teammates left, the money is simply
        /// zeroed.
        /// </summary>
        public override void OnPlayerForfeited(int playerIndex)
        {
            base.OnPlayerForfeited(playerIndex);

            PlayerState playerState = Game.GetPlayerState(playerIndex, true);
            int income = playerState.Money;
            playerState.Money = 0;

            // split money among the remaining players on the team
            using (var remainingPlayers = TempList<PlayerState>.Alloc(GameMode.GetPlayersOnTeam(playerState.Team)))
            {
                remainingPlayers.Remove(playerState);
                remainingPlayers.RemoveAll(ps => GameMode.IsPlayerDefeated(ps.Index));
                while (remainingPlayers.Count > 0)
                {
                    playerState = remainingPlayers[0];
                    int assigned = income / remainingPlayers.Count;
                    playerState.AddMoney(assigned);
                    income -= assigned;
                    remainingPlayers.RemoveAt(0);
                }
            }
        }

        // underlying simulation fixed update hooks
        protected override IEnumerable<Circle> GetPerimeterDistanceObjects()
        {
            foreach (var cp in CapturePoints)
                yield return cp.Circle;
            foreach (var sp in SpawnPoints)
                yield return sp.Circle;
        }

        // private functions
        private void GetWinningTeam(out int? winningTeam, out int capturePoints, bool requireUncontested)
        {
            winningTeam = null;
            capturePoints = int.MinValue;
            foreach (var team in GameMode.Teams)
            {
                if (!GameMode.HasTeamForfeited(team))
                {
                    int teamCPs = CountTeamCapturePoints(team, requireUncontested);
                    if (teamCPs > capturePoints)
                    {
                        winningTeam = team;
                        capturePoints = teamCPs;
                    }
                    else if (teamCPs == capturePoints)
                        winningTeam = null;
                }
            }
        }

        private void InitDominationMap(bool initDoodads)
        {
            // Adds the generated points to both the local lists and the simulation components.
            // Each doodad is spawned with its own seeded temporary random generator.
            var map = DominationMap.Generate(Rules, Init.MapStyle, Init);
            foreach (var capturePoint in map.CapturePoints)
            {
                _capturePoints.Add(capturePoint);
                Sim.Components.Add(capturePoint);
            }
            foreach (var spawnPoint in map.SpawnPoints)
            {
                _spawnPoints.Add(spawnPoint);
                Sim.Components.Add(spawnPoint);
            }

            if (initDoodads)
            {
                foreach (var (rules, center, rot, seed) in map.Doodads)
                    using (var r = TempFastRand.Alloc(seed))
                        rules.SpawnAt(Sim, center, rot, r, null, null, null, false);
            }
        }
        private void ClearDominationMap()
        {
            // Removes every ship first, then unregisters and clears the capture points and the
            // spawn points.
            while (Sim.Ships.Count > 0)
                Sim.Ships.Remove(Sim.Ships[0], true, false, false);

            foreach (var cp in _capturePoints)
                Sim.Components.Remove(cp);
            _capturePoints.Clear();

            foreach (var sp in _spawnPoints)
                Sim.Components.Remove(sp);
            _spawnPoints.Clear();
        }

        /// <summary>
        /// Publishes the spawn point and capture point circles under their tags. Dictionary.Add
        /// throws if either tag is already present.
        /// </summary>
        protected override void GetExtraTagLocs(Dictionary<ID<SimObjectSpawner>, List<Circle>> extraTagLocs)
        {
            base.GetExtraTagLocs(extraTagLocs);

            var spawnPoints = new List<Circle>();
            extraTagLocs.Add(new ID<SimObjectSpawner>("spawn_point"), spawnPoints);
            foreach (var sp in _spawnPoints)
                spawnPoints.Add(sp.Circle);

            var capturePoints = new List<Circle>();
            extraTagLocs.Add(new ID<SimObjectSpawner>("capture_point"), capturePoints);
            foreach (var cp in _capturePoints)
                capturePoints.Add(cp.Circle);
        }

        /// <summary>
        /// A local player on team -5 frames the bounding box of every capture and spawn point. Any
        /// other player frames their own spawn point. If no rectangle is found, the camera is left
        /// unchanged.
        /// </summary>
        protected override void InitializeCamera()
        {
            Rect? rect = null;
            // frame all capture and spawn points if spectator
            if (Game.LocalPlayerState.Team == -5)
            {
                foreach (var cp in _capturePoints)
                {
                    var circleRect = cp.Circle.BoundingRect;
                    if (rect == null)
                        rect = circleRect;
                    else
                    {
                        var bounds = rect.Value;
                        rect = Rect.BoundRects(ref bounds, ref circleRect);
                    }
                }
                foreach (var sp in _spawnPoints)
                {
                    var circleRect = sp.Circle.BoundingRect;
                    if (rect == null)
                        rect = circleRect;
                    else
                    {
                        var bounds = rect.Value;
                        rect = Rect.BoundRects(ref bounds, ref circleRect);
                    }
                }
            }
            else
                rect = GetSpawnPointForPlayer(Game.LocalPlayerIndex)?.Circle.BoundingRect;

            if (rect != null)
            {
                Sim.Camera.WorldLocation = rect.Value.Center;
                Sim.Camera.ViewController.ZoomToFit(rect.Value.Size, true);
            }
        }

        /// <summary>
        /// Overridden with an empty body, so no ships are spawned through this path.
        /// </summary>
        protected override void SpawnPlayer(int playerIndex, bool setControlGroups, bool addToSim = true, List<Ship> ships = null)
        {
        }

        /// <summary>
        /// A cached build is taken by waiting on its Result, and a new build is started for the
        /// same slot right away. Slots without a cache entry fall back to the base loader.
        /// </summary>
        protected override Ship LoadSpawnShip(int playerIndex, int shipIndex)
        {
            if (_shipRespawnCache.TryGetValue((playerIndex, shipIndex), out var shipTask))
            {
                Ship ship = shipTask.Result;
                RefreshCachedShip(playerIndex, shipIndex);
                return ship;
            }
            else
                return base.LoadSpawnShip(playerIndex, shipIndex);
        }

        /// <summary>
        /// The spawn point is chosen by the player's order on their team, modulo the team's spawn
        /// point count. With 3 players and 2 points, the third player (number 2) gets point 0.
        /// </summary>
        private SpawnPoint GetSpawnPointForPlayer(int playerIndex)
        {
            if (playerIndex < 0)
                return null;
            int team = Game.GetPlayerState(playerIndex, false).Team;
            using (var teamSpawnPoints = TempList<SpawnPoint>.Alloc())
            {
                teamSpawnPoints.AddRange(_spawnPoints.Where(sp => sp.Team == team));
                int playerNumber = GetPlayerNumberOnTeam(playerIndex, team);
                return teamSpawnPoints[playerNumber % teamSpawnPoints.Count];
            }
        }

        /// <summary>
        /// Counts the teammates who appear before this player in GameMode.Players. It throws if the
        /// player is not found there.
        /// </summary>
        private int GetPlayerNumberOnTeam(int playerIndex, int team)
        {
            int playerNumber = 0;
            foreach (var p in GameMode.Players)
            {
                if (p == playerIndex)
                    return playerNumber;
                int pTeam = Game.GetPlayerState(p, false).Team;
                if (pTeam == team)
                    playerNumber++;
            }
            throw new Exception("Specified playerIndex wasn't in the game!");
        }

        protected override PvpModeRules GetPvpModeRules() => Rules;

        protected override string GetKeyStringGroup() => "DominationMode";
    }
}
