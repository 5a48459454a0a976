/*
 * Multiplayer settings for a game whose mode is not set yet. It accepts up to eight players, AI
 * included, but refuses every permission: assigning ships, seeing ships or teams, joining teams
 * and readying all return false, so no player can ready. Its checks on team and ship validity
 * always pass.
 */
using Garvetix.Ships;
using Halfling;
using Halfling.Graphics;
using System;
using System.Collections.Generic;

namespace Garvetix.Modes {
  class UnsetMPModeConfigGui : MPModeConfigGui {
    /// <summary>
    /// Both this property and CreateMPGameInit throw NotSupportedException, so callers must not ask
    /// this mode for an icon or a game start.
    /// </summary>
    public override ISprite Icon => throw new NotSupportedException();
    public override int MaxPlayers => 8;
    public override bool AllowAIPlayers => true;

    public UnsetMPModeConfigGui(IGameInfo gameInfo) : base(gameInfo) {
    }

    /// <summary>
    /// Every new player is put on team 0.
    /// </summary>
    public override int GetNewPlayerTeam() => 0;
    public override int GetMaxShipsForPlayer(IPlayerInfo player) => 0;
    public override bool CanAssignPlayerShips(IPlayerInfo player) => false;
    public override bool CanPlayerAssignShips(IPlayerInfo fromPlayer, IPlayerInfo forPlayer) => false;
    public override bool CanSeePlayerShips(IPlayerInfo player) => false;
    public override int GetPlayerRemainingFunds(IPlayerInfo player) => 0;
    /// <summary>
    /// A range from 0 to int.MaxValue sets no limit on ship value.
    /// </summary>
    public override Range<int> GetShipValueRange(IPlayerInfo player, int shipIndex) => new Range<int>(0, int.MaxValue);
    public override bool CanSeeTeam(int team) => false;
    /// <summary>
    /// Always returns true, like IsShipLegal below, so validity checks never flag a player while
    /// the permission checks refuse every action.
    /// </summary>
    public override bool IsCurrentTeamValid(IPlayerInfo player) => true;
    public override bool CanPlayerJoinTeam(IPlayerInfo player, int team, bool requestedByHost) => false;
    public override bool IsShipLegal(IPlayerInfo player, int shipIndex, Ship ship) => true;
    public override bool CanPlayerReady(IPlayerInfo player) => false;

    public override GameInit CreateMPGameInit(List<Garvetix.Game.Multiplayer.MPPlayerInit> players, ulong randSeed) {
      throw new NotSupportedException();
    }
  }
}
