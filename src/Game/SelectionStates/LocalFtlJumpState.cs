#nullable enable
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Special;
using Halfling.Geometry;
using Halfling.Windows;

namespace Garvetix.Game.SelectionStates
{
	/// <summary>
	/// Command state for FTL jumps within the system: the selected ships with FTL drives jump to the
	/// ship or stasis landmark clicked, if it is a usable FTL point of the local player and they are
	/// far enough from it. While it is selected, the indicators of valid destinations stand out and
	/// take clicks, and show the fuel the jump costs.
	/// </summary>
	class LocalFtlJumpState : BaseCommandState<FtlLocalJumpCommand>
	{
		public override IndicatorInteractionsMode AllowIndicatorInteractions => IndicatorInteractionsMode.All;

		public LocalFtlJumpState(GameRoot game) : base(game) { }

		/// <summary>
		/// The selected ships that can take part in a local jump: those with FTL drives that the
		/// local player can command now.
		/// </summary>
		public IEnumerable<Ship> GetJumpingShips()
		{
			return Sim.PlayerInput.SelectedCommandExecutableShips.Where(s => s.Ftl.HasFtlDrives);
		}

		/// <summary>
		/// The jumping ships that are far enough from the destination to jump there.
		/// </summary>
		public IEnumerable<Ship> GetJumpingShips(Vector2 destination)
		{
			return GetJumpingShips().Where(s => s.DetWorldBoundingCircle.DistanceTo(destination) >= s.Rules.LocalJumpMinDistance);
		}

		protected override void UpdatePendingCommand(Ship ship, ref FtlLocalJumpCommand? command)
		{
			if (!TryGetDestination(out ObjectID destID, out Vector2 destLoc) || !GetJumpingShips(destLoc).Contains(ship))
			{
				command = null;
				return;
			}
			if (command == null || command.DestinationID != destID)
				command = new FtlLocalJumpCommand(ship, ship.Commands.AllocLocalCommandID(), destID);
		}

		private bool TryGetDestination(out ObjectID id, out Vector2 location)
		{
			CommandContext? context = Game.Gui.UICommandContext ?? Sim.PlayerInput.GetCommandContext(allowPart: false, allowNugget: false);
			switch (context)
			{
				case CommandContext.ShipContext shipContext when shipContext.Ship.IsUsableFtlPointForLocalPlayer:
					id = shipContext.Ship.UniqueID;
					location = shipContext.Ship.DetWorldCenter;
					return true;
				case CommandContext.StasisLandmarkContext landmarkContext when landmarkContext.Landmark.IsUsableFtlPointFor(Game.LocalPlayerIndex):
					id = landmarkContext.Landmark.StasisSpawner.ReservedObjectID;
					location = landmarkContext.Landmark.WorldLocation;
					return true;
				default:
					id = default;
					location = default;
					return false;
			}
		}

		protected override bool SeparateMoveCommands() => false;

		protected override Cursor? GetCursor() => Game.Gui.Rules.FtlJumpCursor;
	}
}
