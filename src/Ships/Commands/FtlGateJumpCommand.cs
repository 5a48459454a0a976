using System.Collections.Generic;
using System.Linq;
using Halfling.Collections;
using Halfling;
using Halfling.Geometry;
using Halfling.Timing;
using Halfling.Graphics;
using Halfling.Input;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships.Special;
using Garvetix.Ships.Parts;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Network;
using Garvetix.GalaxyMap;
#if !NO_CLIENT
using Halfling.Audio;
#endif

namespace Garvetix.Ships.Commands
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("FtlGateJump")]
	class FtlGateJumpCommand : BaseFollowCommand
	{
		public FtlGateJumpCommandRules Rules => GameApp.Rules.Commands.FtlGateJump;

		public override bool MustBeOnlyCommand => true;

		public bool PreparingToJump => _adjustingPosition;

		public MapNode DestinationNode => FtlGate.GetGate(Target)?.DestinationNode;

		public FtlGateJumpCommand(Ship ship, CommandID id, Ship gateShip, bool collisionAvoidance, bool isTentative, bool waitForCrew = false)
			: base(ship, id, gateShip, collisionAvoidance, isTentative, waitForCrew)
		{
			FollowRadius = Mathx.Min(
				ship.WorldBoundingRadius + gateShip.WorldBoundingRadius + 
					Rules.DefaultDistRadiusFactor * Mathx.Max(
						ship.WorldBoundingRadius, gateShip.WorldBoundingRadius),
				ship.DetWorldCenter.DistanceTo(Target.DetWorldCenter));
			Rotation = gateShip.FlightDirection - ship.FlightDirection;
			RotationMode = FollowRotationMode.TargetRotationRelative;
		}

		[GenericConstructor]
		public FtlGateJumpCommand(GenericSerialReader reader) : base(reader)
		{
		}

		public override bool IsValid()
		{
			if (!base.IsValid() || !Ship.Ftl.HasFtlDrives)
			{
				return false;
			}
			if (IsConfirmed && Ship.IsHumanPlayerShip && Game != null)
			{
				if (Game.DestinationMapNode.Confirmed is null)
				{
					return false;
				}
				if (Game.Map.Nodes.GetFirstNodeInPathTo(Game.DestinationMapNode.Confirmed, true) != DestinationNode)
				{
					return false;
				}
			}
			return true;
		}

		public override void GetWorldDestinations(List<(Vector2, Direction, Time, Color)> dests, Vector2 origin)
		{
			if (AdjustmentCommand != null)
			{
				((FtlGateJumpCommand)AdjustmentCommand).GetWorldDestinations(dests, origin);
				return;
			}
			GetVisualDestination(Ship.WorldCenter, out var visualDestLocation, out var rotation);
			dests.Add((visualDestLocation, rotation, this.PlayerTimeGiven, GetCommandColor()));
		}

		public override bool TryGetIconInfo(out ISprite icon, out float value, out IconValueMode mode)
		{
			if (PreparingToJump)
			{
				icon = Rules.FtlReadinessIcon;
				value = this.Ship.Ftl.FtlReadinessProgress;
				mode = IconValueMode.Percentage;
				return true;
			}
			else
			{
				return base.TryGetIconInfo(out icon, out value, out mode);
			}
		}

		protected override void EffectsActivated()
		{
			base.EffectsActivated();
			if (Ship.IsHumanPlayerShip && Game != null)
			{
				var dest = DestinationNode;
				bool _IsDestinationSet()
				{
					return Game.DestinationMapNode.Confirmed != null &&
						Game.Map.Nodes.GetFirstNodeInPathTo(Game.DestinationMapNode.Confirmed, true) == dest;
				}
				if (dest != null && !_IsDestinationSet())
				{
					Game.DestinationMapNode = new MPValue<MapNode>(dest);
				}
			}
		}

		protected override Direction GetTargetIntendedRotation()
		{
			return Target.DetRotation;
		}

		protected override Direction GetTargetIntendedVisualRotation()
		{
			return Target.Rotation;
		}

		protected override Color GetCommandColor()
		{
			return Rules.CommandColor;
		}

		protected override bool PreferWorldRelativeFollowAngle()
		{
			return Inputs.Game.WorldRelativeFollowAngle.Value != Settings.PreferWorldRelativeFollowAngle || !HasTarget;
		}


		protected override bool ShouldUseRadiusStrafeMode()
		{
			return false;
		}

		protected override bool ShouldUseOrbitMode()
		{
			return false;
		}

		protected override Command CloneSubclass(CommandID newID)
		{
			return new FtlGateJumpCommand(Ship, newID, Target, CollisionAvoidance, isTentative: false)
			{
				FollowRadius = FollowRadius,
				FollowAngle = FollowAngle,
				UseWorldRelativeFollowAngle = UseWorldRelativeFollowAngle,
				Rotation = Rotation,
				RotationMode = RotationMode,
				RotationTarget = RotationTarget,
				CollisionAvoidance = CollisionAvoidance,
				WaitForCrew = WaitForCrew
			};
		}

		protected override BaseFollowCommandRules GetBaseFollowCommandRules()
		{
			return Rules;
		}
	}
}
