/*
 * Game setup for elimination matches. It carries all the shared PvP options plus a serialized
 * DestructionGoal, the fraction of starting ship value a team must lose to be out, where 0
 * disables the threshold. It also provides a factory that builds a GameRoot driven by an
 * EliminationGameModeManager.
 */
using System.Collections.Generic;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Ships;

namespace Garvetix.Modes.Pvp.Elimination
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Elimination")]
	internal class EliminationInit : PvpInit
	{
		[Serialize] public float DestructionGoal;


		public EliminationInit(
			List<MPPlayerInit> mpPlayers, ulong randSeed,
			int teams, float gameSpeed, GameSpeedControl gameSpeedControl, Time timeLimit,
			int asteroidDensityIndex, float perimeterDistance, bool shrinkingPerimeter, bool fogOfWar,
			float fleetDistance, bool friendlyFire, bool shipConstruction, bool resourceDrops,
			float destructionGoal)
			: base(
				  mpPlayers, randSeed, teams, gameSpeed, gameSpeedControl, timeLimit,
				  asteroidDensityIndex, perimeterDistance, shrinkingPerimeter, fogOfWar,
				  fleetDistance, friendlyFire, shipConstruction, resourceDrops)
			
		{
			DestructionGoal = destructionGoal;
		}
		
		
		public override Garvetix.Game.GameRoot CreateGame(NetManagerFactory netManager)
		{
			// The lambda receives the game being built, so the manager is constructed against it
			// together with this init.
			return new Garvetix.Game.GameRoot(g => new EliminationGameModeManager(g, this), netManager);
		}
	}
}
