/*
 * Lobby configuration screen for elimination, registered through its attribute as a PvP mode with
 * id Elimination and sort order 2. It adds a synced victory-condition drop list to the shared PvP
 * controls. CreateMPGameInit then turns the chosen values into an EliminationInit.
 */
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Collections;
using Halfling.Gui.Components.Text;
using Halfling.Network;
using Halfling.Gui;
using Halfling.Graphics;
using Halfling.Timing;

using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Garvetix.GalaxyMap;
using static Garvetix.Modes.MPModeConfigGui;

namespace Garvetix.Modes.Pvp.Elimination
{
	[MPGameModeConfig(
		id: "Elimination",
		nameKey: "EliminationModeConfig/Name",
		descriptionKey: "EliminationModeConfig/Description",
		lobbyType: LobbyType.PvP,
		SortOrder = 2)]
	internal class EliminationMPModeConfigGui : PvpMPModeConfigGui
	{
		protected readonly Wrapper<VictoryCondition> _victoryCondition;

		public override ISprite Icon { get { return Rules.Icon; } }

		public EliminationModeRules Rules { get { return GameApp.Rules.EliminationMode; } }
		

		public EliminationMPModeConfigGui(IGameInfo gameInfo)
			: base(gameInfo, "EliminationModeConfig", "Elimination", Features.All)
		{
			// The default is the first condition flagged IsDefault, and First throws if none is
			// flagged. Each label formats the condition's DestructionGoal as a percentage, so 0.5
			// shows as 50.
			_victoryCondition = CreateSyncedDropList<VictoryCondition>(
				Strings.KeyString("EliminationModeConfig/VictoryCondition"),
				Strings.KeyString("EliminationModeConfig/VictoryConditionTip"),
				Rules.VictoryConditions,
				Rules.VictoryConditions.First(vc => vc.IsDefault),
				vc => Strings.KeyStringFmt(vc.NameFmtKey, vc.DestructionGoal * 100),
				"VictoryCondition");
		}


		public override GameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
		{
			// Arguments follow EliminationInit's constructor order; asteroid density is passed as
			// its index in the rules list, and the victory condition contributes only its
			// DestructionGoal.
			return new EliminationInit(
				players, randSeed,
				_teams.Value.TeamCount, _gameSpeed.Value.Speed, _gameSpeedControl.Value, (Time)_timeLimit.Value.Seconds,
				Rules.AsteroidDensities.IndexOf(_asteroidDensity.Value), _perimeterDistance.Value.Radius, _shrinkingPerimeter.Value, _fogOfWar.Value,
				_fleetDistance.Value.Distance, _friendlyFire.Value, _shipConstruction.Value, _resourceDrops.Value,
				_victoryCondition.Value.DestructionGoal);
		}

		protected sealed override PvpModeRules GetPvpModeRules() { return Rules; }
	}
}
