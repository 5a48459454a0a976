/*
 * Carries the arena match settings and passes every one of them unchanged to PointmatchInit. It
 * then creates a game whose mode manager is an ArenaGameModeManager built with this same init,
 * which is what lets that manager cast its Init back to ArenaInit.
 */
using System.Collections.Generic;
using Halfling.Gui.Dialogs;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;

namespace Garvetix.Modes.Pvp.Pointmatch.Arena;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("Arena")]
class ArenaInit : PointmatchInit
{
	/// <summary>
	/// The arguments go to the base in the same order they arrive, so any change here must keep
	/// both lists aligned.
	/// </summary>
	public ArenaInit(List<MPPlayerInit> mpPlayers, ulong randSeed, int teams, float gameSpeed, GameSpeedControl gameSpeedControl,
		Time timeLimit, int asteroidDensityIndex, float perimeterDistance, bool shrinkingPerimeter, bool fogOfWar,
		float fleetDistance, bool friendlyFire, bool shipConstruction, bool resourceDrops,
		int teamFunds, bool shareTeamFunds, bool allowChangeShips, int maxShipsPerPlayer, int maxShipValue, bool allowIllegalShips,
		int goalPoints) :
		base(mpPlayers, randSeed, teams, gameSpeed, gameSpeedControl, timeLimit, asteroidDensityIndex, perimeterDistance,
			shrinkingPerimeter, fogOfWar, fleetDistance, friendlyFire,
			shipConstruction, resourceDrops, teamFunds, shareTeamFunds, allowChangeShips, maxShipsPerPlayer,
			maxShipValue, allowIllegalShips, goalPoints)
	{}

	/// <summary>
	/// The lambda receives the new GameRoot and builds the mode manager for it.
	/// </summary>
	public override Game.GameRoot CreateGame(NetManagerFactory netManager)
		=> new(new(gameRoot => new ArenaGameModeManager(gameRoot, this)), netManager);
}
