using System;
using Garvetix.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts;

/// <summary>
/// What a collecting weapon (a tractor beam) aims at: a nugget that a transfer job wants brought to
/// a sink. It is the nugget as a target, with the sink it goes to; turrets aiming at the same
/// nugget for different sinks count as aiming at the same thing.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class CollectNuggetTarget : ITarget, IEquatable<CollectNuggetTarget>
{
	[Serialize]
	public Nugget Nugget { get; private set; }

	[Serialize]
	public IResourceSink Sink { get; private set; }

	public CollectNuggetTarget(Nugget nugget, IResourceSink sink)
	{
		Nugget = nugget ?? throw new ArgumentNullException(nameof(nugget));
		Sink = sink ?? throw new ArgumentNullException(nameof(sink));
	}

	/// <summary>For reading a saved target; the serializer fills the members.</summary>
	private CollectNuggetTarget()
	{
		Nugget = null!;
		Sink = null!;
	}

	private ITarget NuggetTarget => Nugget;

	public Vector2 DetWorldCenter => NuggetTarget.DetWorldCenter;
	public Vector2 WorldCenter => NuggetTarget.WorldCenter;
	public Direction DetWorldRotation => NuggetTarget.DetWorldRotation;
	public Direction WorldRotation => NuggetTarget.WorldRotation;
	public Vector2 WorldVelocity => NuggetTarget.WorldVelocity;
	public Angle AngularVelocity => NuggetTarget.AngularVelocity;
	public Vector2 WorldAcceleration => NuggetTarget.WorldAcceleration;
	public Angle AngularAcceleration => NuggetTarget.AngularAcceleration;
	public Vector2 WorldCenterOfMass => NuggetTarget.WorldCenterOfMass;
	public float LinearDrag => NuggetTarget.LinearDrag;
	public float AngularDrag => NuggetTarget.AngularDrag;
	public SimRoot Sim => NuggetTarget.Sim;
	public Ship? Ship => NuggetTarget.Ship;

	/// <summary>The target ends with the nugget, or once the sink has left the simulation.</summary>
	public bool ExistsInSim(SimRoot sim, bool allowNullSim = false)
		=> NuggetTarget.ExistsInSim(sim, allowNullSim) && (Sink.Ship is null || Sink.Ship.Sim == sim);

	public bool CanBeAttackedBy(Ship? ship, bool allowSelfTarget = false) => NuggetTarget.CanBeAttackedBy(ship, allowSelfTarget);
	public bool IsEnemiesWith(Ship? ship) => NuggetTarget.IsEnemiesWith(ship);
	public bool IsWithinSightOfTeam(int team) => NuggetTarget.IsWithinSightOfTeam(team);
	public bool IsWithinRadarOfTeam(int team) => NuggetTarget.IsWithinRadarOfTeam(team);

	object ITarget.OverlappingTargetKey => Nugget;

	public bool Equals(CollectNuggetTarget? other)
		=> other is not null && ReferenceEquals(Nugget, other.Nugget) && ReferenceEquals(Sink, other.Sink);

	public override bool Equals(object? obj) => obj is CollectNuggetTarget other && Equals(other);

	public override int GetHashCode() => HashCode.Combine(Nugget, Sink);
}
