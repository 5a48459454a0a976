/*
 * Stores a formation as an ordered list of slot records taken from ships' current formation follow
 * commands, and replays it onto a set of ships. CreateFrom orders ships so that a ship comes after
 * the ship it directly follows, then by formation order, heavier mass first and unique ID. It
 * records each ship's followed target by ID and by slot index, with angles stored relative to the
 * target's heading unless they are world-relative. MakeFormationInput gives each slot its
 * preferred ship, or else the heaviest remaining one, and resolves its target among ships already
 * placed. Lead inputs come first, then command clears, then one batch of follow commands.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Pooling;

namespace Garvetix.Ships.Formations
{
	[ReflectiveSerialization(Explicit = true)]
	class CustomFormation : Formation
	{
		/// <summary>
		/// Order matters, since a slot's FollowsIndex points at a position in this list.
		/// </summary>
		[Serialize(Alias = "Ships", ReadContentOnly = true)]
		readonly List<ShipInfo> _ships = new List<ShipInfo>();

		[ReflectiveSerialization(Explicit = true)]
		readonly struct ShipInfo
		{
			[Serialize]
			public readonly ObjectID PreferredShipID;
			[Serialize]
			public readonly ObjectID? FollowsID;
			/// <summary>
			/// Slot index of the followed ship, used when FollowsID is not among the ships already
			/// placed.
			/// </summary>
			[Serialize]
			public readonly int? FollowsIndex;
			[Serialize]
			public readonly float? FollowRadius;
			[Serialize]
			public readonly bool UseWorldRelativeFollowAngle;
			/// <summary>
			/// Stored relative to the target's flight direction unless UseWorldRelativeFollowAngle
			/// is set.
			/// </summary>
			[Serialize]
			public readonly Direction FollowAngle;
			[Serialize]
			public readonly FollowRotationMode FollowRotationMode;
			/// <summary>
			/// Relative to the target's flight direction only in TargetRotationRelative mode.
			/// </summary>
			[Serialize]
			public readonly Direction FollowRotation;

			public ShipInfo(ObjectID preferredShipID, ObjectID? followsID, int? followsIndex, float? followRadius, bool useWorldRelativeFollowAngle, Direction followAngle, FollowRotationMode followRotationMode, Direction followRot)
			{
				PreferredShipID = preferredShipID;
				FollowsID = followsID;
				FollowsIndex = followsIndex;
				FollowRadius = followRadius;
				UseWorldRelativeFollowAngle = useWorldRelativeFollowAngle;
				FollowAngle = followAngle;
				FollowRotation = followRot;
				FollowRotationMode = followRotationMode;
			}
		}

		public override MPInput MakeFormationInput(IEnumerable<Ship> ships, bool collisionAvoidance, bool playSound)
		{
			int _CompareShips(Ship s1, Ship s2)
			{
				// Heavier first: masses 50 and 80 put the 80 ship first, and ties go to the lower
				// unique ID.
				int c = s2.Parts.Mass.CompareTo(s1.Parts.Mass);
				if (c != 0)
					return c;

				return s1.UniqueID.CompareTo(s2.UniqueID);
			}

			static Ship _Alloc(ObjectID preferredShipID, ref jt a)
			{
				// Takes the preferred ship if it is still unassigned, else the first remaining
				// one; the caller's loop guarantees the list is not empty.
				int index = a.remaining.FindIndex(s => s.UniqueID == preferredShipID);
				if (index < 0)
					index = 0;
				Ship s2 = a.remaining[index];
				a.remaining.RemoveAt(index);
				a.added.Add(s2);
				return s2;
			}

			static Ship _FindFollowTarget(ObjectID? id, int? index, ref jt a)
			{
				if (id != null)
				{
					// Only ships already placed are searched, so a slot can follow only itself or
					// an earlier slot; FollowsIndex 2 with two ships placed gives null.
					Ship s = a.added.Find(s => s.UniqueID == id.Value);
					if (s != null)
						return s;
				}
				if (index != null && index.Value < a.added.Count)
					return a.added[index.Value];
				return null;
			}

			MPMultiInput result = new MPMultiInput();
			using var remaining = TempList<Ship>.Alloc();
			remaining.AddRange(ships);
			// Fewer than two ships yield an empty input.
			if (remaining.Count <= 1)
				return result;
			remaining.Sort(_CompareShips);
			using var added = TempList<Ship>.Alloc();
			var ctx = new jt { remaining = remaining, added = added };
			var followCmds = new MPEnqueueCommandsInput(false, playSound);
			MPMultiInput clearCmds = new MPMultiInput();
			// Stops when slots or ships run out, so extra ships get no input and extra slots are
			// ignored.
			for (int i = 0; i < _ships.Count && ctx.remaining.Count > 0; i++)
			{
				ShipInfo shipInfo = _ships[i];

				Ship ship = _Alloc(shipInfo.PreferredShipID, ref ctx);
				Ship target = _FindFollowTarget(shipInfo.FollowsID, shipInfo.FollowsIndex, ref ctx);
				if (target != null)
				{
					var followCmd = new FollowCommand(ship, ship.Commands.AllocLocalCommandID(), target, collisionAvoidance, false, false);
					followCmd.FollowRadius = shipInfo.FollowRadius;
					followCmd.UseWorldRelativeFollowAngle = shipInfo.UseWorldRelativeFollowAngle;
					// Adds the target's current heading back to an angle stored relative to it: a
					// stored 30° with a heading of 90° gives 120°.
					followCmd.FollowAngle = shipInfo.UseWorldRelativeFollowAngle ? shipInfo.FollowAngle : shipInfo.FollowAngle + (Angle)target.FlightDirection;
					followCmd.RotationMode = shipInfo.FollowRotationMode;
					followCmd.Rotation = shipInfo.FollowRotationMode == FollowRotationMode.TargetRotationRelative ? shipInfo.FollowRotation + (Angle)target.FlightDirection : shipInfo.FollowRotation;
					followCmds.Commands.Add(followCmd);
				}
				else
				{
					// A ship with no target has its displayed follow command cleared, or otherwise
					// is made a lead ship.
					if (ship.Commands.CurDisplayedCommand is FollowCommand)
						clearCmds.SubInputs.Add(MPRemoveCommandInput.ClearCommands(ship, true));
					else
						result.SubInputs.Add(new MPMakeLeadShipInput(ship));
				}
			}
			// Clears are appended after the lead inputs, and the follow batch goes last.
			if (!clearCmds.IsEmpty)
				result.SubInputs.Add(clearCmds);
			if (!followCmds.IsEmpty)
				result.SubInputs.Add(followCmds);
			return result;
		}

		public static CustomFormation CreateFrom(IEnumerable<Ship> ships)
		{
			int _CompareShips(Ship s1, Ship s2)
			{
				// This handles only direct following, so chains rely on the remaining keys too.
				if (s1.Commands.IsFollowingInFormationDisplayed(s2))
					return 1;
				if (s2.Commands.IsFollowingInFormationDisplayed(s1))
					return -1;
				int c = s1.Metadata.FormationOrder.CompareTo(s2.Metadata.FormationOrder);
				if (c != 0)
					return c;

				c = s2.Parts.Mass.CompareTo(s1.Parts.Mass);
				if (c != 0)
					return c;

				return s1.UniqueID.CompareTo(s2.UniqueID);
			}

			if (ships == null)
				throw new ArgumentNullException(nameof(ships));

			using var sorted = TempList<Ship>.Alloc();
			sorted.AddRange(ships);
			if (sorted.Count <= 1)
				return null;
			sorted.Sort(_CompareShips);

			CustomFormation result = new CustomFormation();
			for (int i = 0; i < sorted.Count; i++)
			{
				Ship ship = sorted[i];
				FollowCommand cmd = ship.Commands.CurDisplayedCommand as FollowCommand;
				// Only formation follows whose target is in this set are kept; other ships get an
				// unlinked slot with zero radius.
				if (cmd != null && cmd.IsFormation && sorted.Contains(cmd.Target))
				{
					// IndexOf on sorted matches the slot index, because _ships is filled in the
					// same order.
					ShipInfo shipInfo = new ShipInfo(ship.UniqueID, cmd.Target.UniqueID, sorted.IndexOf(cmd.Target), cmd.FollowRadius, cmd.UseWorldRelativeFollowAngle, cmd.UseWorldRelativeFollowAngle ? cmd.FollowAngle.Value : cmd.FollowAngle.Value - (Angle)cmd.Target.FlightDirection, cmd.RotationMode, cmd.RotationMode == FollowRotationMode.TargetRotationRelative ? cmd.Rotation.Value - (Angle)cmd.Target.FlightDirection : cmd.Rotation.Value);
					result._ships.Add(shipInfo);
				}
				else
				{
					ShipInfo shipInfo = new ShipInfo(ship.UniqueID, null, null, 0f, false, Direction.Zero, FollowRotationMode.TargetRotationRelative, Direction.Zero);
					result._ships.Add(shipInfo);
				}
			}
			return result;
		}

		/// <summary>
		/// Bundles the two pooled lists so the static local functions can share them by reference.
		/// </summary>
		private struct jt
		{
			public TempList<Ship> remaining, added;
		}
	}
}
