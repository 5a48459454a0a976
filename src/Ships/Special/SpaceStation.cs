/*
 * Makes a landmark ship act as a space station whose weapons are suppressed while it is not
 * operating, and keeps a per-simulation list of stations that callers can count or enumerate. The
 * live station and its stasis counterpart, StasisSpaceStation, share that list and pass
 * IsOperating back and forth through CopyToStasisComponents and CopyFromStasisComponents.
 * Activation adds the station to the list, adds it to the sim's avoidable doodads and sets it as
 * the ship's significance provider. Deactivation undoes all three and throws if the list entry is
 * missing. While the station is not operating, each fixed update checks for nearby enemies and
 * switches it on once none remain.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Halfling;

namespace Garvetix.Ships.Special;

using SerializeAttribute = Halfling.Serialization.SerializeAttribute;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Station")]
internal class SpaceStation : Landmark, IAvoidableDoodad, ISpecialSignificanceProvider
{
    private bool p_isOperating;

    [Serialize(Optional = true)]
    public bool IsOperating
    {
        get
        {
            return this.p_isOperating;
        }
        // The flag goes straight into the ship's weapon suppression when a ship is attached.
        // Without an attached ship only the flag changes, and OnShipComponentAttaching applies it
        // later.
        set
        {
            this.p_isOperating = value;
            if (base.Ship != null)
            {
                base.Ship.Weapons.SuppressAllWeapons = !value;
            }
        }
    }

    public override bool? ShowGhost
    {
        // No ghost value is given until the station is discovered; after that a ghost is always
        // requested.
        get
        {
            if (!base.IsDiscovered)
            {
                return null;
            }
            return true;
        }
    }

    public SpaceStation()
        : base(default(ID<DoodadRules>))
    {
    }

    [GenericConstructor]
    public SpaceStation(GenericSerialReader reader)
        : base(reader)
    {
    }

    /// <summary>
    /// Copies the flag onto every StasisSpaceStation among the given components and ignores other
    /// component types.
    /// </summary>
    public override void CopyToStasisComponents(IEnumerable<SceneComponent> components)
    {
        base.CopyToStasisComponents(components);
        foreach (StasisSpaceStation item in components.OfType<StasisSpaceStation>())
        {
            item.IsOperating = IsOperating;
        }
    }

    /// <summary>
    /// Assigns through the property setter, so restoring from stasis also updates weapon
    /// suppression on an attached ship. If the components include several stasis stations, the last
    /// one wins.
    /// </summary>
    public override void CopyFromStasisComponents(IEnumerable<SceneComponent> components)
    {
        base.CopyFromStasisComponents(components);
        foreach (StasisSpaceStation item in components.OfType<StasisSpaceStation>())
        {
            IsOperating = item.IsOperating;
        }
    }

    public override Color? IndicatorColor
    {
        get
        {
            // Stations hostile to the local player get no station colour here.
            if (base.Ship.IsEnemiesWithLocalPlayer)
            {
                return null;
            }
            return GameApp.Rules.Game.GameGui.ObjectIndicators.SpaceStationColor;
        }
    }

    /// <summary>
    /// For avoidance the station uses the ship's bounding circle inflated by the career-mode
    /// avoidance distance, and further below it reports the physics body's actual velocity.
    /// </summary>
    Circle IAvoidableDoodad.WorldCircle => base.Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.CareerMode.AIStationAvoidanceDistance);

    float IAvoidableDoodad.Mass => float.PositiveInfinity;

    Vector2 IAvoidableDoodad.LinearVelocity => (Vector2)base.Ship.Physics.Body.LinearVelocity;

    /// <summary>
    /// Matches when any requested tag is one of the configured station avoidance tags.
    /// </summary>
    bool IAvoidableDoodad.MatchesTags(HashSet<ID<IAvoidableDoodad>> tags)
    {
        return tags.Overlaps(GameApp.Rules.CareerMode.AIStationAvoidanceTags);
    }

    /// <summary>
    /// A station stays significant, and so can be hailed, when the player has hired away its last crew.
    /// </summary>
    bool? ISpecialSignificanceProvider.IsSignificant => true;

    /// <summary>
    /// The table holds its SimRoot keys weakly, so it keeps no sim alive. Each list mixes live
    /// stations with registered stasis stations.
    /// </summary>
    private static readonly ConditionalWeakTable<SimRoot, List<MetaSpaceStation>> s_simStations = new ConditionalWeakTable<SimRoot, List<MetaSpaceStation>>();

    /// <summary>
    /// Returns the live list itself, or a lazy filter over it, so results reflect later
    /// registrations and must not be enumerated while stations register or unregister. A sim with
    /// no entry yields an empty sequence rather than an exception.
    /// </summary>
    public static IEnumerable<MetaSpaceStation> GetStations(SimRoot sim, bool onlyOperating)
    {
        if (sim == null)
        {
            throw new ArgumentNullException("sim");
        }
        if (s_simStations.TryGetValue(sim, out var value))
        {
            if (onlyOperating)
            {
                return value.Where((MetaSpaceStation ss) => ss.IsOperating);
            }
            return value;
        }
        return Enumerable.Empty<MetaSpaceStation>();
    }

    /// <summary>
    /// Counts the same list; a sim with no entry counts as zero.
    /// </summary>
    public static int GetStationCount(SimRoot sim, bool onlyOperating)
    {
        if (sim == null)
        {
            throw new ArgumentNullException("sim");
        }
        if (s_simStations.TryGetValue(sim, out var value))
        {
            if (onlyOperating)
            {
                return value.Count((MetaSpaceStation ss) => ss.IsOperating);
            }
            return value.Count;
        }
        return 0;
    }

    /// <summary>
    /// Returns null when the ship has no landmark, when its landmark is not a SpaceStation, or when
    /// onlyOperating is set and the station is idle.
    /// </summary>
    public static SpaceStation? GetStation(Ship ship, bool onlyOperating)
    {
        if (ship == null)
        {
            throw new ArgumentNullException("ship");
        }
        if (!(Landmark.GetLandmark(ship) is SpaceStation spaceStation))
        {
            return null;
        }
        if (onlyOperating && !spaceStation.IsOperating)
        {
            return null;
        }
        return spaceStation;
    }

    /// <summary>
    /// Creates the sim's list on first use. A station registered twice appears twice, and each
    /// unregister removes one copy.
    /// </summary>
    public static void RegisterStasisStation(SimRoot sim, StasisSpaceStation stasisStation)
    {
        if (sim == null)
        {
            throw new ArgumentNullException("sim");
        }
        if (stasisStation == null)
        {
            throw new ArgumentNullException("stasisStation");
        }
        if (!s_simStations.TryGetValue(sim, out var value))
        {
            s_simStations.Add(sim, value = new List<MetaSpaceStation>());
        }
        value.Add(stasisStation);
    }

    /// <summary>
    /// Throws when the sim has no list or the station is not in it, so every unregister must follow
    /// a matching register.
    /// </summary>
    public static void UnregisterStasisStation(SimRoot sim, StasisSpaceStation stasisStation)
    {
        if (sim == null)
        {
            throw new ArgumentNullException("sim");
        }
        if (stasisStation == null)
        {
            throw new ArgumentNullException("stasisStation");
        }
        if (!s_simStations.TryGetValue(sim, out var value) || !value.Remove(stasisStation))
        {
            throw new InvalidOperationException("StasisSpaceStation wasn't registered to a SimRoot.");
        }
    }

    /// <summary>
    /// Applies the current flag as soon as a ship attaches, which covers values set before any ship
    /// existed.
    /// </summary>
    protected sealed override void OnShipComponentAttaching(Ship ship)
    {
        ship.Weapons.SuppressAllWeapons = !IsOperating;
    }

    /// <summary>
    /// Clears suppression so the ship's weapons are no longer held back once the station component
    /// leaves it.
    /// </summary>
    protected override void OnShipComponentDetached(Ship ship)
    {
        ship.Weapons.SuppressAllWeapons = false;
    }

    protected sealed override void OnComponentActivated2()
    {
        if (!s_simStations.TryGetValue(base.Sim, out var value))
        {
            s_simStations.Add(base.Sim, value = new List<MetaSpaceStation>());
        }
        value.Add(this);
        base.Sim.Doodads.AddAvoidableDoodad(this);
        base.Ship.SpecialSignificanceProvider = this;
    }

    protected sealed override void OnComponentDeactivated2()
    {
        if (!s_simStations.TryGetValue(base.Sim, out var value))
        {
            throw new InvalidOperationException("SpaceStation wasn't registered to a SimRoot.");
        }
        if (!value.Remove(this))
        {
            throw new InvalidOperationException("SpaceStation wasn't registered to a SimRoot.");
        }
        base.Sim.Doodads.RemoveAvoidableDoodad(this);
        // Clears the provider only if it is still this station, so a provider set elsewhere in the
        // meantime is kept.
        if (base.Ship.SpecialSignificanceProvider == this)
        {
            base.Ship.SpecialSignificanceProvider = null;
        }
    }

    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        base.FixedUpdate(fixedUpdater, root);
        // Only an idle station is checked, and this method only ever turns a station on.
        if (!IsOperating)
        {
            Vector2 obj = base.Ship.DetWorldCenter;
            // Both tests must find nothing hostile inside the check circle: no enemy ship may
            // intersect it, and no stasis ship spawner of an enemy player may lie within it. A
            // single hit keeps the station idle for this tick.
            Circle worldCircle = new Circle(ref obj, GameApp.Rules.CareerMode.StationOperationalEnemyCheckDistance);
            if (!base.Sim.Ships.DetHasIntersectingWith(worldCircle, true, false, (Ship s) => s.IsEnemiesWith(base.Ship)) && !base.Sim.Stasis.DetHasSpawnersWithin(worldCircle, (StasisSpawner ss) => ss is StasisShipSpawner stasisShipSpawner && base.Ship.IsEnemiesWith(stasisShipSpawner.PlayerIndex)))
            {
                IsOperating = true;
            }
        }
    }
}
