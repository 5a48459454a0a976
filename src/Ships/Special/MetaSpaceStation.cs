using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Special;

/// <summary>
/// Wraps either a live SpaceStation or a StasisSpaceStation, never both, so a simulation can list
/// its stations whether their ships are live or in stasis. default(MetaSpaceStation) holds
/// neither.
/// </summary>
internal readonly struct MetaSpaceStation : IEquatable<MetaSpaceStation>
{
    private readonly SpaceStation? _station;
    private readonly StasisSpaceStation? _stasisStation;

    public SpaceStation? Station => _station;

    public StasisSpaceStation? StasisStation => _stasisStation;

    /// <summary>
    /// The live station's ship; null while the station is in stasis.
    /// </summary>
    public Ship? PhysicalShip => _station?.Ship;

    public bool IsOperating => _station != null ? _station.IsOperating : _stasisStation.IsOperating;

    public MetaSpaceStation(SpaceStation station)
    {
        _station = station ?? throw new ArgumentNullException(nameof(station));
        _stasisStation = null;
    }

    public MetaSpaceStation(StasisSpaceStation stasisStation)
    {
        _station = null;
        _stasisStation = stasisStation ?? throw new ArgumentNullException(nameof(stasisStation));
    }

    public static implicit operator MetaSpaceStation(SpaceStation station) => new(station);
    public static implicit operator MetaSpaceStation(StasisSpaceStation stasisStation) => new(stasisStation);

    public static bool operator ==(MetaSpaceStation left, MetaSpaceStation right) => left.Equals(right);
    public static bool operator !=(MetaSpaceStation left, MetaSpaceStation right) => !left.Equals(right);

    public bool Equals(MetaSpaceStation other) => EqualityComparer<SpaceStation?>.Default.Equals(_station, other._station) && EqualityComparer<StasisSpaceStation?>.Default.Equals(_stasisStation, other._stasisStation);

    public override bool Equals(object? obj) => obj is MetaSpaceStation other && Equals(other);

    public override int GetHashCode() => EqualityComparer<SpaceStation?>.Default.GetHashCode(_station) * -1521134295 + EqualityComparer<StasisSpaceStation?>.Default.GetHashCode(_stasisStation);

    public override string ToString() => _station != null ? $"MetaSpaceStation {{ Station = {_station} }}" : $"MetaSpaceStation {{ StasisStation = {_stasisStation} }}";
}
