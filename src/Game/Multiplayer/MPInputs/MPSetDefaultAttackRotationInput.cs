/*
 * Sets a ship's default attack rotation, a direction that may be null, as a serialized multiplayer
 * input. The local immediate path edits only the displayed part of the stored value. Execute
 * builds a new value that replaces it, unless force is set or the sender may command an existing
 * ship.
 */
using System;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType("SetDefaultAttackRotation")]
	class MPSetDefaultAttackRotationInput : MPInput
	{
		[Serialize]
		public Ship Ship { get; private set; }

		[Serialize]
		public Direction? DefaultAttackRotation { get; private set; }


		/// <summary>
		/// The ship must not be null; a null rotation is allowed and is stored as null.
		/// </summary>
		public MPSetDefaultAttackRotationInput(Ship ship, Direction? defaultAttackRotation)
		{
			if(ship == null)
				throw new ArgumentNullException(nameof(ship));
			Ship = ship;
			DefaultAttackRotation = defaultAttackRotation;
		}


		public override void ExecuteLocalImmediate(GameRoot game)
		{
			if(Ship.ExistsInSim(game.Sim, falseIfNoParts: false))
			{
				var val = Ship.Metadata.DefaultAttackRotation;
				// Only the Displayed field changes; reassigning the value to Metadata is what
				// stores it.
				val.Displayed = DefaultAttackRotation;
				Ship.Metadata.DefaultAttackRotation = val;
			}
		}


		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// The checks run in order: null ship first, then force, then the command permission
			// and existence in the simulation.
			if(Ship is not null && (force
				|| (Ship.Commands.IsCommandableBy(playerIndex) && Ship.ExistsInSim(game.Sim, falseIfNoParts: false))))
			{
				// The whole value is replaced with a new MPValue holding the rotation.
				Ship.Metadata.DefaultAttackRotation = new MPValue<Direction?>(DefaultAttackRotation);
			}
		}
	}
}
