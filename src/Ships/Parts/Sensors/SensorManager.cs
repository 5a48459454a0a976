/*
 * Tracks the ship's operational sensors and derives its sight, radar and comms radii from them,
 * caching sight and radar until something invalidates them. Sensors add and remove themselves
 * through the explicit interface as they become operational or not. Each such change, each
 * relevant buff change reported by a sensor, and any part change calls ClearCaches, which resets
 * both caches and asks the simulation to invalidate the team's sight and radar circles. Radii are
 * rebuilt lazily on the next read, and the circle properties pair them with either the world or
 * the deterministic ship center.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Sensors;

internal class SensorManager : SimpleShipComponent, Sensor.ISensorManagerMembers, IReadOnlyCollection<Sensor>
{
    /// <summary>
    /// Null means stale; the getters below rebuild the value on the next read.
    /// </summary>
    private float? _sightRadius;
    private float? _radarRadius;
    private readonly HashSet<Sensor> _sensors = new();

    public SensorManager(Ship ship) : base(ship)
    {
        if (ship == null) throw new ArgumentNullException(nameof(ship));

        ship.Parts.PartsChanged += OnPartChanged;
    }

    public int Count => _sensors.Count;
    public float SightRadius
    {
        get
        {
            if (!_sightRadius.HasValue)
            {
                // The ship's bounding radius plus its base radius is the floor, so with no sensors
                // the result is that sum; e.g. bounding radius 10 and base 50 give 60 unless a
                // sensor reports more. Sensor values are compared as they are, not added to the
                // bounding radius.
                var maxRadius = Ship.WorldBoundingRadius + Ship.Rules.BaseSightRadius;
                foreach (var s in _sensors) maxRadius = Mathx.Max(maxRadius, s.Rules.SightRadius.GetValue(s.Part));
                _sightRadius = maxRadius;
            }

            return _sightRadius.Value;
        }
    }
    public float RadarRadius
    {
        get
        {
            if (!_radarRadius.HasValue)
            {
                var maxRadius = Ship.WorldBoundingRadius + Ship.Rules.BaseRadarRadius;
                foreach (var s in _sensors) maxRadius = Mathx.Max(maxRadius, s.Rules.RadarRadius.GetValue(s.Part));
                _radarRadius = maxRadius;
            }

            return _radarRadius.Value;
        }
    }
    /// <summary>
    /// Comms reach is at least the sight radius and never below bounding radius plus the rule
    /// minimum.
    /// </summary>
    public float CommsRadius => Mathx.Max(SightRadius, Ship.WorldBoundingRadius + Ship.Rules.MinCommsRadius);
    public Circle WorldSightCircle => new(Ship.WorldCenter, SightRadius);
    public Circle DetWorldSightCircle => new(Ship.DetWorldCenter, SightRadius);
    public Circle WorldRadarCircle => new(Ship.WorldCenter, RadarRadius);
    public Circle DetWorldRadarCircle => new(Ship.DetWorldCenter, RadarRadius);
    public Circle WorldCommsCircle => new(Ship.WorldCenter, CommsRadius);
    public Circle DetWorldCommsCircle => new(Ship.DetWorldCenter, CommsRadius);

    /// <summary>
    /// Reading both radii here rebuilds any stale cache before hashing.
    /// </summary>
    public void GetIntegrityHash(IntegrityHash iHash)
    {
        _sensors.Count.GetIntegrityHash(iHash);
        SightRadius.GetIntegrityHash(iHash);
        RadarRadius.GetIntegrityHash(iHash);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public IEnumerator<Sensor> GetEnumerator()
    {
        foreach (var s in _sensors) yield return s;
    }

    void Sensor.ISensorManagerMembers.AddSensor(Sensor s)
    {
        if (s == null) throw new ArgumentNullException(nameof(s));

        // The set makes a repeated add a no-op, but the caches are still cleared.
        _sensors.Add(s);
        ClearCaches();
    }

    void Sensor.ISensorManagerMembers.RemoveSensor(Sensor s)
    {
        if (s == null) throw new ArgumentNullException(nameof(s));

        _sensors.Remove(s);
        ClearCaches();
    }

    public void ClearCaches()
    {
        // When Sim is null only the local caches are reset.
        Sim?.Ships.InvalidateTeamSightAndRadarCircles(Ship.Metadata.Team);
        _sightRadius = null;
        _radarRadius = null;
    }

    private void OnPartChanged(object sender, EventArgs e)
    {
        ClearCaches();
    }
}
