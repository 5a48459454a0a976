/*
 * Removes a queued repair for one part. The part must still belong to a ship, exist in the
 * simulation and be commandable by the sender. The ship must also have a construction manager with
 * that part's repair queued; otherwise the input does nothing.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Base;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "CancelRepair")]
	internal class MPCancelRepairInput : MPInput
	{
		[Serialize]
		public Part Part { get; private set; }

		public MPCancelRepairInput(Part part)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			Part = part;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// A part without a ship, one no longer in the simulation or one the sender can't
			// command is ignored without error.
			if (Part?.Ship == null
				|| !Part.ExistsInSim(game.Sim, false)
				|| !Part.Ship.Commands.IsCommandableBy(playerIndex))
			{
				return;
			}

			// The pattern match also skips ships whose construction manager is null.
			if (Part.Ship.OptionalConstructionManager is ConstructionManager constructionManager
				&& constructionManager.IsRepairQueued(Part))
			{
				constructionManager.CancelRepairPart(Part);
			}
		}
	}
}
