#nullable enable
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Special;
using Halfling.Geometry;
using Halfling.Windows;

namespace Garvetix.Game.SelectionStates
{
	/// <summary>
	/// Command state for moving: a point in space gives a move there, a stasis landmark a move to
	/// it (taken over once the landmark becomes a ship), and a ship gives what moving onto it means:
	/// an attack on a ship attacked by default, a jump through an FTL gate, or else a follow.
	/// </summary>
	class MoveCommandState : BaseCommandState<Command>
	{
		public MoveCommandState(GameRoot game) : base(game) { }

		protected override void UpdatePendingCommand(Ship ship, ref Command? command)
		{
			bool collisionAvoidance = (bool)Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance;
			CommandContext? context = Game.Gui.UICommandContext ?? Sim.PlayerInput.GetCommandContext(allowPart: false, allowNugget: false);

			if (context is CommandContext.ShipContext shipContext && shipContext.Ship != ship)
			{
				Ship target = shipContext.Ship;
				// A command already aimed at this target is kept, with what has been adjusted on it.
				if (command is BaseFollowCommand follow && follow.Target == target)
					return;
				if (command is AttackCommand attack && attack.Target == target)
					return;
				CommandID id = ship.Commands.AllocLocalCommandID();
				if (target.DefaultToAttackFrom(ship) && target.CanBeAttackedBy(ship))
					command = new AttackCommand(ship, id, target, collisionAvoidance, false, true, false, false);
				else if (FtlGate.GetGate(target) != null)
					command = new FtlGateJumpCommand(ship, id, target, collisionAvoidance, false);
				else
					command = new FollowCommand(ship, id, target, collisionAvoidance, false);
				return;
			}

			Vector2 loc = Game.Gui.Minimap.WorldMouseLoc ?? Sim.WorldMouseLoc;
			StasisLandmark? landmark = (context as CommandContext.StasisLandmarkContext)?.Landmark;
			if (landmark != null)
				loc = landmark.WorldLocation;
			if (command is not MoveCommand move)
			{
				move = new MoveCommand(ship, ship.Commands.AllocLocalCommandID(), loc, null, collisionAvoidance, false);
				command = move;
			}
			move.Location = loc;
			move.OriginalLocation = loc;
			move.CollisionAvoidance = collisionAvoidance;
			move.TargetObjectID = landmark?.StasisSpawner.ReservedObjectID;
		}

		protected override Cursor? GetCursor() => Game.Gui.Rules.MoveCursor;

		protected override bool ShouldKeepStateActive() => base.ShouldKeepStateActive() || (bool)Inputs.Game.Move;
	}
}
