/*
 * Cancels every construction on a ship, optionally reverting blueprints. Unlike the other inputs
 * here, it checks existence with both extra ExistsInSim flags set to false. Ships without a
 * construction manager are left alone.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Construction;
using Garvetix.Simulation;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Base;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "ClearConstructions")]
	internal class MPClearConstructionsInput : MPInput
	{
		[Serialize]
		public Ship Ship { get; private set; }

		[Serialize]
		public bool RevertBlueprints { get; private set; }

		public MPClearConstructionsInput(Ship ship, bool revertBlueprints)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			Ship = ship;
			RevertBlueprints = revertBlueprints;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Ship == null
				|| !Ship.ExistsInSim(game.Sim, false, false)
				|| !Ship.Commands.IsCommandableBy(playerIndex))
			{
				return;
			}

			// RevertBlueprints is passed as the second argument of CancelAll; the first is always
			// true here.
			Ship.OptionalConstructionManager?.CancelAll(true, RevertBlueprints);
		}
	}
}
