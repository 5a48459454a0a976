/*
 * Holds a ship at a set gap and optional bearing around another ship, with an optional facing. The
 * gap, bearing and facing are serialized and folded into the integrity hash. Deterministic getters
 * (the Det* values and GetWorldFollowAngle/GetWorldRotation) drive the simulation. Visual variants
 * use rendered positions and the local player's sight to serve the UI. Hold-click adjustment and
 * three widgets (mover, rotator, deleter) edit these values, and the widgets write into the
 * pending AdjustmentCommand. Subclasses supply the target's intended rotation, the rules, the
 * colour and the mode preferences.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
internal abstract partial class BaseFollowCommand : Command, ICrewWaitableCommand
{
	/// <summary>
	/// Serialized and hashed; UpdateImpl copies it into _wasAdjustingPosition each update.
	/// </summary>
	[Serialize(Optional = true)]
	protected bool _adjustingPosition;
	/// <summary>
	/// Not serialized: a snapshot taken in UpdateImpl that GetCurrentIntendedRotation reads.
	/// </summary>
	protected bool _wasAdjustingPosition;

	[Serialize(Optional = true)]
	protected bool _adjustingRotation;

	private bool _handlingInput;

	[Serialize(Optional = true)]
	public FollowRotationMode RotationMode { get; set; } = FollowRotationMode.FollowAngleRelative;

	[Serialize(Alias = "Target")]
	private Ship p_target;

	public Ship Target
	{
		get
		{
			// Reading a target that was never set throws instead of returning null.
			return p_target ?? throw new InvalidOperationException("This command does not have a target.");
		}
		protected set
		{
			p_target = value ?? throw new ArgumentNullException("value");
		}
	}

	[MemberNotNullWhen(true, "p_target")]
	public bool HasTarget
	{
		[MemberNotNullWhen(true, "p_target")]
		get
		{
			// A set but destroyed target counts as absent, so callers must test this before
			// relying on Target being in the sim.
			if (p_target != null)
			{
				return p_target.ExistsInSim(base.Sim, true, true);
			}
			return false;
		}
	}

	public float TargetRadius => Target.WorldBoundingRadius;

	[Serialize(Optional = true)]
	public float? EdgeToEdgeFollowRadius { get; set; }

	/// <summary>
	/// Converts between a centre-to-centre radius and the stored edge-to-edge gap. The getter is
	/// null whenever the gap is null.
	/// </summary>
	public float? FollowRadius
	{
		get
		{
			return EdgeToEdgeFollowRadius + base.Ship.WorldBoundingRadius + TargetRadius;
		}
		set
		{
			if (value.HasValue)
			{
				float radius = value.GetValueOrDefault();
				// Example: ship radius 10, target radius 20 and a factor of 5 give maxGap 100.
				// Setting 150 gives 150 - 30 = 120, which is capped to a gap of 100.
				float maxGap = Mathx.Max(base.Ship.WorldBoundingRadius, TargetRadius) * Rules.MaxFollowRadiusFactor;
				radius -= base.Ship.WorldBoundingRadius + TargetRadius;
				EdgeToEdgeFollowRadius = Mathx.Min(radius, maxGap);
			}
			else
			{
				EdgeToEdgeFollowRadius = null;
			}
		}
	}

	[Serialize(Optional = true)]
	public Direction? FollowAngle { get; set; }

	[Serialize(Optional = true)]
	public bool UseWorldRelativeFollowAngle { get; set; }

	[Serialize(Optional = true)]
	public Direction? Rotation { get; set; }

	[Serialize(Optional = true)]
	public ITarget RotationTarget { get; set; }

	[Serialize(Optional = true)]
	public bool CollisionAvoidance { get; set; }

	[Serialize(Optional = true)]
	public bool WaitForCrew { get; set; }

	public new BaseFollowCommandRules Rules => GetBaseFollowCommandRules();

	/// <summary>
	/// Click-through opens only once CircleDuration has passed since the player issued the command.
	/// </summary>
	public bool AllowCommandContextClickThrough => App.Clock.Time > base.PlayerTimeGiven + Rules.CircleDuration;

	public float DistToDest
	{
		get
		{
			Vector2 detWorldCenter = base.Ship.DetWorldCenter;
			return detWorldCenter.DistanceTo(Target.DetWorldCenter);
		}
	}

	protected BaseFollowCommand(Ship ship, CommandID id, Ship target, bool collisionAvoidance, bool isTentative, bool waitForCrew = false)
		: base(ship, id, isTentative)
	{
		if (target == null)
		{
			throw new ArgumentNullException("target");
		}
		if (target == ship)
		{
			throw new InvalidOperationException("A ship can't target itself!");
		}
		Target = target;
		CollisionAvoidance = collisionAvoidance;
		WaitForCrew = waitForCrew;
		AddWidgets();
	}

	[GenericConstructor]
	protected BaseFollowCommand(GenericSerialReader reader)
		: base(reader)
	{
		AddWidgets();
	}

	/// <summary>
	/// Each field is hashed in a fixed order, so adding a field means adding it here in a
	/// consistent position.
	/// </summary>
	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		base.GetIntegrityHash(iHash);
		_adjustingPosition.GetIntegrityHash(iHash);
		_adjustingRotation.GetIntegrityHash(iHash);
		Target.UniqueID.GetIntegrityHash(iHash);
		if (FollowAngle.HasValue)
		{
			FollowAngle.Value.GetIntegrityHash(iHash);
		}
		UseWorldRelativeFollowAngle.GetIntegrityHash(iHash);
		((int)RotationMode).GetIntegrityHash(iHash);
		// An absent gap, rotation or rotation target hashes as 0, so a missing value still
		// contributes a slot.
		if (EdgeToEdgeFollowRadius.HasValue)
		{
			EdgeToEdgeFollowRadius.Value.GetIntegrityHash(iHash);
		}
		else
		{
			0.GetIntegrityHash(iHash);
		}
		if (Rotation.HasValue)
		{
			Rotation.Value.GetIntegrityHash(iHash);
		}
		else
		{
			0.GetIntegrityHash(iHash);
		}
		if (HasRotationTarget())
		{
			RotationTarget.DetWorldCenter.GetIntegrityHash(iHash);
		}
		else
		{
			0.GetIntegrityHash(iHash);
		}
	}

	public override bool IsValid()
	{
		// The target must still exist and be on the ship's team radar. A set gap must be finite,
		// so NaN or infinity invalidates the command.
		if (base.IsValid() && HasTarget && Target.IsWithinRadarOfTeam(base.Ship.Metadata.Team))
		{
			return !EdgeToEdgeFollowRadius.HasValue || float.IsFinite(EdgeToEdgeFollowRadius.Value);
		}
		return false;
	}

	public override (Vector2 loc, Direction? rot) GetDestination()
	{
		GetDestination(out var dest, out var rot);
		return (dest, rot);
	}

	public override Direction? GetCurrentIntendedRotation()
	{
		// A vanished target gives no intended rotation.
		if (!Target.ExistsInSim(base.Sim))
		{
			return null;
		}
		// This reads the state from the previous update. While the position is being adjusted, the
		// destination's own rotation applies. Otherwise the heading toward the destination is
		// used, taken relative to FlightDirection.
		if (_wasAdjustingPosition)
		{
			GetDestination(out var _, out var rot);
			return rot;
		}
		GetDestination(out var dest2, out var _);
		Vector2 worldCenter = base.Ship.WorldCenter;
		return worldCenter.DirectionTo(dest2) - base.Ship.FlightDirection;
	}

	public override Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin)
	{
		// While an edit is pending, the adjusted copy defines where the next queued command
		// starts.
		if (AdjustmentCommand != null)
		{
			return AdjustmentCommand!.GetNextCommandOrigin(prevCommandOrigin);
		}
		GetVisualDestination(prevCommandOrigin, out var dest, out var _);
		return dest;
	}

	public override void HoldClickAdjust(Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2 originScreenMouseLoc)
	{
		// Adjustment begins only when the mouse is outside the target's radius and has moved past
		// a pixel threshold scaled by UI scale. Once AdjustingSince is set, every later call
		// continues adjusting.
		if (AdjustingSince.HasValue || (worldMouseLoc.DistanceSquaredTo(Target.WorldCenter) >= TargetRadius.Squared() && screenMouseLoc.DistanceSquaredTo(originScreenMouseLoc) >= (Rules.RightClickAdjustPixelThreshold * GuiRoot.GlobalUIScale).Squared()))
		{
			Vector2 worldCenter = Target.WorldCenter;
			// Goes through the FollowRadius setter, so the gap is capped by MaxFollowRadiusFactor.
			FollowRadius = worldMouseLoc.DistanceTo(worldCenter);
			// The angle between the mouse's bearing from the target and the ship's current bearing
			// from the target.
			float swingAngle = worldCenter.DirectionTo(worldMouseLoc).AngularDistanceTo(worldCenter.DirectionTo(base.Ship.WorldCenter));
			// Dividing the world threshold by the radius turns it into an angle. Example:
			// threshold 50, radius 500 and camera scale 1 give 0.1 rad.
			float? angleThreshold = ((float)Rules.RightClickSetsAngleThreshold / FollowRadius) * Sim.Camera.UniformScale;
			if (!(swingAngle >= angleThreshold) || !angleThreshold.HasValue)
			{
				// A small swing clears the bearing, so GetWorldFollowAngle falls back to the
				// ship's current bearing from the target.
				FollowAngle = null;
			}
			else
			{
				if (PreferWorldRelativeFollowAngle())
				{
					// Stored as an absolute bearing, which GetWorldFollowAngle returns unchanged.
					FollowAngle = worldCenter.DirectionTo(worldMouseLoc);
					UseWorldRelativeFollowAngle = true;
				}
				else
				{
					if (Target.IsWithinSightOfLocalPlayer)
					{
						FollowAngle = worldCenter.DirectionTo(worldMouseLoc) - Target.WorldRotation;
					}
					else
					{
						// With the target unseen, the stored value is chosen so that
						// GetWorldVisualFollowAngle's fallback (bearing minus FlightDirection)
						// adds back to exactly the mouse bearing.
						FollowAngle = worldCenter.DirectionTo(worldMouseLoc) - (float)Target.WorldCenter.DirectionTo(base.Ship.WorldCenter) + (float)Target.FlightDirection;
					}
					UseWorldRelativeFollowAngle = false;
				}
			}
			OnHoldClickAdjusting(isTentative: true);
			// Keeps the time of the first adjusting call.
			AdjustingSince = AdjustingSince ?? App.Clock.Time;
		}
	}

	public void PointAt(Vector2 worldLoc)
	{
		GetVisualDestination(base.Ship.WorldCenter, out var dest, out var _);
		// The requested facing is stored relative to the ship's flight direction, matching the rot
		// values produced by GetVisualDestination.
		Direction rot = dest.DirectionTo(worldLoc) - base.Ship.FlightDirection;
		GetVisualDestination(base.Ship.WorldCenter, out var dest2, out var _);
		SetWorldVisualRotation(GetWorldVisualFollowAngle(), dest2, rot);
	}

	public override bool AlreadySatisfiesContext(CommandContext context)
	{
		if (context is CommandContext.ShipContext shipContext)
		{
			// Ordering a follow on the ship already being followed needs no new command.
			return shipContext.Ship == Target;
		}
		return false;
	}

	public override bool TryGetIconInfo(out ISprite icon, out float value, out IconValueMode mode)
	{
		icon = Rules.DistIcon;
		GetVisualDestination(base.Ship.WorldCenter, out var dest, out var _);
		// The icon shows the distance from the ship to its visual destination.
		value = base.Ship.WorldCenter.DistanceTo(dest);
		mode = IconValueMode.Distance;
		return true;
	}

	protected override void EffectsActivated()
	{
		base.EffectsActivated();
		// A rotation target that no longer resolves is dropped. The check is skipped while a
		// serialization operation is in progress.
		if (RotationTarget != null && SerialState.CurrentOperation == null && !HasRotationTarget())
		{
			RotationTarget = null;
		}
	}

	protected virtual void AddWidgets()
	{
		AddWidget(new MoverWidget(Rules.MoverWidget, this));
		AddWidget(new RotatorWidget(Rules.RotatorWidget, this));
		AddWidget(new DeleterWidget(Rules.DeleterWidget, this));
	}

	protected override void UpdateImpl(ref Command replacementCommand)
	{
		base.UpdateImpl(ref replacementCommand);
		// Snapshots the flag before this update's logic changes it.
		_wasAdjustingPosition = _adjustingPosition;
		// RotationTarget is cleared before SetWorldRotation, so the setter takes its no-target
		// branch. This rebases Rotation so the ship keeps its current DetRotation.
		if (RotationTarget != null && !HasRotationTarget())
		{
			RotationTarget = null;
			SetWorldRotation(GetWorldFollowAngle(), base.Ship.DetRotation);
		}
	}

	protected virtual void DrawExtraUnderlays(Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool isPending, Vector2 destLoc, Direction destRot)
	{
	}

	protected Direction GetWorldFollowAngle(Direction? overrideTargetRotation = null)
	{
		// A target-relative bearing needs the target in the sim. A world-relative bearing is used
		// even when the target is gone.
		if (FollowAngle.HasValue && (UseWorldRelativeFollowAngle || Target.ExistsInSim(base.Sim)))
		{
			if (UseWorldRelativeFollowAngle)
			{
				return FollowAngle.Value;
			}
			return FollowAngle.Value + (overrideTargetRotation ?? GetTargetIntendedRotation());
		}
		Vector2 detWorldCenter = Target.DetWorldCenter;
		// Fallback: the ship's current bearing from the target, so it holds its present side.
		return detWorldCenter.DirectionTo(base.Ship.DetWorldCenter);
	}

	protected Direction GetWorldVisualFollowAngle(Direction? overrideTargetRotation = null)
	{
		if (FollowAngle.HasValue && (UseWorldRelativeFollowAngle || Target.ExistsInSim(base.Sim)))
		{
			if (UseWorldRelativeFollowAngle)
			{
				return FollowAngle.Value;
			}
			if (Target.IsWithinSightOfLocalPlayer)
			{
				return FollowAngle.Value + (overrideTargetRotation ?? GetTargetIntendedVisualRotation());
			}
			// The unseen-target fallback mirrors the formula HoldClickAdjust uses to store
			// FollowAngle.
			return FollowAngle.Value + ((Angle?)overrideTargetRotation ?? (Target.WorldCenter.DirectionTo(base.Ship.WorldCenter) - Target.FlightDirection));
		}
		return Target.WorldCenter.DirectionTo(base.Ship.WorldCenter);
	}

	private Direction? GetWorldRotation(Direction worldFollowAngle, Vector2 worldDest, Direction? overrideTargetRot = null)
	{
		// A null Rotation means no facing is requested, so the result is null too.
		if (!Rotation.HasValue)
		{
			return null;
		}
		switch (RotationMode)
		{
		case FollowRotationMode.WorldRelative:
			return Rotation.Value;
		case FollowRotationMode.FollowAngleRelative:
			if (HasRotationTarget())
			{
				return base.Ship.DetWorldCenter.DirectionTo(RotationTarget.DetWorldCenter) + Rotation.Value;
			}
			// Adding π turns the target-to-ship bearing into ship-to-target, so Rotation 0 faces
			// the target and the sign is flipped.
			return -Rotation.Value + worldFollowAngle + 3.1415927f;
		case FollowRotationMode.TargetRotationRelative:
			if (HasRotationTarget())
			{
				// Rotation.Value is added to the rotation target's rotation, as in the visual variant.
				return Rotation.Value + RotationTarget.DetWorldRotation;
			}
			return Rotation.Value + (overrideTargetRot ?? GetTargetIntendedRotation());
		default:
			throw new ArgumentOutOfRangeException();
		}
	}

	private Direction? GetWorldVisualRotation(Direction worldFollowAngle, Vector2 worldDest, Direction? overrideTargetRot = null)
	{
		if (!Rotation.HasValue)
		{
			return null;
		}
		switch (RotationMode)
		{
		case FollowRotationMode.WorldRelative:
			return Rotation.Value;
		case FollowRotationMode.FollowAngleRelative:
			if (HasRotationTarget())
			{
				return worldDest.DirectionTo(RotationTarget.WorldCenter) + Rotation.Value;
			}
			return -Rotation.Value + worldFollowAngle + 3.1415927f;
		case FollowRotationMode.TargetRotationRelative:
			if (HasRotationTarget())
			{
				return Rotation.Value + RotationTarget.WorldRotation;
			}
			return Rotation.Value + (overrideTargetRot ?? GetTargetIntendedVisualRotation());
		default:
			throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Solves GetWorldRotation's formulas for Rotation in most branches. With a rotation target in
	/// TargetRotationRelative mode, it records the ship's current DetRotation instead of rot.
	/// </summary>
	private void SetWorldRotation(Direction worldFollowAngle, Direction rot)
	{
		switch (RotationMode)
		{
		case FollowRotationMode.WorldRelative:
			Rotation = rot;
			break;
		case FollowRotationMode.FollowAngleRelative:
			if (HasRotationTarget())
			{
				Rotation = rot - base.Ship.DetWorldCenter.DirectionTo(RotationTarget.DetWorldCenter);
			}
			else
			{
				Rotation = -rot + worldFollowAngle + 3.1415927f;
			}
			break;
		case FollowRotationMode.TargetRotationRelative:
			if (HasRotationTarget())
			{
				Rotation = base.Ship.DetRotation - RotationTarget.DetWorldRotation;
			}
			else
			{
				Rotation = rot - GetTargetIntendedRotation();
			}
			break;
		default:
			throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// The exact inverse of GetWorldVisualRotation for each mode when no target-rotation override
	/// is given.
	/// </summary>
	private void SetWorldVisualRotation(Direction worldFollowAngle, Vector2 worldDest, Direction rot)
	{
		switch (RotationMode)
		{
		case FollowRotationMode.WorldRelative:
			Rotation = rot;
			break;
		case FollowRotationMode.FollowAngleRelative:
			if (HasRotationTarget())
			{
				Rotation = rot - worldDest.DirectionTo(RotationTarget.WorldCenter);
			}
			else
			{
				Rotation = -rot + worldFollowAngle + 3.1415927f;
			}
			break;
		case FollowRotationMode.TargetRotationRelative:
			if (HasRotationTarget())
			{
				Rotation = rot - RotationTarget.WorldRotation;
			}
			else
			{
				Rotation = rot - GetTargetIntendedVisualRotation();
			}
			break;
		default:
			throw new ArgumentOutOfRangeException();
		}
	}

	[MemberNotNullWhen(true, "RotationTarget")]
	private bool HasRotationTarget()
	{
		// A rotation target counts only while it exists in the sim and is on the ship's team
		// radar.
		if (RotationTarget != null && RotationTarget.ExistsInSim(base.Sim, false))
		{
			return RotationTarget.IsWithinRadarOfTeam(base.Ship.Metadata.Team);
		}
		return false;
	}

	protected abstract Direction GetTargetIntendedRotation();

	protected abstract Direction GetTargetIntendedVisualRotation();

	protected abstract BaseFollowCommandRules GetBaseFollowCommandRules();

	/// <summary>
	/// Sealed, so the base rules always come from the subclass's follow rules.
	/// </summary>
	protected sealed override BaseCommandRules GetCommandRules()
	{
		return Rules;
	}

	protected abstract Color GetCommandColor();

	protected abstract bool PreferWorldRelativeFollowAngle();

	protected abstract bool ShouldUseRadiusStrafeMode();

	protected abstract bool ShouldUseOrbitMode();

	protected virtual void OnHoldClickAdjusting(bool isTentative)
	{
	}

	protected virtual void OnWidgetAdjustingRadius()
	{
	}

	protected virtual void OnWidgetAdjustingAngle()
	{
	}

	protected virtual void OnWidgetAdjustingRotation()
	{
	}

	protected virtual void OnRightClickedOnSelf(bool appendMode)
	{
	}

	private class MoverWidget : DraggableCommandWidget
	{
		private readonly BaseFollowCommand _command;

		private Vector2 _worldMouseLocOffset;

		public MoverWidget(CommandWidgetRules rules, BaseFollowCommand command)
			: base(rules, command)
		{
			_command = command ?? throw new ArgumentNullException("command");
		}

		protected override Color GetColorFactor()
		{
			return _command.GetCommandColor();
		}

		protected override Vector2 GetWorldLocation(Vector2 origin)
		{
			// Prefers the pending adjustment copy so the widget tracks an edit in progress.
			BaseFollowCommand command = (BaseFollowCommand?)_command.AdjustmentCommand ?? _command;
			command.GetVisualDestination(origin, out var dest, out var _);
			return dest;
		}

		protected override Direction GetWorldRotation(Vector2 origin)
		{
			BaseFollowCommand command = (BaseFollowCommand?)_command.AdjustmentCommand ?? _command;
			command.GetVisualDestination(origin, out var dest, out var _);
			// The mover points from the destination toward the target.
			return dest.DirectionTo(command.Target.WorldCenter);
		}
	}

	private class RotatorWidget : DraggableCommandWidget
	{
		private readonly BaseFollowCommand _command;

		public RotatorWidget(CommandWidgetRules rules, BaseFollowCommand command)
			: base(rules, command)
		{
			_command = command ?? throw new ArgumentNullException("command");
		}

		protected override Color GetColorFactor()
		{
			return _command.GetCommandColor();
		}

		protected override Direction GetWorldRotation(Vector2 origin)
		{
			BaseFollowCommand command = (BaseFollowCommand?)_command.AdjustmentCommand ?? _command;
			command.GetVisualDestination(origin, out var _, out var rot);
			// Visual rotation is stored relative to FlightDirection, so it is added back to get a
			// world angle.
			return rot + (float)command.Ship.FlightDirection;
		}

		protected override void OnDragging(Vector2 origin, Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
		{
			// Reads the unadjusted command and writes to the adjustment copy. The drag's swept
			// angle therefore applies to the original rotation instead of compounding each frame.
			// This requires AdjustmentCommand to be non-null while dragging.
			_command.GetVisualDestination(origin, out var dest, out var rot);
			Direction startDirection = dest.DirectionTo(startWorldMouseLoc);
			Direction curDirection = dest.DirectionTo(curWorldMouseLoc);
			Direction newRot = rot + (float)startDirection.AngleTo(curDirection);
			BaseFollowCommand adjustmentCommand = (BaseFollowCommand)_command.AdjustmentCommand!;
			adjustmentCommand.SetWorldVisualRotation(_command.GetWorldVisualFollowAngle(), dest, newRot);
		}
	}

	private class DeleterWidget : ClickableCommandWidget
	{
		private readonly BaseFollowCommand _command;

		public DeleterWidget(CommandWidgetRules rules, BaseFollowCommand command)
			: base(rules, command)
		{
			_command = command ?? throw new ArgumentNullException("command");
		}

		protected override Color GetColorFactor()
		{
			return _command.GetCommandColor();
		}

		protected override Direction GetWorldRotation(Vector2 origin)
		{
			return _command.Sim.Camera.WorldRotation;
		}

		protected override void OnClicked(ref Command? replacementCommand)
		{
			// A null replacement is this widget's only effect when clicked.
			replacementCommand = null;
		}
	}
}
