/*
 * Sets three defaults in a ship's metadata: attack radius, rotation and follow angle.
 * ExecuteLocalImmediate changes only the Displayed part of each value, for an immediate local
 * view. Execute replaces each value with a new MPValue built from DefaultAttackInfo. Any of the
 * three values may be null.
 */
using System;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetDefaultAttackRadius")]
	class MPSetAttackDefaultsInput : MPInput
	{
		[Serialize] public Ship Ship { get; private set; }
		[Serialize] public AttackCommandDefaultInfo DefaultAttackInfo { get; private set; }

		public MPSetAttackDefaultsInput(Ship ship, AttackCommandDefaultInfo attackCommandDefaultInfo)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));

			Ship = ship;
			DefaultAttackInfo = attackCommandDefaultInfo;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			// Each value is read, its Displayed part changed, then stored back. This way the
			// change reaches Metadata even if MPValue is a value type.
			if (Ship.ExistsInSim(game.Sim))
			{
				var attackRadius = Ship.Metadata.DefaultAttackRadius;
				attackRadius.Displayed = DefaultAttackInfo.EdgeToEdgeFollowRadius;
				Ship.Metadata.DefaultAttackRadius = attackRadius;

				var attackRotation = Ship.Metadata.DefaultAttackRotation;
				attackRotation.Displayed = DefaultAttackInfo.Rotation;
				Ship.Metadata.DefaultAttackRotation = attackRotation;

				var followAngle = Ship.Metadata.DefaultAttackFollowAngle;
				followAngle.Displayed = DefaultAttackInfo.FollowAngle;
				Ship.Metadata.DefaultAttackFollowAngle = followAngle;
			}
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// Guards a null ship, which the constructor alone cannot prevent after
			// deserialization.
			if (Ship == null)
				return;

			// Uses IsCommandableBy rather than CanExecuteCommandsFrom; force skips the check
			// entirely.
			if (force || 
				(Ship.Commands.IsCommandableBy(playerIndex) &&
				Ship.ExistsInSim(game.Sim)))
			{
				Ship.Metadata.DefaultAttackRadius = new MPValue<float?>(DefaultAttackInfo.EdgeToEdgeFollowRadius);
				Ship.Metadata.DefaultAttackRotation = new MPValue<Direction?>(DefaultAttackInfo.Rotation);
				Ship.Metadata.DefaultAttackFollowAngle = new MPValue<Direction?>(DefaultAttackInfo.FollowAngle);
			}
		}
	}
}
