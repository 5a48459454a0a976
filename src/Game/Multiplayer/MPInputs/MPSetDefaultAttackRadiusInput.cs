/*
 * Sets a ship's default attack radius, which may be null, as a serialized multiplayer input.
 * ExecuteLocalImmediate changes only the displayed part of the stored value. Execute replaces the
 * whole value, once its permission checks pass.
 */
using System;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType("SetDefaultAttackRadius")]
	class MPSetDefaultAttackRadiusInput : MPInput
	{
		[Serialize]
		public Ship Ship { get; private set; }

		[Serialize]
		public float? DefaultAttackRadius { get; private set; }


		/// <summary>
		/// A null ship is rejected here, but a null radius is accepted and passed through unchanged
		/// to both execute paths.
		/// </summary>
		public MPSetDefaultAttackRadiusInput(Ship ship, float? defaultAttackRadius)
		{
			if(ship == null)
				throw new ArgumentNullException(nameof(ship));
			Ship = ship;
			DefaultAttackRadius = defaultAttackRadius;
		}


		public override void ExecuteLocalImmediate(GameRoot game)
		{
			if(Ship.ExistsInSim(game.Sim, falseIfNoParts: false))
			{
				var val = Ship.Metadata.DefaultAttackRadius;
				// Only Displayed is modified, and the value is then assigned back to Metadata so
				// the change is stored.
				val.Displayed = DefaultAttackRadius;
				Ship.Metadata.DefaultAttackRadius = val;
			}
		}


		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// With force set, the command permission and existence checks are skipped, but a null
			// Ship still prevents any change.
			if(Ship is not null && (force
				|| (Ship.Commands.IsCommandableBy(playerIndex) && Ship.ExistsInSim(game.Sim, falseIfNoParts: false))))
			{
				// A fresh MPValue built from the radius replaces the stored value as a whole, not
				// just its Displayed part.
				Ship.Metadata.DefaultAttackRadius = new MPValue<float?>(DefaultAttackRadius);
			}
		}
	}
}
