using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Collections;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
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
using System.Runtime.CompilerServices;
#if !NO_CLIENT
using Halfling.Audio;
#endif

namespace Garvetix.Ships.Commands
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("Follow")]
	class FollowCommand : BaseFollowCommand
	{
		private Vector2 _locationBeforeSplit;


		[Serialize(Optional = true)]
		private Direction? _targetIntendedRotation;


		private static readonly ConditionalWeakTable<Ship, List<FollowCommand>>
			s_followsForShips = new ConditionalWeakTable<Ship, List<FollowCommand>>();


		public bool IsFormation =>
			RotationMode == FollowRotationMode.TargetRotationRelative && Rotation != null && Target.IsAlliesWith(Ship);

		public FollowCommandRules Rules => GameApp.Rules.Commands.Follow;

		/// <summary>
		/// Whether player's own junk ships can be used as a Follow target.
		/// </summary>
		[Serialize(Optional = true)]
		public bool AllowJunkTargets { get; set; }


		public override bool MustBeOnlyCommand => true;

		public FollowCommand(
			Ship ship, CommandID id, Ship target, bool collisionAvoidance, bool isTentative, bool waitForCrew = false)
			: base(ship, id, target, collisionAvoidance, isTentative, waitForCrew)
		{
			if (SpaceStation.GetStation(target, false) != null)
			{
				FollowRadius = ship.WorldBoundingRadius + target.WorldBoundingRadius + 
					Rules.StationFollowDistRadiusFactor * Mathx.Max(
						ship.WorldBoundingRadius, target.WorldBoundingRadius);
			}
			else if (target.IsJunk)
			{
				FollowRadius = ship.WorldBoundingRadius + target.WorldBoundingRadius + 
					Rules.JunkDistRadiusFactor * ship.WorldBoundingRadius;
			}
			else
			{
				FollowRadius = ship.WorldBoundingRadius + target.WorldBoundingRadius + 
					Rules.DefaultDistRadiusFactor * Mathx.Max(
						ship.WorldBoundingRadius, target.WorldBoundingRadius);
			}
			Rotation = ship.FlightDirection;
			AllowJunkTargets = target.IsJunk;
		}

		[GenericConstructor]
		protected FollowCommand(GenericSerialReader reader) : base(reader)
		{
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			AllowJunkTargets.GetIntegrityHash(iHash);
		}

		public override bool IsValid()
		{
			return base.IsValid() && (AllowJunkTargets || !Target.IsJunk);
		}

		public override void GetWorldDestinations(List<(Vector2, Direction, Time, Color)> dests, Vector2 origin)
		{
			if (AdjustmentCommand != null)
			{
				((FollowCommand)AdjustmentCommand).GetWorldDestinations(dests, origin);
				return;
			}
			bool shouldDrawFinalDestination = ShouldDrawFinalDestination();
			origin = Target.WorldCenter;
			foreach (var command in Target.Commands.DisplayedCommandsWithPending)
			{
				if (command.IsValid())
				{
					if (shouldDrawFinalDestination)
					{
						using var newDests = TempList<(Vector2, Direction, Time, Color)>.Alloc();
						command.GetWorldDestinations(newDests, origin);
						foreach (var (loc, dir, time, color) in newDests)
						{
							GetVisualDestination(Ship.WorldCenter, out var visualDestLocation, out var rotation, loc, dir);
							dests.Add((visualDestLocation, rotation, time, color));
						}
					}
					else
					{
						GetVisualDestination(Ship.WorldCenter, out var visualDestLocation, out var rotation, Target.WorldCenter, Target.WorldRotation);
						dests.Add((visualDestLocation, rotation, this.PlayerTimeGiven, GetCommandColor()));
					}
					origin = command.GetNextCommandOrigin(origin);
				}
			}
		}

		/// <summary>
		/// Returns whether ship <paramref name="ship"/>'s current confirmed command would cause us to follow it, ignoring
		/// the effects of any commands in between.
		/// </summary>
		public bool IsFollowingConfirmed(Ship ship)
		{
			if (ship is null)
				throw new ArgumentNullException(nameof(ship));
			var follow = this;
			using var loopCheck = TempHashSet<FollowCommand>.Alloc();
			do
			{
				if (follow.Target == ship && follow.Target != Ship)
				{
					return true;
				}
				follow = follow.Target.Commands.CurConfirmedCommand as FollowCommand;
			} while (follow is not null && follow != this && loopCheck.Add(follow));
			return false;
		}

		/// <summary>
		/// Returns whether ship <paramref name="ship"/>'s current displayed command would cause us to follow it, ignoring
		/// the effects of any commands in between.
		/// </summary>
		public bool IsFollowingDisplayed(Ship ship)
		{
			if (ship is null)
				throw new ArgumentNullException(nameof(ship));
			var follow = this;
			using var loopCheck = TempHashSet<FollowCommand>.Alloc();
			do
			{
				if (follow.Target == ship && follow.Target != Ship)
				{
					return true;
				}
				follow = follow.Target.Commands.CurDisplayedCommand as FollowCommand;
			} while (follow is not null && follow != this && loopCheck.Add(follow));
			return false;
		}

		/// <summary>
		/// If this follow command is a formation (<see cref="IsFormation"/>), returns the ship at its head. Uses the
		/// confirmed version of the command.
		/// </summary>
		public Ship GetLeadShipConfirmed()
		{
			Ship ship = Ship;
			using var loopCheck = TempHashSet<FollowCommand>.Alloc();
			while (ship.Commands.CurConfirmedCommand is FollowCommand { IsFormation: true } followOfFollow &&
				followOfFollow.Target != Ship &&
				loopCheck.Add(followOfFollow))
			{
				ship = followOfFollow.Target;
			}
			return ship;
		}

		/// <summary>
		/// If this follow command is a formation (<see cref="IsFormation"/>), returns the ship at its head. Uses the
		/// displayed version of the command.
		/// </summary>
		public Ship GetLeadShipDisplayed()
		{
			Ship ship = Ship;
			using var loopCheck = TempHashSet<FollowCommand>.Alloc();
			while (ship.Commands.CurDisplayedCommand is FollowCommand { IsFormation: true } followOfFollow &&
				followOfFollow.Target != Ship &&
				loopCheck.Add(followOfFollow))
			{
				ship = followOfFollow.Target;
			}
			return ship;
		}

		internal static bool AreCloseForFormation(Ship s1, Ship s2)
		{
			if (s1.Commands.IsFollowingDisplayed(s2) || s2.Commands.IsFollowingDisplayed(s1))
			{
				return true;
			}
			float radiusFactor = GameApp.Rules.Commands.Follow.AdHocFormationRadiusFactor;
			float maxDistance = s1.WorldBoundingRadius + s2.WorldBoundingRadius + Mathx.Max(
				s1.WorldBoundingRadius * radiusFactor,
				s2.WorldBoundingRadius * radiusFactor);
			return s1.WorldCenter.DistanceTo(s2.WorldCenter) <= maxDistance;
		}
		internal static int Compare(Ship s1, Ship s2)
		{
			// When one ship is following another for real (i.e. following its displayed
			// orders), then the follower will be the leader in the ad-hoc formation - so that
			// we can make the ad-hoc formation if we prefer to.
			if (s1.Commands.IsFollowingDisplayed(s2))
			{
				return 1;
			}
			if (s2.Commands.IsFollowingDisplayed(s1))
			{
				return -1;
			}

			// Tiebreaker #1: whichever ship is more massive should take precedence and be the
			// leader.
			int massComparison = s2.Parts.Mass.CompareTo(s1.Parts.Mass);
			if (massComparison != 0)
			{
				return massComparison;
			}

			// Tiebreaker #2: whichever ship is older should take precedence and be the
			// leader.
			return s1.UniqueID.CompareTo(s2.UniqueID);
		}


		protected override void EffectsActivated()
		{
			base.EffectsActivated();
			Target.StructureContiguity.ShipSplitting += OnTargetShipSplitting;
			Target.StructureContiguity.ShipSplit += OnTargetShipSplit;
			RegisterShipFollow(Target, this);
		}

		protected override void EffectsDeactivated()
		{
			base.EffectsDeactivated();
			UnregisterShipFollow(Target, this);
			Target.StructureContiguity.ShipSplitting -= OnTargetShipSplitting;
			Target.StructureContiguity.ShipSplit -= OnTargetShipSplit;
		}

		protected override Command CloneSubclass(CommandID newID)
		{
			var result = new FollowCommand(Ship, newID, Target, CollisionAvoidance, false, WaitForCrew)
			{
				FollowRadius = FollowRadius,
				FollowAngle = FollowAngle,
				UseWorldRelativeFollowAngle = UseWorldRelativeFollowAngle,
				Rotation = Rotation,
				RotationMode = RotationMode,
				RotationTarget = RotationTarget,
				CollisionAvoidance = CollisionAvoidance
			};
			return result;
		}

		protected override void DrawUnderlayImpl(
			Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool isPending)
		{
			base.DrawUnderlayImpl(origin, worldMouseLoc, cameraScale, pixelToWorldScale, isPending);
			if (isPending && AdjustingSince is not null)
			{
				GetVisualDestination(origin, out var loc, out var dir);
				DrawWeaponCoverage(loc, dir, true, true);
			}
		}

		protected override void UpdateImpl(ref Command replacementCommand)
		{
			_targetIntendedRotation = GetTargetIntendedRotation();
			base.UpdateImpl(ref replacementCommand);

			#region Break formation to attack target
			if (Game != null &&
				Settings.BreakFormationToAttack &&
				UniqueID.PlayerID is MessengerID playerID && playerID == Game.NetManager.LocalPlayerID &&
				IsFormation && Ship.Commands.CurDisplayedCommand == this)
			{
				var leadShipConfirmed = GetLeadShipConfirmed();
				if (leadShipConfirmed.Commands.CurDisplayedCommand is AttackCommand attackCommand &&
					attackCommand.IsValid() && attackCommand.Target.CanBeAttackedBy(Ship, false))
				{
					float? distanceFromTarget =
						leadShipConfirmed.WorldCenter.DistanceTo(attackCommand.Target.WorldCenter);
					float? attackDist = (attackCommand.FollowRadius + leadShipConfirmed.WorldBoundingRadius) +
						attackCommand.TargetRadius;
					if (distanceFromTarget <= attackDist && attackDist != null)
					{
						var attackFormationCommand = new AttackCommand(Ship, Ship.Commands.AllocLocalCommandID(),
							attackCommand.Target, CollisionAvoidance,
							isTentative: false, isConfirmed: false, waitForCrew: WaitForCrew)
						{
							RevertToCommand = Clone(Ship.Commands.AllocLocalCommandID())
						};
						Game.NetManager.EnqueueInput(new MPReplaceCommandInput(this, attackFormationCommand, playLocalSound: false));
					}
				}
			}
			#endregion
		}

		/// <summary>
		/// Event that fires when our target ship is about to split into two ships.
		/// </summary>
		void OnTargetShipSplitting(Ship oldShip, Ship newShip)
		{
			GetDestination(out _locationBeforeSplit, out _);
		}

		/// <summary>
		/// Event that fires after our target ship has split into two ships.
		/// </summary>
		void OnTargetShipSplit(Ship oldShip, Ship newShip)
		{
			if (newShip.IsSignificant)
			{
				if (
					!oldShip.IsSignificant || 
					newShip.Parts.Mass > oldShip.Parts.Mass)
				{
					Target.StructureContiguity.ShipSplitting -= OnTargetShipSplitting;
					Target.StructureContiguity.ShipSplit -= OnTargetShipSplit;
					UnregisterShipFollow(Target, this);
					Target = newShip;
					RegisterShipFollow(Target, this);
					Target.StructureContiguity.ShipSplitting += OnTargetShipSplitting;
					Target.StructureContiguity.ShipSplit += OnTargetShipSplit;

					if (AdjustmentCommand != null)
					{
						((FollowCommand)AdjustmentCommand).Target = newShip;
					}
				}
			}

			FollowRadius = _locationBeforeSplit.DistanceTo(Target.DetWorldCenter);
			if (FollowAngle != null)
			{
				FollowAngle = Target.DetWorldCenter.DirectionTo(_locationBeforeSplit);
				if (!UseWorldRelativeFollowAngle)
				{
					FollowAngle -= (float)Target.DetRotation;
				}
			}
		}



		protected override BaseFollowCommandRules GetBaseFollowCommandRules()
		{
			return Rules;
		}


		protected override Color GetCommandColor()
		{
			return Settings.GetCurrentPlayerColor();
		}


		protected override void OnHoldClickAdjusting(bool isTentative)
		{
			if (RotationMode != FollowRotationMode.TargetRotationRelative)
			{
				RotationMode = FollowRotationMode.TargetRotationRelative;
				Rotation = Target.FlightDirection - Ship.FlightDirection;
			}
		}


		private bool ShouldDrawFinalDestination()
		{
			return 
				IsFormation &&
				Target.Commands.CurDisplayedCommand != null &&
				Sim.PlayerInput.IsShipSelected(Target);
		}

		protected override bool PreferWorldRelativeFollowAngle()
		{
			return Inputs.Game.WorldRelativeFollowAngle.Value != Settings.PreferWorldRelativeFollowAngle || !HasTarget;
		}


		protected override bool ShouldUseRadiusStrafeMode()
		{
			return true;
		}

		protected override bool ShouldUseOrbitMode()
		{
			return true;
		}


		protected override Direction GetTargetIntendedRotation()
		{
			if (Target.Metadata.Team == Ship.Metadata.Team)
			{
				if (Target.Commands.CurConfirmedCommand is Command targetsCommand)
				{
					if (targetsCommand is FollowCommand followCommand &&
						followCommand.IsFollowingConfirmed(Ship))
					{
						return Target.DetRotation;
					}
					return targetsCommand.GetCurrentIntendedRotation() is Direction targetsIntendedRotation ? (
						_targetIntendedRotation is not null && targetsIntendedRotation.AngularDistanceTo(_targetIntendedRotation.Value) < targetsIntendedRotation.AngularDistanceTo(Target.DetRotation) ?
							_targetIntendedRotation.Value :
							Target.DetRotation) :
						_targetIntendedRotation ?? Target.DetRotation;
				}
			}

			return Target.DetRotation;
		}


		protected override Direction GetTargetIntendedVisualRotation()
		{
			if (Target.Metadata.Team == Ship.Metadata.Team)
			{
				if (Target.Commands.CurConfirmedCommand is Command targetsCommand)
				{
					if (targetsCommand is FollowCommand followCommand &&
						followCommand.IsFollowingDisplayed(Ship))
					{
						return Target.Rotation;
					}
					return targetsCommand.GetCurrentIntendedRotation() is Direction targetsIntendedRotation ? (
						_targetIntendedRotation is not null && targetsIntendedRotation.AngularDistanceTo(_targetIntendedRotation.Value) < targetsIntendedRotation.AngularDistanceTo(Target.Rotation) ?
							_targetIntendedRotation.Value :
							Target.Rotation) :
						_targetIntendedRotation ?? Target.Rotation;
				}
			}

			return Target.Rotation;
		}



		/// <summary>
		/// Follow commands that keep the ships where they are relative to each other: the ships
		/// are ordered by <see cref="Compare"/> and gathered into groups, each led by its first
		/// ship, and every other ship of a group follows its leader in formation at its current
		/// distance, angle and rotation from it. With <paramref name="onlyCloseShips"/>, a ship
		/// joins a group only if it is close for formation (<see cref="AreCloseForFormation"/>)
		/// to a ship of that group; otherwise all the ships make one group. No command is made for
		/// a leader, nor for a ship its leader already follows.
		/// </summary>
		public static List<Command> CreateAdHocFormationCommands(IEnumerable<Ship> ships, bool collisionAvoidance, bool isTentative, bool onlyCloseShips)
		{
			if (ships == null)
				throw new ArgumentNullException(nameof(ships));

			using var sorted = TempList<Ship>.Alloc();
			sorted.AddRange(ships);
			sorted.Sort(Compare);

			var groups = new List<List<Ship>>();
			foreach (var ship in sorted)
			{
				var group = onlyCloseShips
					? groups.Find(g => g.Any(member => AreCloseForFormation(member, ship)))
					: groups.FirstOrDefault();
				if (group != null)
					group.Add(ship);
				else
					groups.Add(new List<Ship> { ship });
			}

			var commands = new List<Command>();
			foreach (var group in groups)
			{
				Ship leader = group[0];
				Vector2 leaderCenter = leader.TransformPointFromWorld(leader.WorldCenter);
				for (int i = 1; i < group.Count; i++)
				{
					Ship ship = group[i];
					if (leader.Commands.IsFollowingDisplayed(ship))
						continue;
					// The place and rotation are taken in the leader's frame, as formation follow
					// commands keep them.
					Vector2 offset = leader.TransformPointFromWorld(ship.WorldCenter) - leaderCenter;
					var followCmd = new FollowCommand(ship, ship.Commands.AllocLocalCommandID(), leader, collisionAvoidance, isTentative);
					followCmd.FollowRadius = offset.Length;
					followCmd.FollowAngle = Vector2.Zero.DirectionTo(offset);
					followCmd.UseWorldRelativeFollowAngle = false;
					followCmd.Rotation = ship.Rotation - leader.Rotation;
					followCmd.RotationMode = FollowRotationMode.TargetRotationRelative;
					commands.Add(followCmd);
				}
			}
			return commands;
		}

		private static void RegisterShipFollow(Ship ship, FollowCommand fc)
		{
			var list = s_followsForShips.GetOrCreateValue(ship);
			list.Add(fc);
		}

		private static void UnregisterShipFollow(Ship ship, FollowCommand fc)
		{
			if (!s_followsForShips.TryGetValue(ship, out var list))
			{
				throw new InvalidOperationException("Ship didn't have any follow commands registered.");
			}
			if (!list.Remove(fc))
			{
				throw new InvalidOperationException("Follow command wasn't registered on the ship.");
			}
		}

		public static void GetFollowsForShip(Ship ship, ICollection<FollowCommand> followCommands)
		{
			if (ship is null)
				throw new ArgumentNullException(nameof(ship));
			if (s_followsForShips.TryGetValue(ship, out var list))
			{
				followCommands.AddRange(list);
			}
		}
	}
}
