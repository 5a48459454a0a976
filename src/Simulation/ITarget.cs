/*
 * Describes an aimable object: world position and rotation with Det variants, velocity,
 * acceleration, center of mass, drag, its Sim and optional Ship, plus sim-presence, attack, enmity
 * and team sight or radar queries.
 */
#nullable enable
using Garvetix.Ships;
using Halfling.Geometry;

namespace Garvetix.Simulation {
internal interface ITarget
{
    Vector2 DetWorldCenter { get; }
    Vector2 WorldCenter { get; }
    Direction DetWorldRotation { get; }
    Direction WorldRotation { get; }
    Vector2 WorldVelocity { get; }
    Angle AngularVelocity { get; }
    Vector2 WorldAcceleration { get; }
    Angle AngularAcceleration { get; }
    Vector2 WorldCenterOfMass { get; }
    float LinearDrag { get; }
    float AngularDrag { get; }
    SimRoot Sim { get; }
    Ship? Ship { get; }

    bool ExistsInSim(SimRoot sim, bool allowNullSim = false);
    bool CanBeAttackedBy(Ship? ship, bool allowSelfTarget = false);
    bool IsEnemiesWith(Ship? ship);
    bool IsWithinSightOfTeam(int team);
    bool IsWithinRadarOfTeam(int team);

    /// <summary>
    /// Defaults to the instance itself, so each target is its own key unless an implementer
    /// overrides it.
    /// </summary>
    object OverlappingTargetKey => this;

    bool AlwaysTreatAsExplicitTarget => false;
}
}
