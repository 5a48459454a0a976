/*
 * Asks a ship to salvage a part. ExecuteLocalImmediate calls SalvagePart with false as the last
 * argument for an immediate local result, and stamps the player time on the returned job. Execute
 * checks, in order: the ship is known and in the sim, the sender may give it crew commands, the
 * part is still on a ship, and the game mode allows salvage. Only then does it call SalvagePart
 * with true.
 */
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Collections;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Timing;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Resources;
										
namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SalvagePart")]
	class MPSalvagePartInput : MPInput
	{
		[Serialize] public Ship Ship { get; private set; }
		[Serialize] public Part SalvagePart { get; private set; }
		/// <summary>
		/// May be null: the constructor does not check it, and it uses NullableSerializer in both
		/// directions.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(NullableSerializer),
			OverrideDeserializer = typeof(NullableSerializer))] 
		public HashSet<ID<ResourceRules>> AutoCollectResourceTypes { get; private set; }
		[Serialize] public bool AutoCancel { get; private set; }

		public MPSalvagePartInput(Ship ship, Part salvagePart, HashSet<ID<ResourceRules>> autoCollectResourceTypes, bool autoCancel)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			if (salvagePart == null)
				throw new ArgumentNullException(nameof(salvagePart));

			Ship = ship;
			SalvagePart = salvagePart;
			AutoCollectResourceTypes = autoCollectResourceTypes;
			AutoCancel = autoCancel;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			var job = Ship.Resources.SalvagePart(SalvagePart, AutoCollectResourceTypes, AutoCancel, false);
			// Only an unset time (Time.MinValue) is replaced, so an issue time already on the job
			// is kept.
			if (job.PlayerTimeIssued == Time.MinValue)
			{
				job.PlayerTimeIssued = App.Clock.Time;
			}
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Ship == null || 
				!Ship.ExistsInSim(game.Sim) || 
				!Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex))
				return;

			// Also covers a null part, so a part that is no longer on any ship is ignored.
			if (SalvagePart?.Ship == null)
				return;

			// The check uses the salvaging ship's owner index, not the sender's playerIndex,
			// together with the ship that holds the part.
			if (!game.Sim.Mode.CanSalvage(Ship.Metadata.PlayerIndex, SalvagePart.Ship, true))
				return;

			Ship.Resources.SalvagePart(SalvagePart, AutoCollectResourceTypes, AutoCancel, true);
		}
	}
}
