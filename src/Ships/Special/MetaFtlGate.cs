using Garvetix.GalaxyMap;
using Halfling.Geometry;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Special;

/// <summary>
/// Wraps either a live FtlGate or a StasisFtlGate, never both, so gates can be listed and used
/// whether their ship is live or in stasis. default(MetaFtlGate) holds neither.
/// </summary>
internal readonly struct MetaFtlGate : IEquatable<MetaFtlGate>
{
    private readonly FtlGate? _gate;
    private readonly StasisFtlGate? _stasisGate;

    public FtlGate? Gate => _gate;

    public StasisFtlGate? StasisGate => _stasisGate;

    public MapNode? DestinationNode => _gate != null ? _gate.DestinationNode : _stasisGate.DestinationNode;

    /// <summary>
    /// The gate ship's center, or the spawner's location while it is in stasis.
    /// </summary>
    public Vector2 DetWorldCenter => _gate != null ? _gate.Ship.DetWorldCenter : _stasisGate.StasisSpawner.Location;

    public MetaFtlGate(FtlGate gate)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _stasisGate = null;
    }

    public MetaFtlGate(StasisFtlGate stasisGate)
    {
        _gate = null;
        _stasisGate = stasisGate ?? throw new ArgumentNullException(nameof(stasisGate));
    }

    /// <summary>
    /// The gate on a live ship, or on a ship's spawner in stasis; null when the ship is no gate.
    /// </summary>
    public static MetaFtlGate? GetGate(MetaShip ship)
    {
        if (ship.Ship is Ship live)
        {
            return FtlGate.GetGate(live) is FtlGate gate ? gate : null;
        }
        return StasisFtlGate.GetGate(ship.Spawner) is StasisFtlGate stasisGate ? stasisGate : null;
    }

    public static implicit operator MetaFtlGate(FtlGate gate) => new(gate);
    public static implicit operator MetaFtlGate(StasisFtlGate stasisGate) => new(stasisGate);

    public static bool operator ==(MetaFtlGate left, MetaFtlGate right) => left.Equals(right);
    public static bool operator !=(MetaFtlGate left, MetaFtlGate right) => !left.Equals(right);

    public bool Equals(MetaFtlGate other) => EqualityComparer<FtlGate?>.Default.Equals(_gate, other._gate) && EqualityComparer<StasisFtlGate?>.Default.Equals(_stasisGate, other._stasisGate);

    public override bool Equals(object? obj) => obj is MetaFtlGate other && Equals(other);

    public override int GetHashCode() => EqualityComparer<FtlGate?>.Default.GetHashCode(_gate) * -1521134295 + EqualityComparer<StasisFtlGate?>.Default.GetHashCode(_stasisGate);

    public override string ToString() => _gate != null ? $"MetaFtlGate {{ Gate = {_gate} }}" : $"MetaFtlGate {{ StasisGate = {_stasisGate} }}";
}
