/*
 * Creates the move command on first update, then on each update aims it at the minimap's world
 * mouse location when one exists, else the simulation's. Finalizing fills an unset rotation with
 * the ship's current one.
 */
#nullable enable
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.Windows;

namespace Garvetix.Game.SelectionStates
{
	class StrafeCommandState : BaseCommandState<MoveCommand>
	{
		public StrafeCommandState(GameRoot game) : base(game) { }

		protected override void UpdatePendingCommand(Ship ship, ref MoveCommand? command)
		{
			if (command == null)
				command = new MoveCommand(ship, ship.Commands.AllocLocalCommandID(), null, null, false, false);

			Vector2 loc = Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;
			command.Location = loc;
			command.OriginalLocation = loc;

			// The != acts as exclusive or: holding the invert input flips the setting, so setting
			// on with input held gives false.
			command.CollisionAvoidance = (bool)Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance;

			// ??= keeps the first update's time, so later updates leave it unchanged.
			command.AdjustingSince ??= App.Clock.Time;
		}

		protected override void FinalizeCommand(ref MoveCommand command)
		{
			command.Rotation ??= command.Ship.DetRotation;
		}

		protected override Cursor? GetCursor() => Game.Gui.Rules.StrafeCursor;

		protected override bool ShouldKeepStateActive() => base.ShouldKeepStateActive() || (bool)Inputs.Game.Strafe;
	}
}
