/*
 * Describes a point fixed in a ship's local frame, anchored to one of its parts, so it can be used
 * as a target. World position is recomputed on each read by transforming the stored local offset
 * through the ship's current transform. Motion and mass values come from the ship as a whole,
 * while existence, hostility and visibility checks go to the part. Two instances are equal when
 * part and offset match.
 */
using System;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships;

[ReflectiveSerialization( Explicit = true )]
class ShipRelativeTarget : ITarget, IEquatable<ShipRelativeTarget> {
	[Serialize]
	public Part Part { get; private set; }
	
	/// <summary>
	/// Resolved through the part on every read, so the target follows whichever ship the part
	/// reports.
	/// </summary>
	public Ship Ship => Part?.Ship;
	[Serialize]
	public Vector2 ShipLoc { get; private set; }

	Vector2 ITarget.DetWorldCenter => Ship.DetTransformPointToWorld( ShipLoc );
	Vector2 ITarget.WorldCenter => Ship.TransformPointToWorld( ShipLoc );
	Direction ITarget.DetWorldRotation => Ship.DetRotation;
	Direction ITarget.WorldRotation => Ship.WorldRotation;
	Vector2 ITarget.WorldVelocity => Ship.Physics.Body.LinearVelocity;
	Angle ITarget.AngularVelocity => (Angle) Ship.Physics.Body.AngularVelocity;
	Vector2 ITarget.WorldAcceleration => Ship.Thrusters.WorldLinearAcceleration;
	Angle ITarget.AngularAcceleration => Ship.Thrusters.AngularAcceleration;
	Vector2 ITarget.WorldCenterOfMass => Ship.Physics.Body.WorldCenter;

	/// <summary>
	/// Damping is reported only while the thrusters give zero thrust; while thrusting, drag reads
	/// as 0.
	/// </summary>
	float ITarget.LinearDrag => Ship.Thrusters.HasZeroThrust ? Ship.Physics.Body.LinearDamping : 0;
	float ITarget.AngularDrag => Ship.Thrusters.HasZeroThrust ? Ship.Physics.Body.AngularDamping : 0;

	SimRoot ITarget.Sim => Ship?.Sim;
	/// <summary>
	/// Returns null rather than the ship exposed by the public Ship property.
	/// </summary>
	Ship ITarget.Ship => null as Ship;

	public ShipRelativeTarget( Part part, Vector2 shipLoc ) {
		if( part == null ) throw new ArgumentNullException( nameof(part) );
		Part   = part;
		ShipLoc = shipLoc;
	}

	public bool Equals( ShipRelativeTarget other ) {
		if( other is null ) return false;
		if( ReferenceEquals( this, other ) ) return true;
		return Equals( Part, other.Part ) && ShipLoc.Equals( other.ShipLoc );
	}

	public override bool Equals( object obj ) {
		if( obj is null ) return false;
		if( ReferenceEquals( this, obj ) ) return true;
		// Requires an exact type match, so a subclass instance never equals this one.
		if( obj.GetType() != GetType() ) return false;
		return Equals( (ShipRelativeTarget) obj );
	}

	public override int GetHashCode() {
		return HashCode.Combine( Part, ShipLoc );
	}

	public static bool operator ==( ShipRelativeTarget left, ShipRelativeTarget right ) {
		// Static object.Equals handles null operands before calling the override.
		return Equals( left, right );
	}

	public static bool operator !=( ShipRelativeTarget left, ShipRelativeTarget right ) {
		return !Equals( left, right );
	}

	/// <summary>
	/// Each query goes to the part and answers false when the part is null.
	/// </summary>
	bool ITarget.ExistsInSim( SimRoot sim, bool allowNullSim ) =>
		Part?.ExistsInSim( sim, allowNullSim ) ?? false;

	bool ITarget.CanBeAttackedBy( Ship ship, bool allowSelfTarget ) =>
		((ITarget) Part)?.CanBeAttackedBy( ship, allowSelfTarget ) ?? false;

	bool ITarget.IsEnemiesWith( Ship ship ) =>
		((ITarget) Part)?.IsEnemiesWith( ship ) ?? false;

	bool ITarget.IsWithinSightOfTeam( int team ) => Part?.IsWithinSightOfTeam( team ) ?? false;
	bool ITarget.IsWithinRadarOfTeam( int  team ) => ((ITarget) Part)?.IsWithinRadarOfTeam( team ) ?? false;
}
