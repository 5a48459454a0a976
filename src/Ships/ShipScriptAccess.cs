/*
 * Exposes one ship to scripts through get-only members, converting its state into plain values.
 * Related ships, such as attack and follow targets, come back as their own access objects. Every
 * member reads the ship when it is accessed, so the values reflect the current state rather than a
 * snapshot.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships
{
	public class ShipScriptAccess
	{
		private readonly Ship _ship;

		internal ShipScriptAccess(Ship ship)
		{
			// Rejecting null here lets every member dereference _ship without checks.
			ArgumentNullException.ThrowIfNull(ship);
			_ship = ship;
		}

		public string Name => _ship.Metadata.PlainShipName;
		public int PlayerIndex => _ship.Metadata.PlayerIndex;
		public Vector2 Location => _ship.DetWorldCenter;
		public Direction Rotation => _ship.DetRotation;
		/// <summary>
		/// Adds the flight direction, cast to float, to the ship's rotation.
		/// </summary>
		public Direction ForwardRotation => Rotation + (float) _ship.FlightDirection;
		public float Radius => _ship.WorldBoundingRadius;
		public Vector2 LinearVelocity => _ship.Physics.Body.LinearVelocity;
		public float AngularVelocity => _ship.Physics.Body.AngularVelocity;
		public int Parts => _ship.Parts.Count;
		public bool HasParts(string partCategory) => _ship.Parts.HasPartsInCategory(new ID<PartCategory>(partCategory));
		public int CrewAssigned => _ship.Crew.Assigned.Count;
		public int CrewOnShip => _ship.Crew.OnShip.Count;
		public bool IsEnemiesWith(ShipScriptAccess ship) => _ship.IsEnemiesWith(ship._ship);
		public bool IsEnemiesWithLocalPlayer => _ship.IsEnemiesWithLocalPlayer;
		public bool CanBeAttackedBy(ShipScriptAccess ship) => _ship.CanBeAttackedBy(ship._ship, false);
		public bool CanBeAttackedByLocalPlayer => _ship.CanBeAttackedByLocalPlayer;
		public bool IsLocalPlayerShip => _ship.IsLocalPlayerShip;
		public bool IsSignificant => _ship.IsSignificant;
		public int Value => _ship.TotalPhysicalValue;

		/// <summary>
		/// Null unless the current confirmed command is an attack command; FollowShip applies the
		/// same rule to follow commands.
		/// </summary>
		public ShipScriptAccess TargetShip => (_ship.Commands.CurConfirmedCommand as AttackCommand)?.Target.ScriptAccess;
		public ShipScriptAccess FollowShip => (_ship.Commands.CurConfirmedCommand as FollowCommand)?.Target.ScriptAccess;

		public bool NeedsRepairs => _ship.NeedsRepairs;
		public bool ConstructionAllowed => _ship.IsConstructionLegal;
		public bool IsOnFire => _ship.Fires.FireCount > 0;

		/// <summary>
		/// With no confirmed command, the destination falls back to the ship's own location, and
		/// DestinationRotation is null.
		/// </summary>
		public Vector2 Destination => _ship.Commands.CurConfirmedCommand?.GetDestination().loc ?? Location;
		public Direction? DestinationRotation => _ship.Commands.CurConfirmedCommand?.GetDestination().rot;
		public int RemainingCommandPoints => _ship.Commands.CommandPointsRemaining;

		/// <summary>
		/// An invalid command yields null before any type test. A null command passes that guard
		/// because ?? true makes the condition false, then ends at the default arm. Only move and
		/// attack commands are named; any other command gives null.
		/// </summary>
		public string CommandType =>
			_ship.Commands.CurConfirmedCommand switch
			{
				var cmd when !(cmd?.IsValid() ?? true) => null,
				MoveCommand => "move",
				AttackCommand => "attack",
				_ => null,
			};

		/// <summary>
		/// Checks the blueprint's parts, unlike HasParts, which checks the ship's actual parts.
		/// </summary>
		public bool HasBlueprintPartsInCategory(string category) => _ship.BlueprintParts.HasPartsInCategory(new ID<PartCategory>(category));
	}

}
