/*
 * Lobby configuration page for Arena mode. The attribute lists it among PvP modes with sort order
 * 3, and the point match base supplies the settings widgets. When a match starts, the values
 * chosen in those widgets become an ArenaInit through CreateMPGameInit.
 */
using System.Collections.Generic;
using Halfling.Graphics;
using Halfling.Collections;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Network;
using Halfling.Timing;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes.Pvp.Pointmatch;
using Garvetix.Multiplayer;

namespace Garvetix.Modes.Pvp.Pointmatch.Arena;

[MPGameModeConfig("Arena", "ArenaModeConfig/Name", "ArenaModeConfig/Description", LobbyType.PvP, SortOrder = 3)]
class ArenaMPModeConfigGui : PointmatchMPModeConfigGui
{
	public override ISprite? Icon => Rules.Icon;
	public new ArenaModeRules Rules => GameApp.Rules.ArenaMode;

	public ArenaMPModeConfigGui(MPModeConfigGui.IGameInfo gameInfo) : base(gameInfo, "ArenaModeConfig", "Arena", Features.All)
	{}

	/// <summary>
	/// Asteroid density is stored as its index in Rules.AsteroidDensities. The ship value limit
	/// applies only when more than one ship is allowed. For example, with a maximum of one ship,
	/// int.MaxValue is passed and the value limit is lifted.
	/// </summary>
	public override GameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
		=> new ArenaInit(players, randSeed, _teams.Value.TeamCount, _gameSpeed.Value.Speed,
			_gameSpeedControl.Value, _timeLimit.Value.Seconds, Rules.AsteroidDensities.IndexOf(_asteroidDensity.Value),
			_perimeterDistance.Value.Radius, _shrinkingPerimeter.Value, _fogOfWar.Value,
			_fleetDistance.Value.Distance, _friendlyFire.Value,
			_shipConstruction.Value, _resourceDrops.Value, _funds.Value, _shareTeamFunds.Value, _allowChangeShips.Value,
			_maxShips.Value, _maxShips.Value > 1 ? _maxShipValue.Value : int.MaxValue, _allowIllegalShips.Value, _goalPoints.Value);

	/// <summary>
	/// Gives the point match base the arena rules instead of its own.
	/// </summary>
	protected override PointmatchModeRules GetPointmatchModeRules() => Rules;
}
