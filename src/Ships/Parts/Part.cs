/*
 * Tracks one ship part's runtime state: clamped health and salvage damage, attached components,
 * crew present, fires, buffs and path contiguity. Every event is stored in the sparse _events
 * table under its own static key. Damage enters through OnHit, which applies resistance, sets the
 * salvage and spawn flags and writes Health; the Health setter then raises destruction,
 * health-change and game-mode notifications. Component adds and removes run at once, or are queued
 * while a ship attach or detach is in progress and applied after those callbacks finish. Ship-side
 * pathing, crew, fire and buff managers call back through the explicit interface members to keep
 * the part's lists and counters current.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Fires;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Repairs;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Physics2D.Dynamics;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Garvetix.Scripting;

namespace Garvetix.Ships.Parts;

[TrackMultipleReferences(ExcludeSerializers = new[] { typeof(BinarySerializer) })]
partial class Part : CommonBasePart, Ships.Crew.Pathing.PathContiguityManager.IPartMembers, ShipCrew.IPartMembers, FireManager.IPartMembers, ITarget, IGenericSerializable, IFocusTarget, IBuffReceiver<PartBuffProvider, Part> {
    
#region Static state

    // One script wrapper per part, created on the first ScriptAccess read; the weak table lets the
    // entry go away together with the part instead of keeping it alive.
    static readonly ConditionalWeakTable<Part, PartScriptAccess> s_scriptAccess = new();
    // Holds an entry only while a salvage effect is running. RenewSalvageProgressEffects adds the
    // entry, and its BeforeDraw handler removes it again after the timeout.
    static readonly ConditionalWeakTable<Part, SalvageEffectsState> s_salvageEffects = new();

#endregion
#region Events

    // Each accessor combines delegates with + and - under its own key in _events, so several
    // handlers chain as with a normal event. HealthChanged receives the part, the old health and
    // the new health from OnHealthChanged.
    public event Action<Part, int, int> HealthChanged {
        add	   => _events.Add(E_HEALTH_CHANGED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_HEALTH_CHANGED, value, (cur, h) => cur - h);
    }
    // Destroying is always raised just before Destroyed. Both fire only when health reaches zero
    // while the part is attached to a ship.
    public event EventHandler<EventArgs> Destroying {
        add    => _events.Add(E_DESTROYING, value, (cur, h) => cur + h);
        remove => _events.Remove(E_DESTROYING, value, (cur, h) => cur - h);
    }
    public event EventHandler<EventArgs> Destroyed {
        add    => _events.Add(E_DESTROYED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_DESTROYED, value, (cur, h) => cur - h);
    }
    public event Action<ShipCrew> CrewEntered {
        add    => _events.Add(E_CREW_ENTERED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_CREW_ENTERED, value, (cur, h) => cur - h);
    }
    public event Action<ShipCrew> CrewLeft {
        add    => _events.Add(E_CREW_LEFT, value, (cur, h) => cur + h);
        remove => _events.Remove(E_CREW_LEFT, value, (cur, h) => cur - h);
    }
    // FireIgnited and FireExtinguished follow the 0-to-1 and 1-to-0 transitions of _fireCount, not
    // each individual fire.
    public event EventHandler<EventArgs> FireIgnited {
        add    => _events.Add(E_FIRE_IGNITED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_FIRE_IGNITED, value, (cur, h) => cur - h);
    }
    public event EventHandler<EventArgs> FireExtinguished {
        add    => _events.Add(E_FIRE_EXTINGUISHED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_FIRE_EXTINGUISHED, value, (cur, h) => cur - h);
    }
    public event Action<BuffType, float> BuffAdded {
        add    => _events.Add(E_BUFF_ADDED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_BUFF_ADDED, value, (cur, h) => cur - h);
    }
    public event Action<BuffType, float> BuffUpdated {
        add    => _events.Add(E_BUFF_UPDATED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_BUFF_UPDATED, value, (cur, h) => cur - h);
    }
    public event Action<BuffType, float> BuffRemoved {
        add    => _events.Add(E_BUFF_REMOVED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_BUFF_REMOVED, value, (cur, h) => cur - h);
    }
    public event Action<BuffType, PartBuffProvider> BuffProviderAdded {
        add    => _events.Add(E_BUFF_PROVIDER_ADDED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_BUFF_PROVIDER_ADDED, value, (cur, h) => cur - h);
    }
    public event Action<BuffType, PartBuffProvider> BuffProviderRemoved {
        add    => _events.Add(E_BUFF_PROVIDER_REMOVED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_BUFF_PROVIDER_REMOVED, value, (cur, h) => cur - h);
    }
    public event Action<Part, PartComponent> ComponentAdded {
        add    => _events.Add(E_COMPONENT_ADDED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_COMPONENT_ADDED, value, (cur, h) => cur - h);
    }
    public event Action<Part, PartComponent> ComponentRemoved {
        add    => _events.Add(E_COMPONENT_REMOVED, value, (cur, h) => cur + h);
        remove => _events.Remove(E_COMPONENT_REMOVED, value, (cur, h) => cur - h);
    }
    // Raised from the contiguity manager callbacks with the path set and the sub-rectangle of this
    // part that the set covers.
    public event Action<Ships.Crew.Pathing.ContiguousPathSet, IntRect> AddedToContiguousPathSet {
        add    => _events.Add(E_ADDED_TO_CONTIGUOUS_PATH_SET, value, (cur, h) => cur + h);
        remove => _events.Remove(E_ADDED_TO_CONTIGUOUS_PATH_SET, value, (cur, h) => cur - h);
    }
    public event Action<Ships.Crew.Pathing.ContiguousPathSet, IntRect> RemovedFromContiguousPathSet {
        add    => _events.Add(E_REMOVED_FROM_CONTIGUOUS_PATH_SET, value, (cur, h) => cur + h);
        remove => _events.Remove(E_REMOVED_FROM_CONTIGUOUS_PATH_SET, value, (cur, h) => cur - h);
    }

    // Each key is a distinct instance that identifies one event slot in _events.
    static readonly SparseEventKey
        E_HEALTH_CHANGED = new(),
        E_DESTROYING = new(),
        E_DESTROYED = new(),
        E_CREW_ENTERED = new(),
        E_CREW_LEFT = new(),
        E_FIRE_IGNITED = new(),
        E_FIRE_EXTINGUISHED = new(),
        E_BUFF_ADDED = new(),
        E_BUFF_UPDATED = new(),
        E_BUFF_REMOVED = new(),
        E_BUFF_PROVIDER_ADDED = new(),
        E_BUFF_PROVIDER_REMOVED = new(),
        E_COMPONENT_ADDED = new(),
        E_COMPONENT_REMOVED = new(),
        E_ADDED_TO_CONTIGUOUS_PATH_SET = new(),
        E_REMOVED_FROM_CONTIGUOUS_PATH_SET = new();

#endregion
#region Fields

    // _components keeps insertion order for Components, and _componentsByID serves lookups by
    // rules ID; both are updated together, and Dictionary.Add throws if a second component with
    // the same rules ID is added.
    readonly List<PartComponent> _components = new();
    readonly Dictionary<ID<PartComponentRules>, PartComponent> _componentsByID = new();
    // Non-null only between SetupComponentModificationQueue and ProcessComponentModificationQueue.
    // While set, adds and removes are recorded as (component, true for add or false for remove)
    // instead of being applied.
    TempList<(PartComponent, bool)>? _componentModQueue;
    // Created on the first path set. While it is null, every path-set comparison in HasPathTo
    // fails, leaving only the same-part and airlock shortcuts.
    List<(ContiguousPathSet, IntRect)>? _contiguousPathSets;
    // Created lazily on the first crew entry and never reset to null, so a null list means no crew
    // has entered yet.
    List<ShipCrew>? _crewPresent;
    // Current value per buff type, created on the first buff. OnBuffAdded uses Add, so adding the
    // same type twice throws.
    Dictionary<BuffType, float>? _buffs;
    // Number of fires FireManager has reported for this part; IsOnFire and the ignite and
    // extinguish events are derived from it.
    int _fireCount;
    int p_health;	// not a field-like property; do not auto-enable those for this class
    int p_salvageDamage;

#endregion
#region Properties

    public IReadOnlyList<PartComponent> Components => _components;
    public int Health {
        get => p_health;
        set {
            // Example: MaxHealth 100 and current health 30; assigning -20 clamps to 0, and the
            // change from 30 to 0 triggers destruction through OnHealthChanged. Assigning the
            // current value again returns without raising anything.
            value = value.Clamp(0, Rules.MaxHealth);

            if (value != p_health) {
                int oldHealth = p_health;
                p_health = value;

                // Reduce salvage damage counter so that the part doesn't crumble as soon as it's repaired.
                SalvageDamage = Mathx.Min(SalvageDamage, Rules.MaxHealth - value);

                // Runs after both fields are updated, so handlers see the new health and the
                // already reduced salvage damage.
                OnHealthChanged(oldHealth, p_health);
            }
        }
    }
    public int SalvageDamage {
        get => p_salvageDamage;
        // Clamped to 0..MaxHealth on its own; the Health setter additionally caps it at the
        // currently missing health.
        set => p_salvageDamage = value.Clamp(0, Rules.MaxHealth);
    }
    public bool IsDestroyed => Health == 0;
    public bool IsDamaged => Health < Rules.MaxHealth;
    public int Damage => Rules.MaxHealth - Health;
    // Zero at full health and 1 when destroyed. The resistance getters below interpolate their
    // Min..Max ranges with this value.
    public float DamageFraction => 1 - (float)Health / Rules.MaxHealth;
    public float SalvageFraction {
        get {
            // Salvage damage counts only while the Salvaged flag is set. Any damaging non-salvage
            // hit in OnHit clears the flag, so this returns 0 even when SalvageDamage is still
            // nonzero.
            if ((Flags & PartFlags.Salvaged) == 0)
                return 0;
            return SalvageDamage / (float)Rules.MaxHealth;
        }
    }
    // Health plus salvage damage as a share of max health, clamped to at most 1.
    public float HealthAndSalvageFraction => ((float)(Health + SalvageDamage) / Rules.MaxHealth).Clamp01();
    public float NonSalvageDamageFraction => 1 - HealthAndSalvageFraction;
    // Salvage damage is not billed. Example: MaxHealth 100, Health 50 and SalvageDamage 25 give
    // 0.75, so 0.25 is non-salvage damage; with FractionalCostToRepair 0.5 and Cost 100 this is
    // ceil(12.5) = 13 credits.
    public int CreditCostToRepair => (int)(NonSalvageDamageFraction * Rules.FractionalCostToRepair * Rules.Cost).Ceiling();

    public PartFlags Flags { get; set; }
    public IReadOnlyList<ShipCrew>? CrewPresent => _crewPresent;
    // Null when the part is not on a ship.
    public BlueprintPart? MatchingBlueprintPart => Ship?.BlueprintParts.GetMatchingPart(this);
    public IReadOnlyList<(ContiguousPathSet, IntRect)>? ContiguousPathSets => _contiguousPathSets;

    public bool IsWithinSightOfLocalPlayer => IsWithinSightOfTeam(Game.LocalPlayerState.Team);
    // Returns false instead of throwing when the part is not in a simulation.
    public bool IsSelected => Sim?.PlayerInput.IsPartSelected(this) ?? false;
    public bool IsOnFire => _fireCount > 0;
    // Alive means the part is on a ship that is itself in a simulation; this does not depend on
    // Health.
    public bool IsAlive => Ship?.Sim is not null;
    public bool IsUnderConstruction => (Flags & PartFlags.UnderConstruction) is not 0;
    public bool IsBuiltByPlayer => (Flags & PartFlags.BuiltByPlayer) is not 0;
    // True when the grid of blueprint parts (or, in the next line, destroyed parts) holds a part
    // at this location that this part is underlying of; the same instance is accepted.
    public bool IsUnderlyingOfBlueprint => Ship?.BlueprintParts[Location, PartRectType.Normal] is { } bp && IsUnderlyingOf(bp, allowReferenceEquality: true);
    public bool IsUnderlyingOfDestroyed => Ship?.DestroyedParts[Location, PartRectType.Normal] is { } dp && IsUnderlyingOf(dp, allowReferenceEquality: true);
    public IReadOnlyDictionary<BuffType, float>? Buffs => _buffs;
    public PartScriptAccess ScriptAccess {
        get {
            // The wrapper is stored on first access, so later reads return the same instance for
            // this part.
            if (!s_scriptAccess.TryGetValue(this, out var access))
                s_scriptAccess.AddOrUpdate(this, access = new(this));
            return access;
        }
    }

#endregion
#region Serialization

    // Resolves the part rules from the saved ship rules ID first and then the part rules ID within
    // that ship. Either unknown ID throws DeserializeAsNullException instead of returning
    // partially resolved rules. loadFlipped reports whether the rules list the saved ID among
    // those to flip when loading.
    static PartRules LoadRules(GenericSerialReader reader, out bool loadFlipped) {
        ID<ShipRules> shipRulesID = reader.ReadFromPath<ID<ShipRules>>("ShipRulesID");          // can't cache this field
        if (!GameApp.Rules.TryGetShipRules(shipRulesID, out var shipRules))
            throw new DeserializeAsNullException();

        ID<PartRules> partRulesID = reader.ReadFromPath<ID<PartRules>>("RulesID");              // can't cache this field
        if (!shipRules.PartsByID.TryGetValue(partRulesID, out var rules))
            throw new DeserializeAsNullException();

        // A null FlipWhenLoadingIDs means no saved ID causes a flip.
        loadFlipped = rules.FlipWhenLoadingIDs?.Contains(partRulesID) ?? false;
        return rules;
    }

#endregion
#region Methods

    // Only location, rotation, flip and health feed the hash, so components, flags and salvage
    // damage do not affect it here.
    public void GetIntegrityHash(IntegrityHash iHash) {
        Location.GetIntegrityHash(iHash);
        Rotation.GetIntegrityHash(iHash);
        FlipX.GetIntegrityHash(iHash);
        Health.GetIntegrityHash(iHash);
    }

    // Applies one hit. Resistance for the damage type scales the raw damage, and salvage hits also
    // add to salvage damage. The flags record how the latest damaging hit should be treated, then
    // the Health setter handles destruction. Zero damage returns before any state changes.
    public void OnHit(int damage, ID<DamageType>? damageType = null, BaseCollider? hitCollider = null, bool spawnUnderlying = true) {
        if (damage is 0)
            return;

        var sim = Sim;
        var ship = Ship;

        bool wasSalvageDamage = damageType == DamageType.Salvage;
        // Recorded before health changes, so SalvageJob.OnPartSalvaged receives the nugget count
        // from before this hit. The count stays 0 for non-salvage hits or when there is no
        // simulation.
        int oldNuggetCount =  wasSalvageDamage ? sim?.Nuggets.Count ?? 0 : 0;

        float resistance = damageType is null ? 0 : GetDamageResistance(damageType.Value, hitCollider);
        // Resistance is a fraction. Example: damage 10 with resistance 0.25 gives ceil(7.5) = 8,
        // and resistance 1 gives 0. Because of the ceiling, a partially resisted hit still removes
        // at least 1.
        int finalDamage = (int)(damage * (1 - resistance)).Ceiling();

        // Flags change only for a hit that actually deals damage, so a fully resisted hit keeps
        // the previous salvage and spawn flags.
        if (finalDamage > 0) {
            if (wasSalvageDamage) {
                // Salvage damage accumulates here and is clamped by its setter; Health still drops
                // by the same final damage further down.
                SalvageDamage += finalDamage;
                Flags |= PartFlags.Salvaged;

                // Simulate damage-cancels-progress for super high salvageability parts:
                if (IsUnderConstruction) {
                    // Progress drops by the raw damage as a share of max health. Example: raw
                    // damage 10 on MaxHealth 200 removes 0.05.
                    var tracker = PartConstructionTracker.GetConstructionTracker(this);
                    tracker.Progress -= (float)damage / Rules.MaxHealth;
                }
            } else {
                // Any damaging non-salvage hit clears Salvaged, which makes SalvageFraction 0.
                Flags &= ~PartFlags.Salvaged;
            }

            if (spawnUnderlying) {
                // The SpawnUnderlying flag mirrors the spawnUnderlying argument of the latest
                // damaging hit.
                Flags |= PartFlags.SpawnUnderlying;
            } else {
                Flags &= ~PartFlags.SpawnUnderlying;
            }
        }

        // Check "don't kill" flag:
        if ((Flags & PartFlags.DontKill) is not 0 && finalDamage >= Health) {
            // Example: Health 5 and final damage 9 become 4, so the hit leaves the part at 1
            // health.
            finalDamage = Health - 1;	// can't use Mathx.Max here because the health might get "overhealed" :P
        }

        // Writing through the property clamps the value and raises the change and destruction
        // notifications.
        Health -= finalDamage;

        // Salvage follow-up runs after health is applied: a destroying hit hands off to
        // SalvageJob, and any other hit starts or refreshes the progress effect.
        if (wasSalvageDamage && sim is not null) {
            if (IsDestroyed) {
                SalvageJob.OnPartSalvaged(sim, this, ship, oldNuggetCount);
            } else if (Sim is not null) {
                RenewSalvageProgressEffects();
            }
        }
    }

    // Registers the component and calls OnAddedToPart. If the part is already on a ship, it also
    // runs the attaching and attached pair, so a component added late ends up in the same state as
    // one present at attach time. While a queue is open, the call is only recorded.
    public void AddComponent(PartComponent component) {
        if (component is null)
            throw new ArgumentNullException(nameof(component));

        if (_componentModQueue is not null) {
            _componentModQueue.Add((component, true));
            return;
        }

        _components.Add(component);
        // Dictionary.Add throws on a duplicate rules ID.
        _componentsByID.Add(component.Rules.ID, component);

        IPartComponentMethods comp = component;
        comp.OnAddedToPart(this);
        if (Ship is not null) {
            comp.OnPartAttaching(Ship);
            comp.OnPartAttached();
        }

        _events.Get(E_COMPONENT_ADDED)?.Invoke(this, component);
    }
    // Puts all components into both collections before any callback runs, so each component's
    // OnAddedToPart already sees its siblings.
    public void AddComponents(IList<PartComponent> components) {
        if (components is null)
            throw new ArgumentNullException(nameof(components));

        if (_componentModQueue is not null) {
            for (int i = 0; i < components.Count; i++)
                _componentModQueue.Add((components[i], true));
            return;
        }

        // The queue opened here defers any add or remove made from the callbacks below; the using
        // block's Dispose applies them afterwards.
        using (SetupComponentModificationQueue()) {
            for (int i = 0; i < components.Count; i++) {
                var c = components[i];
                _components.Add(c);
                _componentsByID.Add(c.Rules.ID, c);
            }
            for (int i = 0; i < components.Count; i++) {
                IPartComponentMethods comp = components[i];
                comp.OnAddedToPart(this);
                if (Ship is not null) {
                    comp.OnPartAttaching(Ship);
                    comp.OnPartAttached();
                }

                _events.Get(E_COMPONENT_ADDED)?.Invoke(this, components[i]);
            }
        }
    }
    // Mirrors AddComponent in reverse order: ship detach callbacks first, then OnRemovedFromPart,
    // then the event. Removing an absent component changes neither collection, but the callbacks
    // and the event still run.
    public void RemoveComponent(PartComponent component) {
        if (component is null)
            throw new ArgumentNullException(nameof(component));

        if (_componentModQueue is not null) {
            _componentModQueue.Add((component, false));
            return;
        }

        _components.Remove(component);
        _componentsByID.Remove(component.Rules.ID);

        IPartComponentMethods comp = component;
        if (Ship is not null) {
            comp.OnPartDetaching();
            comp.OnPartDetached(Ship);
        }
        comp.OnRemovedFromPart(this);

        _events.Get(E_COMPONENT_REMOVED)?.Invoke(this, component);
    }
    // Removes everything from both collections first and then runs the callbacks, with a queue
    // open for nested changes as in AddComponents.
    public void RemoveComponents(IList<PartComponent> components) {
        if (components is null)
            throw new ArgumentNullException(nameof(components));

        if (_componentModQueue is not null) {
            for (int i = 0; i < components.Count; i++)
                _componentModQueue.Add((components[i], false));
            return;
        }

        using (SetupComponentModificationQueue()) {
            for (int i = 0; i < components.Count; i++) {
                var c = components[i];
                _components.Remove(c);
                _componentsByID.Remove(c.Rules.ID);
            }
            for (int i = 0; i < components.Count; i++) {
                var c = components[i];
                IPartComponentMethods comp = c;
                if (Ship is not null) {
                    comp.OnPartDetaching();
                    comp.OnPartDetached(Ship);
                }
                comp.OnRemovedFromPart(this);

                _events.Get(E_COMPONENT_REMOVED)?.Invoke(this, c);
            }
        }
    }

    // Throws for both a missing ID and a wrong type, with messages naming the component ID and the
    // part's rules ID.
    public T GetComponent<T>(ID<PartComponentRules> id) where T : class {
        if (_componentsByID.TryGetValue(id, out var component)) {
            if (component is not T result)
                throw new InvalidOperationException($"Component '{id}' in part '{Rules.ID}' is not of type '{typeof(T)}'.");
            return result;
        }
        throw new InvalidOperationException($"No component named '{id}' in part '{Rules.ID}'.");
    }
    // Returns false both when the ID is missing and when the component is not a T, so callers
    // cannot tell those cases apart.
    public bool TryGetComponent<T>(ID<PartComponentRules> id, [MaybeNullWhen(false)] out T component) where T : class {
        if (_componentsByID.TryGetValue(id, out var c) && c is T result) {
            component = result;
            return true;
        }
        component = default;
        return false;
    }

    // Lazily checks every door location around Rect and skips empty slots; enumerating requires
    // the part to be on a ship.
    public IEnumerable<Door> GetDoors() {
        foreach (var doorLoc in DoorsManager.GetAllDoorLocationsFor(Rect)) {
            var door = Ship!.Doors[doorLoc];
            if (door is not null)
                yield return door;
        }
    }
    public IEnumerable<Fire> GetFires() {
        foreach (var loc in PhysicalRect) {
            var fire = Ship!.Fires[loc];
            if (fire is not null)
                yield return fire;
        }
    }
    // Counts the burning cells in PhysicalRect straight from the ship's fire grid, independently
    // of _fireCount.
    public int CountFires() {
        int result = 0;
        foreach (var loc in PhysicalRect) {
            if (Ship!.Fires.HasFireAt(loc))
                result++;
        }
        return result;
    }

    // Fire overrides congestion. Otherwise the congestion value blends between the free speed and
    // the congested speed for this direction, rotation and flip.
    public float GetCrewSpeedFactor(float congestion, TravelDirection travelDir, bool isOnFire) {
        if (isOnFire)
            return Rules.CrewFireSpeedFactor.GetSpeed(travelDir, Rotation, FlipX);
        return Mathx.Lerp(Rules.CrewSpeedFactor.GetSpeed(travelDir, Rotation, FlipX), Rules.CrewCongestedSpeedFactor.GetSpeed(travelDir, Rotation, FlipX), congestion);
    }
    // Picks the congested or the free speed outright instead of blending them.
    public float GetCrewSpeedFactor(bool isCongested, TravelDirection travelDir, bool isOnFire) {
        if (isOnFire)
            return Rules.CrewFireSpeedFactor.GetSpeed(travelDir, Rotation, FlipX);
        return isCongested ? Rules.CrewCongestedSpeedFactor.GetSpeed(travelDir, Rotation, FlipX) : Rules.CrewSpeedFactor.GetSpeed(travelDir, Rotation, FlipX);
    }

    // Ranges from the hit collider's rules take precedence over the part's own. The value is
    // interpolated between Min and Max by DamageFraction, so resistance follows how damaged the
    // part is.
    public float GetInitialPenetrationResistance(BaseCollider? hitCollider) {
        var range = hitCollider?.Rules.InitialPenetrationResistance ?? Rules.InitialPenetrationResistance;
        return Halfling.Mathx.Lerp(range.Min.GetValue(this), range.Max.GetValue(this), DamageFraction);
    }
    public float GetContinuingPenetrationResistance() => Halfling.Mathx.Lerp(Rules.ContinuingPenetrationResistance.Min.GetValue(this), Rules.ContinuingPenetrationResistance.Max.GetValue(this), DamageFraction);
    public float GetExplosiveDamageAbsorption() => Halfling.Mathx.Lerp(Rules.ExplosiveDamageAbsorption.Min.GetValue(this), Rules.ExplosiveDamageAbsorption.Max.GetValue(this), DamageFraction);
    // A damage type missing from the map gives 0, which means OnHit applies full damage.
    public float GetDamageResistance(ID<DamageType> damageType, BaseCollider? hitCollider) {
        var resistances = hitCollider?.Rules.DamageResistances ?? Rules.DamageResistances;
        if (resistances.TryGetValue(damageType, out var resistance))
            return Halfling.Mathx.Lerp(resistance.Min.GetValue(this), resistance.Max.GetValue(this), DamageFraction);
        return 0;
    }

    // Fills providers from the ship's buff manager for this type and returns its result; the part
    // must be on a ship.
    public float? GetBuffProviders(BuffType buffType, IList<PartBuffProvider> providers) => Ship!.Parts.GetBuffManager(buffType).GetBuffProviders(this, providers);

    // Two parts are connected when any path set of one shares a contiguity number with any path
    // set of the other, whatever cells those sets cover. With allowAirlockTraversal, both parts
    // touching airlock-contiguous sets also counts. Both parts need a ship, and the direct check
    // also needs the same ship.
    public bool HasPathTo(Part part, bool allowAirlockTraversal = false) {
        bool _IsDirectlyContiguous() {
            if (Ship != part.Ship)
                return false;
            if (_contiguousPathSets is null || part._contiguousPathSets is null)
                return false;
            for (int i = 0; i < _contiguousPathSets.Count; i++) {
                var (ourSet, _) = _contiguousPathSets[i];
                for (int j = 0; j < part._contiguousPathSets.Count; j++) {
                    var (theirSet, _) = part._contiguousPathSets[j];
                    if (ourSet.ContiguityNumber == theirSet.ContiguityNumber) {
                        return true;
                    }
                }
            }
            return false;
        }
        bool _IsAirlockContiguous() => Crew.Airlock.HasContiguousWith(this) && Crew.Airlock.HasContiguousWith(part);
        return
            Ship is not null &&
            part.Ship is not null &&
            (_IsDirectlyContiguous() || (allowAirlockTraversal && _IsAirlockContiguous()));
    }
    // Cell-precise check: only path sets whose sub-rectangle contains the given cell are compared
    // on each side. Within one part, cells count as connected unless the rules mark its pathing as
    // non-contiguous.
    public bool HasPathTo(IntVector2 ourCell, Part part, IntVector2 theirCell, bool allowAirlockTraversal = false) {
        if (part != this || Rules.HasNonContiguousPathing) {
            if (_HasSeperateContiguousPathTo())
                return true;
            return allowAirlockTraversal && _IsAirlockContiguousPathTo();
        }
        // Same part with contiguous pathing: the two cells reach each other without consulting any
        // path set.
        return true;

        bool _HasSeperateContiguousPathTo() {
            if (Ship is null || Ship != part.Ship)
                return false;
            if (_contiguousPathSets is null || part._contiguousPathSets is null)
                return false;
            // There are usually just a couple path sets per part, so this naive loop should be fine.
            for (int i = 0; i < _contiguousPathSets.Count; i++) {
                var (ourSet, ourSubPart) = _contiguousPathSets[i];
                if (ourSubPart.Contains(ourCell)) {
                    for (int j = 0; j < part._contiguousPathSets.Count; j++) {
                        var (theirSet, theirSubPart) = part._contiguousPathSets[j];
                        if (theirSubPart.Contains(theirCell)) {
                            if (ourSet.ContiguityNumber == theirSet.ContiguityNumber) {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        bool _IsAirlockContiguousPathTo() => Crew.Airlock.HasContiguousWith(this, ourCell) && Crew.Airlock.HasContiguousWith(part, theirCell);
    }
    // The cell is given only on this side. The same part returns true without checking cells.
    public bool HasPathTo(IntVector2 ourCell, Part part, bool allowAirlockTraversal = false) {
        return
            part == this ||
            _HasSeperateContiguousPathTo() ||
            (allowAirlockTraversal && _IsAirlockContiguousPathTo());

        bool _HasSeperateContiguousPathTo() {
            if (Ship is null || Ship != part.Ship)
                return false;
            if (_contiguousPathSets is null || part._contiguousPathSets is null)
                return false;
            // There are usually just a couple path sets per part, so this naive loop should be fine.
            for (int i = 0; i < _contiguousPathSets.Count; i++) {
                var (ourSet, ourSubPart) = _contiguousPathSets[i];
                // Only this part's sets covering ourCell are considered; the other part's sets are
                // compared whatever they cover.
                if (ourSubPart.Contains(ourCell)) {
                    for (int j = 0; j < part._contiguousPathSets.Count; j++) {
                        var (theirSet, theirSubPart) = part._contiguousPathSets[j];
                        if (ourSet.ContiguityNumber == theirSet.ContiguityNumber) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        bool _IsAirlockContiguousPathTo() => Crew.Airlock.HasContiguousWith(this, ourCell) && Crew.Airlock.HasContiguousWith(part);
    }
    // The cell is given only on the target's side. Unlike the overloads above, a call with this
    // part as the target still goes through the path-set comparison.
    public bool HasPathTo(Part part, IntVector2 theirCell, bool allowAirlockTraversal = false) {
        return
            _HasSeperateContiguousPathTo() ||
            (allowAirlockTraversal && _IsAirlockContiguousPathTo());

        bool _HasSeperateContiguousPathTo() {
            if (Ship is null || Ship != part.Ship)
                return false;
            if (_contiguousPathSets is null || part._contiguousPathSets is null)
                return false;
            // There are usually just a couple path sets per part, so this naive loop should be fine.
            for (int i = 0; i < _contiguousPathSets.Count; i++) {
                var (ourSet, _) = _contiguousPathSets[i];
                for (int j = 0; j < part._contiguousPathSets.Count; j++) {
                    var (theirSet, theirSubPart) = part._contiguousPathSets[j];
                    if (theirSubPart.Contains(theirCell)) {
                        if (ourSet.ContiguityNumber == theirSet.ContiguityNumber) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        bool _IsAirlockContiguousPathTo() => Crew.Airlock.HasContiguousWith(this) && Crew.Airlock.HasContiguousWith(part, theirCell);
    }

    // A team of -5 returns true at once. Inside a simulation, the part is visible if its ship
    // gives sight to the team and the mode grants the ship sight; failing either, the part's
    // rotated world rectangle is tested against the team's sight circles. Outside a simulation
    // this returns false.
    public bool IsWithinSightOfTeam(int team) {
        if (team == -5)
            return true;
        if (Sim is not null) {
            if (!Ship!.GivesSightFor(team) || !Sim.Mode.DoesShipHaveSight(Ship)) {
                return Sim.Ships.TeamSightCirclesIntersectWith(team, RotRect.CenteredOn(Ship.DetTransformPointToWorld(LocalCenter), WorldSize, Ship.DetRotation), true);
            }
            return true;
        }
        return false;
    }

    // Requires the same simulation and nonzero health. With allowNullSim, a null sim matches a
    // part that is also outside any simulation.
    public bool ExistsInSim(SimRoot? sim, bool allowNullSim = false) {
        if (sim is null && !allowNullSim)
            return false;
        return Sim == sim && !IsDestroyed;
    }

    // Returns the running salvage effect's intensity, or 0 when no salvage effect is active.
    public float GetSalvageEffectIntensity() {
        if (s_salvageEffects.TryGetValue(this, out var state))
            return state.Effects.Parameters.Intensity;
        return 0f;
    }
    public bool CanBeSalvagedByLocalPlayer(bool allowSalvageOwnShip) => Sim!.Mode.CanSalvage(Game.LocalPlayerIndex, Ship!, allowSalvageOwnShip);

#endregion
#region ITarget

    // ITarget motion values come from the ship's physics body and thrusters, and all of them
    // require the part to be on a ship.
    Direction ITarget.DetWorldRotation => Ship!.DetTransformRotationToWorld(Direction);
    Direction ITarget.WorldRotation => Ship!.TransformRotationToWorld(Direction);
    Vector2 ITarget.WorldVelocity => Ship!.Physics.Body.LinearVelocity;
    Angle ITarget.AngularVelocity => (Angle)Ship!.Physics.Body.AngularVelocity;
    Vector2 ITarget.WorldAcceleration => Ship!.Thrusters.WorldLinearAcceleration;
    Angle ITarget.AngularAcceleration => Ship!.Thrusters.AngularAcceleration;
    Vector2 ITarget.WorldCenterOfMass => Ship!.Physics.Body.WorldCenter;
    // Drag is reported only while the ship has zero thrust; under thrust it is 0.
    float ITarget.LinearDrag => Ship!.Thrusters.HasZeroThrust ? Ship!.Physics.Body.LinearDamping : 0;
    float ITarget.AngularDrag => Ship!.Thrusters.HasZeroThrust ? Ship!.Physics.Body.AngularDamping : 0;

    bool ITarget.CanBeAttackedBy(Ship ship, bool allowSelfTarget) => Ship!.CanBeAttackedBy(ship, allowSelfTarget);
    bool ITarget.IsEnemiesWith(Ship ship) => Ship!.IsEnemiesWith(ship);
    bool ITarget.IsWithinRadarOfTeam(int team) => IsWithinSightOfTeam(team);

#endregion
#region IFocusTarget

    // Velocity of the body at the part's own center, unlike ITarget.WorldVelocity, which uses the
    // body's linear velocity.
    Vector2 IFocusTarget.WorldVelocity => Ship!.Physics.Body.GetLinearVelocityFromLocalPoint(LocalCenter);
    // A part exists in a scene exactly when its ship does, and a part without a ship reports
    // false.
    bool IFocusTarget.ExistsInScene(SceneRoot scene) => Ship is not null && ((IFocusTarget)Ship).ExistsInScene(scene);
    bool IFocusTarget.IsSignificant => true;

#endregion
#region IPartMembers

    // Called by the contiguity manager. One set may arrive for several sub-rectangles, and each
    // pair is stored as its own entry.
    void Ships.Crew.Pathing.PathContiguityManager.IPartMembers.AddContiguousPathSet(Ships.Crew.Pathing.ContiguousPathSet set, IntRect subPart) {
        _contiguousPathSets ??= new();
        _contiguousPathSets.Add((set, subPart));
        _events.Get(E_ADDED_TO_CONTIGUOUS_PATH_SET)?.Invoke(set, subPart);
    }
    // Removes the exact (set, subPart) pair; the event is raised whether or not the pair was
    // present.
    void Ships.Crew.Pathing.PathContiguityManager.IPartMembers.RemoveContiguousPathSet(Ships.Crew.Pathing.ContiguousPathSet set, IntRect subPart) {
        bool r = _contiguousPathSets!.Remove((set, subPart));
        _events.Get(E_REMOVED_FROM_CONTIGUOUS_PATH_SET)?.Invoke(set, subPart);
    }

    // The list allows duplicates, and List.Remove drops one entry, so a crew that entered twice
    // must leave twice.
    void ShipCrew.IPartMembers.OnCrewEntered(ShipCrew crew) {
        if (crew is null)
            throw new ArgumentNullException(nameof(crew));
        _crewPresent ??= new();
        _crewPresent.Add(crew);
        _events.Get(E_CREW_ENTERED)?.Invoke(crew);
    }
    void ShipCrew.IPartMembers.OnCrewLeft(ShipCrew crew) {
        if (crew is null)
            throw new ArgumentNullException(nameof(crew));
        _crewPresent!.Remove(crew);
        _events.Get(E_CREW_LEFT)?.Invoke(crew);
    }

    // Only the first fire raises FireIgnited; later fires only increment the counter.
    void FireManager.IPartMembers.OnFireAdded() {
        _fireCount++;
        if (_fireCount is 1)
            _events.Get(E_FIRE_IGNITED)?.Invoke(this, EventArgs.Empty);
    }
    void FireManager.IPartMembers.OnFireRemoved() {
        _fireCount--;
        if (_fireCount is 0) {
            _events.Get(E_FIRE_EXTINGUISHED)?.Invoke(this, EventArgs.Empty);
        } else if (_fireCount < 0) {
            throw new InvalidOperationException($"Too many calls to {nameof(FireManager.IPartMembers.OnFireRemoved)}().");
        }
    }

#endregion
#region IBuffReceiver<..>

    // Buffs are received over the physical rect, not the full rect.
    IntRect IBuffReceiver<PartBuffProvider, Part>.Rect => PhysicalRect;
    PartInfo IBuffReceiver<PartBuffProvider, Part>.PartInfo => this;

    // Stores the first value for a type; later changes must come through OnBuffUpdated, because
    // Add throws on a duplicate type.
    void IBuffReceiver<PartBuffProvider, Part>.OnBuffAdded(BuffType buffType, float buffValue) {
        _buffs ??= new();
        _buffs.Add(buffType, buffValue);

        _events.Get(E_BUFF_ADDED)?.Invoke(buffType, buffValue);
    }
    void IBuffReceiver<PartBuffProvider, Part>.OnBuffUpdated(BuffType buffType, float buffValue) {
        _buffs![buffType] = buffValue;

        _events.Get(E_BUFF_UPDATED)?.Invoke(buffType, buffValue);
    }
    void IBuffReceiver<PartBuffProvider, Part>.OnBuffRemoved(BuffType buffType) {
        // The value is read before removal, so BuffRemoved handlers receive the last value.
        float buffValue = _buffs![buffType];
        _buffs.Remove(buffType);

        _events.Get(E_BUFF_REMOVED)?.Invoke(buffType, buffValue);
    }

    void IBuffReceiver<PartBuffProvider, Part>.OnBuffProviderAdded(BuffType buffType, PartBuffProvider provider) {
        _events.Get(E_BUFF_PROVIDER_ADDED)?.Invoke(buffType, provider);
    }
    void IBuffReceiver<PartBuffProvider, Part>.OnBuffProviderRemoved(BuffType buffType, PartBuffProvider provider) {
        _events.Get(E_BUFF_PROVIDER_REMOVED)?.Invoke(buffType, provider);
    }

#endregion
#region Interface implementations

    // Order matters: Destroying, Destroyed and the mode's OnPartDestroyed run before HealthChanged
    // and OnPartDamaged, so health handlers already see a destroyed part. The amount reported to
    // the mode is old minus new, negative for healing; example: 30 to 0 reports 30.
    void OnHealthChanged(int oldValue, int newValue) {
        var ship = Ship;
        if (newValue is 0 && ship is not null) {
            // Destroyed!
            _events.Get(E_DESTROYING)?.Invoke(this, EventArgs.Empty);

            _events.Get(E_DESTROYED)?.Invoke(this, EventArgs.Empty);

            ship.Sim?.Mode.OnPartDestroyed(ship, this);
        }

        _events.Get(E_HEALTH_CHANGED)?.Invoke(this, oldValue, newValue);

        ship?.Sim?.Mode.OnPartDamaged(ship, this, oldValue - newValue);
    }


    // Registers as a receiver for each buff type the rules accept. It then opens the component
    // queue before the component callbacks, so components added or removed meanwhile are applied
    // only after OnAttached has run for the existing ones.
    protected sealed override void OnAttaching(Ship ship) {
        if (Rules.ReceivableBuffs is not null) {
            foreach (var buffType in Rules.ReceivableBuffs) {
                ship.Parts.GetBuffManager(buffType).AddBuffReceiver(this);
            }
        }

        SetupComponentModificationQueue();

        foreach (var com in _components)
            ((IPartComponentMethods)com).OnPartAttaching(ship);
    }
    protected sealed override void OnAttached() {
        foreach (var com in _components)
            ((IPartComponentMethods)com).OnPartAttached();

        // Applies queued changes with the ship present, so queued additions go through
        // AddComponents and get the full attach pair.
        ProcessComponentModificationQueue();
    }

    protected sealed override void OnDetaching() {
        // The queue stays open through the detaching callbacks and is applied in OnDetached.
        SetupComponentModificationQueue();

        foreach (var com in _components)
            ((IPartComponentMethods)com).OnPartDetaching();
    }
    protected sealed override void OnDetached(Ship ship) {
        foreach (var com in _components)
            ((IPartComponentMethods)com).OnPartDetached(ship);

        // Queued changes are applied after the detached callbacks and before the buff receivers
        // are removed.
        ProcessComponentModificationQueue();

        if (Rules.ReceivableBuffs is not null) {
            foreach (var buffType in Rules.ReceivableBuffs) {
                ship.Parts.GetBuffManager(buffType).RemoveBuffReceiver(this);
            }
        }
    }

    // Doors still under construction do not count when checking for a door in a cell and
    // direction.
    protected override bool ShipHasDoorAt(IntVector2 cell, TravelDirection dir) => Ship!.Doors.HasDoorAt(cell, dir, static d => !d.IsUnderConstruction);

#endregion
#region Internal stuff

    // Lifecycle calls Part makes on each component: OnAddedToPart, then OnPartAttaching and
    // OnPartAttached while on a ship; on removal OnPartDetaching and OnPartDetached, then
    // OnRemovedFromPart.
    public interface IPartComponentMethods {
        void OnAddedToPart(Part part);
        void OnRemovedFromPart(Part part);
        void OnPartAttaching(Ship ship);
        void OnPartAttached();
        void OnPartDetaching();
        void OnPartDetached(Ship ship);
    }

    // Returned by SetupComponentModificationQueue so that a using block applies the queue on
    // Dispose, passing along the reader for saved component state.
    readonly struct ComponentModQueueProcessor : IDisposable {
        readonly Part _part;
        readonly GenericSerialReader? _reader;
        public ComponentModQueueProcessor(Part part, GenericSerialReader? reader) {
            _part = part;
            _reader = reader;
        }
        public void Dispose() => _part.ProcessComponentModificationQueue(_reader);
    }
    // Allocates a new queue and assigns it unconditionally; each call must be matched by exactly
    // one ProcessComponentModificationQueue.
    ComponentModQueueProcessor SetupComponentModificationQueue(GenericSerialReader? reader = null) {
        _componentModQueue = TempList<(PartComponent, bool)>.Alloc();
        return new(this, reader);
    }
    void ProcessComponentModificationQueue(GenericSerialReader? reader = null) {
        var queue = _componentModQueue;
        // The field is cleared first, so RemoveComponents and AddComponents below run directly
        // instead of queueing back into the same list.
        _componentModQueue = null;

        if (queue!.Count > 0) {
            using var toAttach = TempList<PartComponent>.Alloc();
            using var toDetach = TempList<PartComponent>.Alloc();

            // Queue -> toAttach/toDetach partition:
            for (int i = 0; i < queue.Count; i++) {
                var (com, attach) = queue[i];
                // An add and a remove of the same component cancel out. Example: the queue [add A,
                // remove A, add B] leaves toAttach [B] and toDetach empty, so A gets no callbacks
                // at all.
                if (attach) {
                    if (!toDetach.Remove(com))
                        toAttach.Add(com);
                } else {
                    if (!toAttach.Remove(com))
                        toDetach.Add(com);
                }
            }

            // Removals run before additions, so a component replaced by another with the same
            // rules ID frees its dictionary key first.
            if (toDetach.Count > 0)
                RemoveComponents(toDetach);
            if (toAttach.Count > 0)
                AddComponents(toAttach);

            // With a reader, each newly added component that has save state reads it from
            // Components/ plus its SerialID when present. A new queue defers any component changes
            // made while reading.
            if (reader is not null) {
                using (SetupComponentModificationQueue(reader)) {
                    foreach (var com in toAttach) {
                        if (com.HasSaveState) {
                            const string BasePath = "Components/";

                            var comPath = BasePath + com.Rules.SerialID;
                            if (reader.HasValueAt(comPath)) {
                                com.ReadFrom(reader.GetReaderAtPath(comPath));
                            }
                        }
                    }
                }
            }
        }

        // The queue is disposed on every path, including when it was empty.
        queue.Dispose();
    }
    // Starts a continuous salvage effect on the first salvage hit, or refreshes intensity,
    // position, direction and velocity on later hits, and stamps the renew time. A BeforeDraw
    // handler ends the effect once no hit has renewed it within
    // SalvageProgressMediaEffectsTimeout, or when the part is destroyed or leaves the simulation.
    void RenewSalvageProgressEffects() {
        if (Rules.SalvageProgressMediaEffects is null) {
            return;
        }

        var sim = Sim;
        if (s_salvageEffects.TryGetValue(this, out var state)) {
            // Intensity is salvage damage over max health; example: 25 of 100 gives 0.25.
            state.Effects.Parameters.Intensity = (float)SalvageDamage / Rules.MaxHealth;
            state.Effects.Location = WorldPhysicalCenter;
            state.Effects.Rotation = WorldDirection;
            state.Effects.Parameters.FrameOfReference = Ship!.Physics.Body.GetLinearVelocityFromWorldPoint(state.Effects.Location);
            state.Effects.Parameters.WorldVelocity = state.Effects.Parameters.FrameOfReference;
            state.LastRenewTime = sim!.LogicalTime;
        } else {
            var loc = WorldPhysicalCenter;
            var effects = MultiMediaEffectNode.Alloc(
                Rules.SalvageProgressMediaEffects,
                sim,
                loc,
                WorldDirection
            );
            effects.Parameters.FrameOfReference = Ship!.Physics.Body.GetLinearVelocityFromWorldPoint(loc);
            effects.Parameters.WorldVelocity = effects.Parameters.FrameOfReference;
            effects.Parameters.HitPart = this;
            effects.Parameters.HitShip = Ship;
            effects.Parameters.Intensity = (float)SalvageDamage / Rules.MaxHealth;
            effects.PlayContinuous();
            state = new(effects, sim.LogicalTime);
            s_salvageEffects.Add(this, state);
            // The handler captures sim and state, so it checks the same effect on every draw and
            // can unsubscribe itself.
            sim.BeforeDraw += OnBeforeDraw;
        }

        void OnBeforeDraw(object? sender, DrawEventArgs drawEventArgs) {
            // Once stopped, the entry is removed, so the next salvage hit allocates a fresh effect
            // with its own handler.
            if (sim!.LogicalTime > state.LastRenewTime + Rules.SalvageProgressMediaEffectsTimeout || !ExistsInSim(sim)) {
                // Stop emitting, but keep the sound/effects playing
                state.Effects.EndContinuous();
                s_salvageEffects.Remove(this);
                sim!.BeforeDraw -= OnBeforeDraw;
            }
        }
    }

    // A class rather than a value, so LastRenewTime can be updated in place through the weak table
    // entry.
    private class SalvageEffectsState {
        public readonly MultiMediaEffectNode Effects;
        public Time LastRenewTime;
        public SalvageEffectsState(MultiMediaEffectNode effects, Time time) {
            Effects = effects;
            LastRenewTime = time;
        }
    }

#endregion
}
