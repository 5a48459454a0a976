/*
 * Runs arena point scoring inside the simulation. Each ship gets a pool of points from its
 * physical value, and part damage, part loss, crew deaths and ship splits drain that pool as value
 * is lost. The drained points go to the responsible players, negated when they are not enemies of
 * the ship's initial owner. Ship, player and team state live in three serialized dictionaries.
 * Ship entries are created at init, on respawn and on splits, and dropped through the
 * Ships.Removed handler hooked in OnSimStarting. FixedUpdate adds environmental damage and
 * penalties for not respawning.
 */
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Modes.Pvp.Pointmatch.Arena
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ArenaMode")]
    internal class ArenaSimModeManager : PointmatchSimModeManager
    {
        private const float FLOATING_TEXT_SCALE_EXP = 0.25f;
        private const float FLOATING_TEXT_MAX_SCALE = 3.0f;

        /// <summary>
        /// Rules come from the global rule set, while GameMode casts Game.Mode and so throws
        /// InvalidCastException if the mode is not an ArenaGameModeManager.
        /// </summary>
        public ArenaModeRules Rules { get => GameApp.Rules.ArenaMode; }
        public ArenaGameModeManager GameMode { get => (ArenaGameModeManager)Game.Mode; }
        public ArenaInit Init { get => GameMode.Init; }

        /// <summary>
        /// Holds one entry per tracked ship. Entries are added with Dictionary.Add, so tracking the
        /// same ship twice throws, and ships without an entry are worth zero points everywhere.
        /// </summary>
        [Serialize(ReadContentOnly = true, Alias = "_shipInfos2")]
        private readonly Dictionary<Ship, ShipInfo> _shipInfos = new();
        /// <summary>
        /// Keyed by player index; being sorted, FixedUpdate walks players in ascending index order
        /// regardless of insertion order.
        /// </summary>
        [Serialize(ReadContentOnly = true, Alias = "_playerInfos2")]
        private readonly SortedDictionary<int, PlayerInfo> _playerInfos = new();
        /// <summary>
        /// Keyed by team number, with one entry per distinct team among the mode's players.
        /// </summary>
        [Serialize(ReadContentOnly = true, Alias = "_teamInfos2")]
        private readonly SortedDictionary<int, TeamInfo> _teamInfos = new();

        public ArenaSimModeManager(SimRoot sim) : base(sim)
        {
        }

        [GenericConstructor]
        protected ArenaSimModeManager(GenericSerialReader reader) : base(reader)
        {
        }

        /// <summary>
        /// Starts every player's manual-respawn cooldown at the current logical time, then gives
        /// points to every ship already in the simulation.
        /// </summary>
        public override void InitSimRoot()
        {
            base.InitSimRoot();

            foreach (var playerIndex in GameMode.Players)
            {
                var playerInfo = new PlayerInfo();
                playerInfo.LastSpawnTime = Sim.LogicalTime;
                _playerInfos.Add(playerIndex, playerInfo);

                var team = Game.GetPlayerState(playerIndex, deterministic: true).Team;
                // Several players can share a team, so the team entry is created only on its first
                // player.
                if (!_teamInfos.ContainsKey(team))
                {
                    _teamInfos.Add(team, new TeamInfo());
                }
            }
            foreach (var ship in Sim.Ships)
            {
                GiveInitialPoints(ship);
            }
        }
        public override void OnSimStarting(bool loaded)
        {
            base.OnSimStarting(loaded);

            // Subscribed on every start, loaded or fresh, so removed ships always lose their point
            // entry.
            Sim.Ships.Removed += OnShipRemoved;
        }
        public override void OnPartDamaged(Ship ship, Part part, int damage)
        {
            base.OnPartDamaged(ship, part, damage);
            // Points drain only while the ship still holds some, but kill credit is checked on
            // every event because GiveKillCredit itself decides whether anything is left to hand
            // out.
            if (part.ExistsInSim(Sim) && _shipInfos.TryGetValue(ship, out var info))
            {
                if (info.RemainingPoints > 0)
                {
                    AccumulateDamage(ship, info, part.WorldCenter);
                }
                GiveKillCredit(ship, info);
            }
        }
        public override void OnPartDestroyed(Ship ship, Part part)
        {
            base.OnPartDestroyed(ship, part);
            if (_shipInfos.TryGetValue(ship, out var info))
            {
                if (info.RemainingPoints > 0)
                {
                    // Uses the part's local center mapped to world space as the floating-text
                    // position, unlike OnPartDamaged, which reads WorldCenter.
                    AccumulateDamage(ship, info, ship.TransformPointToWorld(part.LocalCenter));
                }
                GiveKillCredit(ship, info);
            }
        }
        public override void OnCrewKilled(CrewSoul crew, Vector2 worldLoc, Ship? wasOnShip, Ship? wasAssignedToShip)
        {
            base.OnCrewKilled(crew, worldLoc, wasOnShip, wasAssignedToShip);
            // A crew death is charged to the ship the crew was assigned to, not the ship they
            // stood on.
            if (wasAssignedToShip != null && _shipInfos.TryGetValue(wasAssignedToShip, out var info))
            {
                if (info.RemainingPoints > 0)
                {
                    AccumulateDamage(wasAssignedToShip, info, worldLoc);
                }
                GiveKillCredit(wasAssignedToShip, info);
            }
        }
        public override void OnShipSplit(Ship oldShip, List<Ship> newShips)
        {
            base.OnShipSplit(oldShip, newShips);
            // Each new piece gets a ShipInfo with the old initial owner. Significant pieces take a
            // share of points proportional to their value, and insignificant pieces start with
            // zero points.
            if (_shipInfos.TryGetValue(oldShip, out var info))
            {
                if (info.RemainingPoints > 0)
                {
                    // Starting at int.MinValue makes the first insignificant piece always become
                    // the largest seen.
                    var maxValue = int.MinValue;
                    Vector2? maxValueLocation = null;
                    foreach (var newShip in newShips)
                    {
                        var value = newShip.TotalPhysicalValue;
                        var newInfo = new ShipInfo(info.InitialOwner, value);
                        // Add throws if a new piece already has an entry.
                        _shipInfos.Add(newShip, newInfo);

                        if (newShip.IsSignificant)
                        {
                            // NOTE: this value relies heavily on whether an invariant of the game
                            // code is always kept, specifically that newShips isn't returned
                            // unless a ship was *guaranteed* to be split off during the damage
                            // update, even if the ship types are unchanged.

                            var ratio = info.PrevValue / info.RemainingPoints;
                            // Ratio is value per point in integer division. With PrevValue 1000
                            // and RemainingPoints 10, ratio is 100, so a significant piece worth
                            // 300 takes 3 points, and the old entry keeps 7 points and PrevValue
                            // 700.
                            var newRPValue = value / ratio;

                            newInfo.RemainingPoints = newRPValue;
                            info.RemainingPoints -= newRPValue;
                            info.PrevValue -= value;

                            // If all points were given away to new significant ships,
                            // then there's no point to continuing. (This shouldn't
                            // happen in practice anyways if we assume the invariant
                            // does hold, but still.)
                            if (info.RemainingPoints <= 0)
                            {
                                // Breaking here leaves the remaining new pieces without any
                                // ShipInfo, so they are worth zero points.
                                break;
                            }
                        }
                        else if (newShip.TotalPhysicalValue > maxValue)
                        {
                            maxValue = newShip.TotalPhysicalValue;
                            maxValueLocation = newShip.WorldCenter;
                        }
                    }

                    // Credit all the remaining points to the largest new ship.
                    AccumulateDamage(oldShip, info, maxValueLocation);
                }
                GiveKillCredit(oldShip, info);
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // After the battle ends, neither junk damage nor respawn penalties apply.
            if (!GameMode.IsBattleEnded)
            {
                // Apply environmental damage to inert non-core pieces.
                foreach (var ship in Sim.Ships)
                {
                    // Junk ships and ships abandoned by a despawn keep taking continuous damage
                    // unless their rules make them immune.
                    if (!ship.Rules.ImmuneToEnvDamage && (ship.IsJunk || _shipInfos.TryGetValue(ship, out var info) && info.IsAbandoned))
                    {
                        // Pushing source player -1 makes AccumulateDamage credit this damage to
                        // index -1, which receives no points but still counts as damage received
                        // by the owner.
                        using (Sim.PushCurrentActionSourcePlayer(-1))
                        {
                            ship.ApplyContinuousDamage(Rules.JunkDamageChancePerTick, Rules.JunkDamageFractionPerTick, null, null);
                        }
                    }
                }

                // Apply automatic respawn delay penalty.
                foreach (var (playerIndex, playerInfo) in _playerInfos)
                {
                    // The penalty starts only after the respawn delay plus the extra grace delay
                    // have both passed since despawning, and never for defeated players.
                    if (playerInfo.DespawnTime != null &&
                        playerInfo.DespawnTime.Value + Rules.RespawnDelay + (Time)Rules.NotRespawningPenaltyDelay < Sim.LogicalTime &&
                        !GameMode.IsPlayerDefeated(playerIndex))
                    {
                        var currentScore = GetPlayerScore(playerIndex);
                        if (currentScore > 0)
                        {
                            // Fractional penalty carries over between ticks. For example, score
                            // 200, fraction 0.01 per second and a 0.02 second interval add 0.04
                            // per tick, so one point is deducted after 25 ticks.
                            playerInfo.AccumulatedNotRespawningPenalty += currentScore * Rules.NotRespawningPenaltyFractionPerSecond * (float)Sim.FixedUpdater.Interval;
                            var intPenalty = (int)Mathx.Floor(playerInfo.AccumulatedNotRespawningPenalty);
                            AddPoints(playerIndex, -intPenalty);
                            playerInfo.AccumulatedNotRespawningPenalty -= intPenalty;
                        }
                    }
                }
            }
        }
        public override string GetShipMouseOverText(Ship ship, Color? overrideColor = null)
        {
            var text = base.GetShipMouseOverText(ship, overrideColor);

            var points = GetShipPoints(ship);
            if (points != 0)
            {
                // The line is appended only for ships with non-zero points, using the
                // ShipPointsFmt string under the ArenaMode key group.
                text += $"\n<nostyle>{Strings.FormatText(GetKeyStringGroup() + "/ShipPointsFmt", points)}</nostyle>";
            }

            return text;
        }
        public override int GetAllegianceForReducedShip(Ship ship, Ship originalShip, out int? updateCrewAllegiance)
        {
            // A reduced ship that still holds points stays with its current metadata player, and
            // crew allegiance is left untouched by returning null.
            if (GetShipPoints(ship) > 0)
            {
                updateCrewAllegiance = null;
                return ship.Metadata.PlayerIndex;
            }
            else
            {
                return base.GetAllegianceForReducedShip(ship, originalShip, out updateCrewAllegiance);
            }
        }

        /// <summary>
        /// Callers pass points lost rather than raw value damage, so both totals are in points. The
        /// indexers throw for a player or team that was not registered in InitSimRoot.
        /// </summary>
        public void AddDamageReceived(int playerIndex, int damage)
        {
            var playerInfo = _playerInfos[playerIndex];
            playerInfo.DamageReceived += damage;

            var teamInfo = _teamInfos[Game.GetPlayerState(playerIndex, deterministic: true).Team];
            teamInfo.DamageReceived += damage;
        }
        public int GetShipPoints(Ship ship)
        {
            if (_shipInfos.TryGetValue(ship, out var info))
            {
                return info.RemainingPoints;
            }
            else
            {
                return 0;
            }
        }
        public int GetPlayerDamageReceived(int playerIndex)
        {
            return _playerInfos[playerIndex].DamageReceived;
        }
        public int GetTeamDamageReceived(int team)
        {
            return _teamInfos[team].DamageReceived;
        }
        public override void ModifyAIAttackValue(Ship sourceShip, Ship targetShip, ref float value)
        {
            // AI attack value rises by the target's points, so point-carrying ships rank higher,
            // while ships without points are unaffected.
            var points = GetShipPoints(targetShip);
            value += points;
        }

        public void ManualRespawn(int playerIndex)
        {
            // Despawns with the respawn timer started. It does not check CanPlayerManualRespawn,
            // so callers must.
            DespawnPlayer(playerIndex, true);
        }
        public bool CanPlayerManualRespawn(int playerIndex)
        {
            // Allowed only when no respawn delay is pending, the cooldown has run out and the
            // player is not defeated.
            return GetPlayerRespawnDelayRemaining(playerIndex) == null &&
                GetPlayerManualRespawnCooldownRemaining(playerIndex) <= Time.Zero &&
                !GameMode.IsPlayerDefeated(playerIndex);
        }
        public Time GetPlayerManualRespawnCooldownRemaining(int playerIndex)
        {
            var cooldown = Rules.ManualRespawnCooldown;
            var time = Sim.LogicalTime;
            var info = _playerInfos[playerIndex];
            // For example, a 30 second cooldown with the player spawned 12 seconds ago leaves 18;
            // spawned 40 seconds ago gives a negative value clamped to 0.
            var cooldownRemaining = Mathx.Max((float)(cooldown - (time - info.LastSpawnTime)), 0);
            return (Time)cooldownRemaining;
        }
        public bool CanLocalPlayerManualRespawn => CanPlayerManualRespawn(Game.LocalPlayerIndex);
        public Time LocalPlayerManualRespawnCooldownRemaining => GetPlayerManualRespawnCooldownRemaining(Game.LocalPlayerIndex);
        public int GetPlayerTotalPointValue(int playerIndex)
        {
            var pointValue = 0;
            foreach (var ship in Sim.Ships)
            {
                // Counts ships by their current metadata owner, not by InitialOwner, and ignores
                // untracked ships.
                if (ship.Metadata.PlayerIndex == playerIndex && _shipInfos.TryGetValue(ship, out var info))
                {
                    pointValue += info.RemainingPoints;
                }
            }
            return pointValue;
        }
        /// <summary>
        /// Sums physical value of every ship the player currently owns, tracked or not.
        /// </summary>
        public int GetPlayerTotalPhysicalValue(int playerIndex)
        {
            var pointsValue = 0;
            foreach (var ship in Sim.Ships)
            {
                if (ship.Metadata.PlayerIndex == playerIndex)
                {
                    pointsValue += ship.TotalPhysicalValue;
                }
            }
            return pointsValue;
        }

        protected override void DespawnPlayer(int playerIndex, bool startRespawnTimer)
        {
            base.DespawnPlayer(playerIndex, startRespawnTimer);

            // Recorded so FixedUpdate can start the not-respawning penalty after the delays.
            _playerInfos[playerIndex].DespawnTime = Sim.LogicalTime;

            foreach (var ship in Sim.Ships)
            {
                if (_shipInfos.TryGetValue(ship, out var info) && info.InitialOwner == playerIndex)
                {
                    // Among ships the player started with, pointless ships self-destruct entirely.
                    // Ships still holding points are abandoned instead, and FixedUpdate keeps
                    // damaging them.
                    if (info.RemainingPoints <= 0)
                    {
                        ship.SelfDestruct(Rules.RespawnSelfDestructDuration, forceAllParts: true);
                    }
                    else
                    {
                        // Resetting PrevValue means later AccumulateDamage calls measure only
                        // value lost from this moment on.
                        info.PrevValue = ship.TotalPhysicalValue;
                        info.IsAbandoned = true;
                    }
                }
            }
        }
        protected override void PositionRespawnedShips(int playerIndex, List<Ship> ships)
        {
            // Placement avoids only non-junk ships, so junk may still overlap the new ships.
            PositionShipsNearCenter(ships,
                Rules.MinRespawnDistanceFromCenter,
                Rules.MinRespawnDistanceFromOthers,
                Rules.RespawnCheckAngleIncrement,
                Rules.RespawnCheckDistanceIncrement,
                static s => !s.IsJunk);

            foreach (var ship in ships)
            {
                // Any ship overlapping a respawned ship's bounding circle is removed and disposed,
                // which clears junk left in the spawn area.
                using var intersecting = TempList<Ship>.Alloc();
                Sim.Ships.DetFindIntersectingWith(ship.DetWorldBoundingCircle, intersecting);
                foreach (var intersectingShip in intersecting)
                {
                    Sim.Ships.Remove(intersectingShip, dispose: true, handleLostShip: false);
                }
            }
        }
        protected override void OnPlayerRespawned(int playerIndex, List<Ship> ships)
        {
            // Resetting LastSpawnTime restarts the manual-respawn cooldown, and clearing
            // DespawnTime stops the not-respawning penalty.
            var info = _playerInfos[playerIndex];
            info.LastSpawnTime = Sim.LogicalTime;
            info.DespawnTime = null;

            // Give new points.
            foreach (var ship in ships)
            {
                GiveInitialPoints(ship);
            }
        }

        private void GiveInitialPoints(Ship ship)
        {
            var info = new ShipInfo(ship.Metadata.PlayerIndex, ship.TotalPhysicalValue);
            // The value-per-point quotient is rounded up, so if the division yields 9.5 the ship
            // gets 10 points, and any ship with positive value gets at least one point.
            info.RemainingPoints = (int)Mathx.Ceiling(ship.TotalPhysicalValue / Rules.ValuePerPoint);
            _shipInfos.Add(ship, info);
        }
        private void AccumulateDamage(Ship ship, ShipInfo info, Vector2? location)
        {
            // Converts one player's value damage into whole points. Leftover value below one point
            // stays in that player's accumulator for later hits.
            void _AccumulateDamageForPlayer(int damage, int creditToPlayer)
            {
                var now = Sim.LogicalTime;

                // Non-positive damage records nothing, not even rolling or last-tick damage.
                if (damage <= 0)
                {
                    return;
                }

                if (info.RemainingPoints > 0)
                {
                    info.AccumulatedValueDamagePerPlayer.TryGetValue(creditToPlayer, out var accumulatedValueDamage);
                    accumulatedValueDamage += damage;

                    // With current value 900, accumulated 100 and 10 points, oldValue is 1000 and
                    // ratio 100, so 1 point is lost and the accumulator returns to 0. A 50-value
                    // hit alone would lose 0 points and carry the 50.
                    var oldValue = ship.TotalPhysicalValue + accumulatedValueDamage;
                    var ratio = (float)oldValue / info.RemainingPoints;
                    var lostPoints = (int)(accumulatedValueDamage / ratio);

                    // Damage by the owner or a non-enemy costs the damaging player the points
                    // instead of awarding them.
                    var creditPoints = AreEnemies(creditToPlayer, info.InitialOwner) ? lostPoints : -lostPoints;
                    // Negative indices such as the neutral -1 earn nothing, yet the owner's damage
                    // received still counts.
                    if (creditToPlayer >= 0)
                    {
                        AddPoints(creditToPlayer, creditPoints);
                    }
                    AddDamageReceived(info.InitialOwner, lostPoints);

                    info.RemainingPoints -= lostPoints;
                    accumulatedValueDamage -= (int)Mathx.Ceiling(lostPoints * ratio);
                    info.AccumulatedValueDamagePerPlayer[creditToPlayer] = accumulatedValueDamage;

                    DisplayDamagePoints(creditPoints, creditToPlayer, location);
                }

                // The rolling window feeds kill credit, and the last-tick record feeds the
                // proportional split when no source player is known.
                info.ExpireRollingDamageForPlayer(creditToPlayer, now - Rules.RollingDamageTime);
                info.AddRollingDamageForPlayer(creditToPlayer, damage, now);
                info.AddLastTickDamageForPlayer(creditToPlayer, damage, Sim.Tick);
            }

            var newValue = ship.TotalPhysicalValue;
            // Damage is the drop in physical value since the previous call, so only net value loss
            // counts.
            var damageDone = info.PrevValue - newValue;
            info.PrevValue = newValue;

            if (Sim.CurrentActionSourcePlayer is int sourcePlayer)
            {
                _AccumulateDamageForPlayer(damageDone, sourcePlayer);
            }
            else if (info.LastTickDamagePerPlayer.Count > 0)
            {
                // Dish out damage credit proportionally since we don't know who to credit.

                using var combinedLastTickDamagePerPlayer = TempList<(int Player, int Damage)>.Alloc();
                var combinedLastTickDamage = 0;
                foreach (var (player, damage) in info.LastTickDamagePerPlayer)
                {
                    combinedLastTickDamagePerPlayer.Add((player, damage));
                    combinedLastTickDamage += damage;
                }
                // Sorting largest first lets the biggest contributor take the first rounded-up
                // share.
                combinedLastTickDamagePerPlayer.Sort((p1, p2) => p2.Damage.CompareTo(p1.Damage));

                foreach (var (player, damage) in combinedLastTickDamagePerPlayer)
                {
                    // With damageDone 10 and last-tick damage A=3 and B=1, A gets ceil(3/4*10)=8,
                    // leaving 2 with combined 1, and B gets ceil(1/1*2)=2, so the shares add up to
                    // 10.
                    var creditDamage = (int)Mathx.Ceiling((float)damage / combinedLastTickDamage * damageDone);
                    damageDone -= creditDamage;
                    combinedLastTickDamage -= damage;

                    _AccumulateDamageForPlayer(creditDamage, player);
                }
            }
        }
        private void GiveKillCredit(Ship ship, ShipInfo info)
        {
            // Once a ship is no longer significant, all its remaining points go to the players who
            // damaged it within the rolling window. If nobody has, the points stay on the ship.
            if (!ship.IsSignificant && info.RemainingPoints > 0)
            {
                info.ExpireRollingDamageForAllPlayers(Sim.LogicalTime - Rules.RollingDamageTime);

                using var combinedRollingDamagePerPlayer = TempList<(int Player, int Damage)>.Alloc();
                var combinedRollingDamage = 0;

                foreach (var (playerIndex, rollingDamage) in info.RollingDamagePerPlayer)
                {
                    var totalPlayerRollingDamage = 0;
                    foreach (var damageTuple in rollingDamage)
                    {
                        combinedRollingDamage += damageTuple.Damage;
                        totalPlayerRollingDamage += damageTuple.Damage;
                    }
                    // Players whose window emptied are left out, since their queues stay in the
                    // dictionary after expiring.
                    if (totalPlayerRollingDamage > 0)
                    {
                        combinedRollingDamagePerPlayer.Add((playerIndex, totalPlayerRollingDamage));
                    }
                }
                combinedRollingDamagePerPlayer.Sort((p1, p2) => p2.Damage.CompareTo(p1.Damage));

                foreach (var (playerIndex, rollingDamage) in combinedRollingDamagePerPlayer)
                {
                    // Shares come from what is still left. For example, 5 points with rolling
                    // damage A=60 and B=40 give A ceil(0.6*5)=3, then B ceil(40/40*2)=2, leaving
                    // 0.
                    var creditPoints = (int)Mathx.Ceiling((float)rollingDamage / combinedRollingDamage * info.RemainingPoints);
                    info.RemainingPoints -= creditPoints;
                    combinedRollingDamage -= rollingDamage;

                    if (creditPoints > 0)
                    {
                        _GiveKillCredit(creditPoints, playerIndex);
                    }
                }
            }

            void _GiveKillCredit(int points, int creditToPlayer)
            {
                var creditPoints = AreEnemies(creditToPlayer, info.InitialOwner) ? points : -points;
                // The defeat animation plays only when the local player actually gains points.
                if (creditToPlayer == Game.LocalPlayerIndex && creditPoints > 0)
                {
                    GameMode.AnimateEnemyDefeated(points);
                }
                if (creditToPlayer >= 0)
                {
                    AddPoints(creditToPlayer, creditPoints);
                }
                // The owner's damage received always counts the full points, whatever sign the
                // credit has.
                AddDamageReceived(info.InitialOwner, points);

                DisplayDamagePoints(creditPoints, creditToPlayer, ship.WorldCenter);
            }
        }
        private void DisplayDamagePoints(int points, int creditToPlayer, Vector2? location)
        {
            // Text appears only for the local player's own credit, with the setting on, non-zero
            // points and a known location, and only if the spot is in view and within the local
            // player's sight.
            if (Settings.MPShowDamagePoints && points != 0 && creditToPlayer == Game.LocalPlayerIndex && location != null)
            {
                // If this should display damage points, then included in this is a check to see if the local player is able to see it.
                var rect = Sim.WorldViewRect;
                if (rect.Contains(location.Value) && Sim.Ships.LocalPlayerSightCirclesContains(location.Value, false))
                {
                    const float FLOATING_TEXT_SCALE_EXP = 0.25f,
                                FLOATING_TEXT_MAX_SCALE = 3.0f;
                    var gui = Game.Gui;
                    var text = points >= 0 ? $"+{points}" : points.ToString();
                    var pos = location.Value;
                    var color = points >= 0 ? WidgetRules.Instance.Label.TextRenderer.Color : WidgetRules.Instance.BadTextColor;
                    var initialScale = 1.0f;
                    // Scale grows with the fourth root of the points and is capped: 16 points
                    // scale to 2, while 81 or more reach the cap of 3.
                    var finalScale = Mathx.Min(Mathx.Pow(Mathx.Abs(points), FLOATING_TEXT_SCALE_EXP), FLOATING_TEXT_MAX_SCALE);
                    gui.CreateFloatingText(text, pos, color, initialScale, null, finalScale, false);
                }
            }
        }

        /// <summary>
        /// These overrides give the base pointmatch logic the arena rules, the ArenaMode string
        /// group and the arena respawn delay.
        /// </summary>
        protected override PointmatchModeRules GetPointmatchModeRules() => Rules;
        protected override string GetKeyStringGroup() => "ArenaMode";
        protected override Time GetRespawnDelay() => Rules.RespawnDelay;

        private void OnShipRemoved(object? sender, Ship ship)
        {
            // A removed ship's unclaimed points vanish with its entry.
            _shipInfos.Remove(ship);
        }

        /// <summary>
        /// Per-ship scoring state, created only through the two-argument constructor in this class.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        private class ShipInfo
        {
            /// <summary>
            /// The owner at creation, used for enemy checks and damage received even after the ship
            /// changes hands.
            /// </summary>
            [Serialize]
            public readonly int InitialOwner;
            [Serialize]
            public int RemainingPoints;
            [Serialize]
            public bool IsAbandoned;
            /// <summary>
            /// The physical value last seen by AccumulateDamage, or reset on despawn and reduced by
            /// splits.
            /// </summary>
            [Serialize]
            public int PrevValue;
            /// <summary>
            /// Value damage per player that has not yet added up to a whole point.
            /// </summary>
            [Serialize(ReadContentOnly = true)]
            public readonly Dictionary<int, int> AccumulatedValueDamagePerPlayer = new(); // Note: index -1 = neutral

            /// <summary>
            /// Queues are appended with the current time, so each stays oldest-first and expiry can
            /// stop at the first entry still in the window.
            /// </summary>
            [Serialize(ReadContentOnly = true)]
            public readonly Dictionary<int, Queue<(int Damage, Time DamageTime)>> RollingDamagePerPlayer = new();
            /// <summary>
            /// Starting at int.MinValue ensures the first recorded damage clears the dictionary and
            /// sets the tick.
            /// </summary>
            [Serialize]
            public int LastDamageTick = int.MinValue;
            /// <summary>
            /// Holds only damage dealt during tick LastDamageTick.
            /// </summary>
            [Serialize(ReadContentOnly = true)]
            public Dictionary<int, int> LastTickDamagePerPlayer = new();

            public ShipInfo()
            {
            }
            public ShipInfo(int initialOwner, int initialValue)
            {
                InitialOwner = initialOwner;
                PrevValue = initialValue;
            }

            public void AddRollingDamageForPlayer(int playerIndex, int damage, Time now)
            {
                if (!RollingDamagePerPlayer.TryGetValue(playerIndex, out var rollingDamage))
                {
                    RollingDamagePerPlayer.Add(playerIndex, rollingDamage = new());
                }
                rollingDamage.Enqueue((damage, now));
            }
            /// <summary>
            /// Damage from an earlier tick is discarded as soon as a new tick's damage arrives.
            /// </summary>
            public void AddLastTickDamageForPlayer(int playerIndex, int damage, int tick)
            {
                if (tick != LastDamageTick)
                {
                    LastTickDamagePerPlayer.Clear();
                    LastDamageTick = tick;
                }
                LastTickDamagePerPlayer.TryGetValue(playerIndex, out var oldDamage);
                LastTickDamagePerPlayer[playerIndex] = oldDamage + damage;
            }
            public void ExpireRollingDamageForPlayer(int playerIndex, Time expireBefore)
            {
                if (RollingDamagePerPlayer.TryGetValue(playerIndex, out var rollingDamage))
                {
                    // Relies on the queue being time-ordered, removing only from the front until
                    // an entry is not older than expireBefore.
                    while (rollingDamage.Count > 0 && rollingDamage.Peek().DamageTime < expireBefore)
                    {
                        rollingDamage.Dequeue();
                    }
                }
            }
            public void ExpireRollingDamageForAllPlayers(Time expireBefore)
            {
                // Emptied queues remain in the dictionary, which is why GiveKillCredit skips zero
                // totals.
                foreach (var rollingDamage in RollingDamagePerPlayer.Values)
                {
                    while (rollingDamage.Count > 0 && rollingDamage.Peek().DamageTime < expireBefore)
                    {
                        rollingDamage.Dequeue();
                    }
                }
            }
        }
        /// <summary>
        /// Per-player respawn timing, penalty carry and points lost.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        private class PlayerInfo
        {
            [Serialize]
            public int DamageReceived = 0;
            [Serialize]
            public Time LastSpawnTime;
            /// <summary>
            /// Null while the player is spawned; set by DespawnPlayer and cleared on respawn.
            /// </summary>
            [Serialize]
            public Time? DespawnTime;
            /// <summary>
            /// Holds only the fractional remainder after each tick's whole-point deduction.
            /// </summary>
            [Serialize]
            public float AccumulatedNotRespawningPenalty = 0;
            public PlayerInfo()
            {
            }
        }
        /// <summary>
        /// Per-team sum of points lost by its players' ships.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        private class TeamInfo
        {
            [Serialize]
            public int DamageReceived = 0;
            public TeamInfo()
            {
            }
        }
    }
}
