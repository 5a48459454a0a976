/*
 * Drives a ship toward a world location, optionally ending at a fixed rotation or at one measured
 * relative to a tracked target. The constructor decides from distance and current velocity whether
 * the ship is already only fine-tuning position and rotation. Each tick, SetThrusterActivations
 * reuses those flags and may shift the destination for collision avoidance or crew waiting before
 * handing off to the base thruster logic. UpdateImpl can replace the move with an attack or follow
 * when its target point lies on a visible ship. Static helpers spread several move destinations
 * apart and convert moves aimed at an object. Three nested widgets let the player drag the
 * destination, drag the rotation or delete the command, and a binary serializer writes a presence
 * flag before nullable Command values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Ships.Special;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Random;

namespace Garvetix.Ships.Commands
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Move")]
	internal partial class MoveCommand : Command, ICrewWaitableCommand
	{
		public new MoveCommandRules Rules { get { return GameApp.Rules.Commands.Move; } }
		/// <summary>
		/// Yields 0 when there is no Location, and measures from the deterministic center rather
		/// than the rendered one.
		/// </summary>
		public float DistToDest
		{
			[Pure]
			get { return Location.HasValue ? Ship.DetWorldCenter.DistanceTo(Location.Value) : 0f; }
		}

		[Serialize] public Vector2? Location { get; set; }

		/// <summary>
		/// Not serialized; it keeps the clicked point even after SeparateMoveCommands rewrites
		/// Location, and HoldClickAdjust measures the drag from it.
		/// </summary>
		public Vector2? OriginalLocation { get; set; }

		[Serialize(Optional = true)]
		public Direction? Rotation { get; set; }

		[Serialize(Optional = true)]
		public ITarget? RotationTarget { get; set; }

		[Serialize(Optional = true)]
		public bool ForceDestinationRotation { get; set; }

		[Serialize(Optional = true)]
		public bool CollisionAvoidance { get; set; }

		[Serialize(Optional = true)]
		public bool WaitForCrew { get; set; }

		[Serialize(Optional = true)]
		public ObjectID? TargetObjectID { get; set; }

		/// <summary>
		/// Passed by ref into the avoidance and thruster routines, which may update it; it is
		/// serialized so a reloaded command resumes in the same phase.
		/// </summary>
		[Serialize(Optional = true)]
		private bool _adjustingPosition;

		/// <summary>
		/// Not serialized; UpdateImpl copies _adjustingPosition into it after the base update, so
		/// GetCurrentIntendedRotation sees the previous tick's phase.
		/// </summary>
		protected bool _wasAdjustingPosition;

		[Serialize(Optional = true)]
		private bool _adjustingRotation;

		public MoveCommand(Ship ship, CommandID id, Vector2? location, Direction? rotation,
			bool collisionAvoidance, bool isTentative, bool forceDestinationRotation = false, bool waitForCrew = false)
			: base(ship, id, isTentative)
		{
			Location = location;
			OriginalLocation = location;
			Rotation = rotation;
			ForceDestinationRotation = forceDestinationRotation;
			CollisionAvoidance = collisionAvoidance;
			WaitForCrew = waitForCrew;

			var dist = Location == null ? 0f : ship.DetWorldCenter.DistanceTo(Location.Value);
			// Example: bounding radius 10 and ratio 1.5 give a threshold of 30, so a destination
			// 25 away starts directly in the position-adjusting phase.
			_adjustingPosition = ForceDestinationRotation ||
				dist <= ship.WorldBoundingRadius * 2 * ship.Rules.TargetReachedDistanceSizeRatio;
			// Rotation adjusting starts at once only if the ship is also close enough and its
			// planar speed (the XY part of the current velocity) is at or below
			// AdjustRotationVelocity.
			_adjustingRotation = ForceDestinationRotation ||
				(_adjustingPosition && ship.Thrusters.GetCurrentSRV().XY.Length <= ship.Rules.AdjustRotationVelocity);

			AddWidgets();
		}

		[GenericConstructor]
		protected MoveCommand(GenericSerialReader reader) : base(reader)
		{
			// Widgets are not serialized, so they are rebuilt here on the deserialization path.
			AddWidgets();
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);

			// Each optional value hashes as either its value or 0, so later fields keep their
			// position in the hash sequence.
			if (Location.HasValue)
				Location.Value.GetIntegrityHash(iHash);
			else
				0.GetIntegrityHash(iHash);
			if (Rotation.HasValue)
				Rotation.Value.GetIntegrityHash(iHash);
			else
				0.GetIntegrityHash(iHash);
			// The rotation target contributes its deterministic world center, so its movement
			// changes the hash.
			if (HasRotationTarget())
				RotationTarget.DetWorldCenter.GetIntegrityHash(iHash);
			else
				0.GetIntegrityHash(iHash);
			ForceDestinationRotation.GetIntegrityHash(iHash);
			CollisionAvoidance.GetIntegrityHash(iHash);
		}

		public override bool IsSatisfied()
		{
			// A command with no location always counts as satisfied.
			if (!Location.HasValue) return true;
			// Example: a fraction of 0.5 and radius 20 give 10, so the ship must be within 10
			// units (compared squared) of Location.
			var maxDist = Rules.SatisfiedDistanceAsRadiusFraction * Ship.WorldBoundingRadius;

			return Ship.DetWorldCenter.DistanceSquaredTo(Location.Value) <= maxDist.Squared();
		}

		[Pure]
		public Direction? GetWorldRotation()
		{
			// Rotation is stored relative to the direction from the ship to the target. With the
			// target at 90° and Rotation 10°, the world rotation is 100°.
			if (Rotation.HasValue && HasRotationTarget())
				return Ship.DetWorldCenter.DirectionTo(RotationTarget.DetWorldCenter) + (float)Rotation.Value;
			return Rotation;
		}

		[Pure]
		public Direction? GetWorldVisualRotation()
		{
			// The visual variant measures from the destination and uses rendered centers, so the
			// drawn arrow matches where the ship will end up.
			if (Rotation.HasValue && HasRotationTarget())
				return (Location ?? Ship.WorldCenter).DirectionTo(RotationTarget.WorldCenter) +
					(float)Rotation.Value;
			return Rotation;
		}

		public void SetWorldRotation(Direction rot)
		{
			// Inverse of GetWorldRotation: subtracts the target bearing so the stored value stays
			// relative.
			if (HasRotationTarget())
				Rotation = rot - (float)Ship.DetWorldCenter.DirectionTo(RotationTarget.DetWorldCenter);
			else
				Rotation = rot;
		}

		public void SetVisualWorldRotation(Direction rot)
		{
			if (HasRotationTarget())
				Rotation = rot - (float)(Location ?? Ship.WorldCenter).DirectionTo(RotationTarget.WorldCenter);
			else
				Rotation = rot;
		}

		public override Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin)
		{
			// While a drag adjustment exists, the following command chains from the adjusted
			// location.
			if (AdjustmentCommand != null)
				return ((MoveCommand)AdjustmentCommand).Location ?? Ship.WorldCenter;
			return Location ?? Ship.WorldCenter;
		}

		public override (Vector2 loc, Direction? rot) GetDestination()
		{
			return (Location ?? Ship.DetWorldCenter, GetWorldRotation());
		}

		public override Direction? GetCurrentIntendedRotation()
		{
			// _adjustingPosition would still be true if we are turning towards the
			// destination, but we are not moving there yet. The _wasAdjustingPosition
			// flag fill fix that.
			if (!_wasAdjustingPosition && !ForceDestinationRotation && Location.HasValue)
				return Ship.DetWorldCenter.DirectionTo(Location.Value) - (float)Ship.FlightDirection;
			return GetWorldRotation();
		}

		public override void HoldClickAdjust(Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2 originScreenMouseLoc)
		{
			var pixelDist = Rules.RightClickAdjustPixelThreshold * GuiRoot.GlobalUIScale;
			// The screen drag must exceed a threshold scaled by the UI scale, and the world mouse
			// must also be farther than one bounding radius from the clicked point, before
			// rotation is set.
			if (screenMouseLoc.DistanceSquaredTo(originScreenMouseLoc) >= pixelDist.Squared())
			{
				var adjustLength = Ship.WorldBoundingRadius;
				if (worldMouseLoc.DistanceSquaredTo(OriginalLocation.Value) > adjustLength.Squared())
				{
					SetVisualWorldRotation(OriginalLocation.Value.DirectionTo(worldMouseLoc) -
						(float)Ship.FlightDirection);
					// Records only the first moment adjustment began.
					AdjustingSince ??= App.Clock.Time;
				}
			}
		}

		public void PointAt(Vector2 worldLoc)
		{
			var origin = Location ?? Ship.WorldCenter;
			// As in HoldClickAdjust, subtracting FlightDirection makes the flight direction face
			// the given point.
			SetVisualWorldRotation(origin.DirectionTo(worldLoc) - (float)Ship.FlightDirection);
		}

		public override void SetThrusterActivations()
		{
			// With no location, or when strafing, the ship holds station and turns in place.
			if (ForceDestinationRotation || !Location.HasValue)
			{
				// Stay in place
				_adjustingPosition = true;
				_adjustingRotation = true;
			}
			// Origin stays at the ordered location; dest may be moved by avoidance or crew waiting
			// below.
			var origin = Location ?? Ship.DetWorldCenter;
			var rotation = GetWorldRotation();
			var dest = origin;
			Vector2 targetVelocity = Vector2.Zero;
			float velocityMagnitude = 0;
			if (CollisionAvoidance)
			{
				AdjustDesiredDestForAvoidance(ref dest, ref rotation, ref targetVelocity,
					out velocityMagnitude, ref _adjustingPosition, _adjustingRotation);
			}
			if (WaitForCrew)
			{
				// Waiting ends for good once no crew is assigned off ship; until then the ship
				// targets its own center and holds.
				if (Ship.Crew.OffShipAssigned.Count == 0)
					WaitForCrew = false;
				else
					dest = Ship.DetWorldCenter;
			}
			// Momentum is dropped only for plain moves that are not the last confirmed command.
			bool noMomentum = !ForceDestinationRotation && !CollisionAvoidance &&
				Ship.Commands.LastConfirmedCommand != this;
			SetThrusterActivations(origin, dest, rotation, ref _adjustingPosition,
				ref _adjustingRotation, targetVelocity, velocityMagnitude, noMomentum: noMomentum);
			// Once in position with no rotation ordered, the current heading is locked so the ship
			// stops turning.
			if (_adjustingPosition && RotationTarget == null && Rotation == null)
				Rotation = Ship.DetRotation;
		}

		public override bool TryGetIconInfo(out ISprite icon, out float value, out IconValueMode mode)
		{
			// The icon value is the distance from the rendered center.
			icon = ForceDestinationRotation ? Rules.StrafeDistIcon : Rules.MoveDistIcon;
			value = Location == null ? 0f : Ship.WorldCenter.DistanceTo(Location.Value);
			mode = IconValueMode.Distance;
			return true;
		}

		public static void SeparateMoveCommands(IEnumerable<MoveCommand> moveCommands, Vector2 center)
		{
			if (moveCommands == null) throw new ArgumentNullException(nameof(moveCommands));
			// The state object supplies the per-index callbacks that SeparateCircles uses to read
			// circles and write back locations.
			var separation = new SeparationState();
			using (separation.MoveCommands = TempList<MoveCommand>.Alloc())
			using (var rand = TempFastRand.Alloc(0))
			{
				// Only commands with a location take part; SeparateCircles moves their Location
				// values apart.
				separation.MoveCommands.AddRange(moveCommands.Where(mc => mc.Location.HasValue));
				Algorithms.SeparateCircles(rand, separation.MoveCommands.Count, separation.GetCircle,
					separation.SetLocation, separation.GetSeparationDirection, 0.01f);
			}
		}

		public static void ReplaceMoveCommandsWith(ObjectID id, Ship newTarget)
		{
			if (newTarget == null) throw new ArgumentNullException(nameof(newTarget));
			bool isFtlGate = FtlGate.GetGate(newTarget) != null;
			foreach (var ship in newTarget.Sim.Ships)
			{
				// Affects only other ships whose single confirmed command is a move toward the
				// given object, and only if that object is within their team's radar.
				if (ship != newTarget && ship.Commands.ConfirmedCount == 1 &&
					ship.Commands.CurConfirmedCommand is MoveCommand move &&
					move.TargetObjectID == id && newTarget.IsWithinRadarOfTeam(ship.Metadata.Team))
				{
					Command newCommand;
					// Preference order is attack, then gate jump when the target is a gate, then
					// follow; each keeps the move's avoidance and crew-wait settings.
					if (newTarget.DefaultToAttackFrom(ship) && newTarget.CanBeAttackedBy(ship))
						newCommand = new AttackCommand(ship, ship.Commands.AllocGlobalCommandID(), newTarget,
							move.CollisionAvoidance, false, true, false, move.WaitForCrew);
					else if (isFtlGate)
						newCommand = new FtlGateJumpCommand(ship, ship.Commands.AllocGlobalCommandID(), newTarget,
							move.CollisionAvoidance, false, move.WaitForCrew);
					else
						newCommand = new FollowCommand(ship, ship.Commands.AllocGlobalCommandID(), newTarget,
							move.CollisionAvoidance, false, move.WaitForCrew);
					// The queue is cleared first so the new command becomes the only one.
					ship.Commands.Clear();
					ship.Commands.EnqueueCommand(newCommand, false, true);
				}
			}
		}

		protected override void EffectsActivated()
		{
			base.EffectsActivated();

			// For human player ships, a move aimed at an FTL gate sets the galaxy map destination
			// to the gate's node.
			if (Ship.IsHumanPlayerShip && Game != null)
			{
				if (TargetObjectID is { } id)
				{
					var obj = Sim.Stasis[id];
					if (obj != null)
					{
						var gate = StasisFtlGate.GetGate(obj);
						if (gate != null)
						{
							var dest = gate.DestinationNode;
							// True when the confirmed destination already routes first through
							// this gate's node, in which case it is left untouched.
							bool _IsDestinationSet()
							{
								return Game.DestinationMapNode.Confirmed != null
									&& Game.Map.Nodes.GetFirstNodeInPathTo(
										Game.DestinationMapNode.Confirmed, requireJumpable: true) == dest;
							}
							if (dest != null && !_IsDestinationSet())
							{
								Game.DestinationMapNode = new MPValue<MapNode>(dest);
							}
						}
					}
				}
			}
		}

		protected override Command CloneSubclass(CommandID newID)
		{
			// The clone is never tentative, and the constructor recomputes the phase flags from
			// the ship's current position; RotationTarget is copied only here.
			return new MoveCommand(Ship, newID, Location, Rotation, CollisionAvoidance, false,
				ForceDestinationRotation)
			{
				RotationTarget = RotationTarget,
				ForceDestinationRotation = ForceDestinationRotation,
				CollisionAvoidance = CollisionAvoidance,
				WaitForCrew = WaitForCrew
			};
		}

		protected override void InputImpl(Vector2 origin, Vector2 worldMouseLoc, Vector2 screenMouseLoc,
			Vector2? originScreenMouseLoc, float cameraScale, float pixelToWorldScale,
			bool appendMode, ref Command? replacementCommand)
		{
			AdjustmentCommand = null;
		}

		protected override void UpdateImpl(ref Command? replacementCommand)
		{
			// Attack or follow a target if we have clicked on one
			if (TargetObjectID is { } id && Sim.Doodads[id] is POIDoodad point)
			{
				var targetShip = Sim.Ships.DetFindUnderPoint(point.WorldLocation);
				if (targetShip != null && targetShip != Ship &&
					targetShip.IsWithinRadarOfTeam(Ship.Metadata.Team))
				{
					// If that ship is already confirmed following this one, no replacement is made
					// and the move continues.
					if (targetShip.Commands.CurConfirmedCommand is not FollowCommand fc ||
						!fc.IsFollowingConfirmed(Ship))
					{
						replacementCommand = targetShip.DefaultToAttackFrom(Ship) &&
							targetShip.CanBeAttackedBy(Ship)
							? new AttackCommand(Ship, Ship.Commands.AllocGlobalCommandID(), targetShip,
								CollisionAvoidance, false, true, waitForCrew: WaitForCrew)
							: new FollowCommand(Ship, Ship.Commands.AllocGlobalCommandID(), targetShip,
								CollisionAvoidance, false, waitForCrew: WaitForCrew);
						return;
					}
				}
			}

			base.UpdateImpl(ref replacementCommand);
			// Snapshot taken after the base update has had its chance to change the phase.
			_wasAdjustingPosition = _adjustingPosition;

			// A target that left the simulation or the radar is dropped along with Rotation, since
			// Rotation was relative to it.
			if (RotationTarget != null && !HasRotationTarget())
			{
				RotationTarget = null;
				Rotation = null;
			}
		}

		[SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
		private Direction GetRenderedRotation(Vector2 origin, Direction? desiredRot, float dist, Vector2 loc)
		{
			// GetWorldRotation() could return null to indicate we should continue in the direction we're
			// already going, but for rendering we need a concrete direction. Divining that, however, is
			// kinda tricky since _adjustingPosition is only true until we reach the destination.
			if (desiredRot != null)
				return desiredRot.Value;
			// For AI ships the constructor's distance test is repeated; player ships use the live
			// phase flag.
			if (PlayerTimeGiven == Time.MaxValue)
			{
				// No player inputs, AI ship
				if (ForceDestinationRotation || dist <= Ship.WorldBoundingRadius * 2 * Ship.Rules.TargetReachedDistanceSizeRatio)
					return Ship.Rotation;
				return origin.DirectionTo(loc) - (float)Ship.FlightDirection;
			}
			else
			{
				if (_adjustingPosition)
					return Ship.Rotation;
				return origin.DirectionTo(loc) - (float)Ship.FlightDirection;
			}
		}

		/// <summary>
		/// Lets the compiler treat RotationTarget as non-null after a true result.
		/// </summary>
		[MemberNotNullWhen(true, nameof(RotationTarget))]
		private bool HasRotationTarget()
		{
			return RotationTarget != null && RotationTarget.ExistsInSim(Sim) &&
				RotationTarget.IsWithinRadarOfTeam(Ship.Metadata.Team);
		}

		private void AddWidgets()
		{
			AddWidget(new MoverWidget(Rules.MoverWidget, this));
			AddWidget(new RotatorWidget(Rules.RotatorWidget, this));
			AddWidget(new DeleterWidget(Rules.DeleterWidget, this));
		}

		protected override BaseCommandRules GetCommandRules()
		{
			return Rules;
		}

		/// <summary>
		/// Draws the draggable destination marker at the adjustment command's location, if any,
		/// with no rotation.
		/// </summary>
		private class MoverWidget : DraggableCommandWidget
		{
			private readonly MoveCommand _command;

			public MoverWidget(CommandWidgetRules rules, MoveCommand command)
				: base(rules, command)
			{
				if (command == null) throw new ArgumentNullException(nameof(command));
				_command = command;
			}

			protected override Color GetColorFactor()
			{
				return Settings.GetCurrentPlayerColor();
			}

			protected override Vector2 GetWorldLocation(Vector2 origin)
			{
				var cmd = (MoveCommand)_command.AdjustmentCommand ?? _command;
				return cmd.Location ?? cmd.Ship.WorldCenter;
			}

			protected override Direction GetWorldRotation(Vector2 origin)
			{
				return Direction.Zero;
			}
		}

		private class RotatorWidget : DraggableCommandWidget
		{
			private readonly MoveCommand _command;

			public RotatorWidget(CommandWidgetRules rules, MoveCommand command)
				: base(rules, command)
			{
				if (command == null) throw new ArgumentNullException(nameof(command));
				_command = command;
			}

			protected override Color GetColorFactor()
			{
				return Settings.GetCurrentPlayerColor();
			}

			protected override Direction GetWorldRotation(Vector2 origin)
			{
				// Shows the adjustment command's rotation when one exists; FlightDirection is
				// added back because the rendered rotation has it subtracted.
				var cmd = (MoveCommand)_command.AdjustmentCommand ?? _command;
				var loc = cmd.Location ?? cmd.Ship.WorldCenter;
				var dist = origin.DistanceTo(loc);
				var rot = cmd.GetRenderedRotation(origin, cmd.GetWorldVisualRotation(), dist, loc);
				return rot + (float)cmd.Ship.FlightDirection;
			}

			protected override void OnDragging(Vector2 origin, Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
			{
				var loc = _command.Location ?? _command.Ship.WorldCenter;
				var dist = origin.DistanceTo(loc);
				var rot = _command.GetRenderedRotation(origin, _command.GetWorldVisualRotation(), dist, loc);
				var mouseRot = loc.DirectionTo(startWorldMouseLoc);
				var curMouseRot = loc.DirectionTo(curWorldMouseLoc);
				// The rotation turns by the angle the mouse sweeps around the destination since
				// the drag started, and is written to the adjustment command.
				var finalRot = rot + (float)mouseRot.AngleTo(curMouseRot);
				((MoveCommand)_command.AdjustmentCommand).SetVisualWorldRotation(finalRot);
			}
		}

		private class DeleterWidget : ClickableCommandWidget
		{
			private readonly MoveCommand _command;

			public DeleterWidget(CommandWidgetRules rules, MoveCommand command)
				: base(rules, command)
			{
				if (command == null) throw new ArgumentNullException(nameof(command));
				_command = command;
			}

			protected override Color GetColorFactor()
			{
				return Settings.GetCurrentPlayerColor();
			}

			protected override Direction GetWorldRotation(Vector2 origin)
			{
				// Keep it always pointing up on the screen
				return _command.Sim.Camera.WorldRotation;
			}

			protected override void OnClicked(ref Command? replacementCommand)
			{
				// Clicking replaces the command with nothing.
				replacementCommand = null;
			}
		}

		private sealed partial class SeparationState
		{
			/// <summary>
			/// Assigned inside SeparateMoveCommands' using block, and only valid there.
			/// </summary>
			public TempList<MoveCommand> MoveCommands = null!;

			public Circle GetCircle(int i)
			{
				// Location is non-null because only commands with a Location were added. The
				// radius is scaled by SeparationRadiusFactor.
				return new Circle(MoveCommands[i].Location!.Value,
					MoveCommands[i].Ship.WorldBoundingRadius * MoveCommands[i].Rules.SeparationRadiusFactor);
			}

			public void SetLocation(int i, Vector2 location)
			{
				MoveCommands[i].Location = location;
			}
		}
	}

	/// <summary>
	/// Handles exactly the Command type: a boolean presence flag, then the body without a type
	/// header. Read mirrors Write and returns null when the flag is false.
	/// </summary>
	class NullableCommandBinarySerializer : IBinarySerializer, IBinaryDeserializer
	{
		public bool CanWrite(Type type) => type == typeof(Command);

		public bool CanRead(Type type) => type == typeof(Command);

		public void Write(BinarySerializer s, BinaryWriter dest, object? obj, Type type,
			ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
		{
			dest.Write(obj != null);
			if (obj != null)
			{
				s.Write(dest, obj, type, WriteFlags.SkipHeader);
			}
		}

		public object? Read(BinarySerializer s, BinaryReader source, Type type,
			ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
		{
			var exists = source.ReadBoolean();
			if (exists)
			{
				return s.Read(source, type, ReadFlags.SkipHeader);
			}
			return null;
		}
	}
}
