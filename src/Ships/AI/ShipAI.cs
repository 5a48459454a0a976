/*
 * Runs a ship's AI as four ordered lists of modules (strategy, tactics, targeting, comms) built
 * from ShipAIRules, and forwards the ship's lifecycle, save/load, integrity hashing and timed
 * updates to them. Modules added while a Ship is present are attached at once; otherwise
 * OnComponentAttached attaches them all later. Updates run at random intervals drawn from
 * Rules.UpdateInterval. Most loops walk a list from last to first and stop at the first module
 * that acts or answers, so later modules take priority over earlier ones. Saved module state is
 * keyed by type name and per-type count, so loading depends on the modules being in the same order
 * as when they were written.
 */
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.Missions;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.AI;

// An object describing the AI of a ship.
[ReflectiveSerialization(Explicit = true)]
internal class ShipAI : ShipComponent, ICloneable<ShipAI>, ICloneable, IDisposable
{
    /// <summary>
    /// Set once in the constructor; clones reuse the same rules object instead of copying it.
    /// </summary>
    public ShipAIRules Rules { get; }

    // The user-selected parameters for this AI.
    // If this is null, then we're using the default parameters.
    [Serialize(Optional = true, OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
    public AIParameters? Parameters { get; set; }

    // Modules
    [Serialize(Alias = "Origin", Optional = true)] private Vector2? _origin;
    public IReadOnlyList<AIStrategyModule> StrategyModules => _strategyModules;
    public IReadOnlyList<AITacticsModule> TacticsModules => _tacticsModules;
    public IReadOnlyList<AITargetingModule> TargetingModules => _targetingModules;
    public IReadOnlyList<AICommsModule> CommsModules => _commsModules;
    /// <summary>
    /// Lists keep insertion order, and that order decides priority: the last module added is asked
    /// first in the update and comms query loops.
    /// </summary>
    private readonly List<AIStrategyModule> _strategyModules = [];
    private readonly List<AITacticsModule> _tacticsModules = [];
    private readonly List<AITargetingModule> _targetingModules = [];
    private readonly List<AICommsModule> _commsModules = [];

    // The origin, or the point around which this AI does things.
    // If this hasn't been set, it references the ship's center of mass.
    public Vector2 Origin
    {
        // After the first FixedUpdate, _origin holds the center as it was on that tick, so from
        // then on this no longer follows the ship's center of mass.
        get => _origin ?? Ship.DetWorldCenter;
        set => _origin = value;
    }

    // The next time we should re-evaluate priorities.
    [Serialize(Alias = "NextUpdateTime", Optional = true)]
    private Time _nextUpdateTime = Time.MinValue;

    /// <summary>
    /// Builds one module per rules entry, in each list's order, passing the optional parameters to
    /// every factory. If Ship is not set yet, AddModule skips OnAttached and OnComponentAttached
    /// does it later.
    /// </summary>
    public ShipAI(ShipAIRules rules, AIParameters? parameters = null)
    {
        if (rules == null) throw new ArgumentNullException(nameof(rules));
        Rules = rules;
        Parameters = parameters;
        FixedUpdateBucket = -17;

        foreach (AIStrategyModuleRules strategyModuleRules in rules.StrategyModules)
            AddModule(strategyModuleRules.CreateModule(parameters));
        foreach (AITacticsModuleRules tacticsModuleRules in rules.TacticsModules)
            AddModule(tacticsModuleRules.CreateModule(parameters));
        foreach (AITargetingModuleRules targetingModuleRules in rules.TargetingModules)
            AddModule(targetingModuleRules.CreateModule(parameters));
        foreach (AICommsModuleRules commsModuleRules in rules.CommsModules)
            AddModule(commsModuleRules.CreateModule(parameters));
    }

    /// <summary>
    /// Clones the source's current modules rather than rebuilding them from Rules, so the copy's
    /// lists match the source even after modules were added or removed.
    /// </summary>
    private ShipAI(ShipAI copyFrom)
    {
        if (copyFrom == null) throw new ArgumentNullException(nameof(copyFrom));
        Rules = copyFrom.Rules;
        Parameters = copyFrom.Parameters;
        FixedUpdateBucket = -17;

        foreach (AIStrategyModule module in copyFrom._strategyModules)
            AddModule(module.Clone(Parameters));
        foreach (AITacticsModule module in copyFrom._tacticsModules)
            AddModule(module.Clone(Parameters));
        foreach (AITargetingModule module in copyFrom._targetingModules)
            AddModule(module.Clone(Parameters));
        foreach (AICommsModule module in copyFrom._commsModules)
            AddModule(module.Clone(Parameters));
    }

    /// <summary>
    /// Disposes every module but leaves them in the lists and does not call OnDetaching on them.
    /// </summary>
    public void Dispose()
    {
        foreach (AIStrategyModule module in _strategyModules)
            module.Dispose();
        foreach (AITacticsModule module in _tacticsModules)
            module.Dispose();
        foreach (AITargetingModule module in _targetingModules)
            module.Dispose();
        foreach (AICommsModule module in _commsModules)
            module.Dispose();
    }

    /// <summary>
    /// A missing origin hashes as (MinValue, MinValue) and missing parameters as 0, so the unset
    /// case still adds a fixed value to the hash. Modules are hashed in list order, so the same
    /// modules in a different order give a different hash.
    /// </summary>
    public void GetIntegrityHash(IntegrityHash iHash)
    {
        (_origin ?? new Vector2(float.MinValue, float.MinValue)).GetIntegrityHash(iHash);
        if (Parameters != null) Parameters.GetIntegrityHash(iHash);
        else 0.GetIntegrityHash(iHash);

        foreach (AIStrategyModule module in _strategyModules)
            module.GetIntegrityHash(iHash);
        foreach (AITacticsModule module in _tacticsModules)
            module.GetIntegrityHash(iHash);
        foreach (AITargetingModule module in _targetingModules)
            module.GetIntegrityHash(iHash);
        foreach (AICommsModule module in _commsModules)
            module.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Appends the module, which gives it the highest priority in the reverse-order loops. It is
    /// attached immediately only if this component already has a Ship.
    /// </summary>
    public void AddModule(AIStrategyModule module)
    {
        if (module == null) throw new ArgumentNullException(nameof(module));
        _strategyModules.Add(module);
        if (Ship != null) module.OnAttached(Ship);
    }

    public void AddModule(AITacticsModule module)
    {
        if (module == null) throw new ArgumentNullException(nameof(module));
        _tacticsModules.Add(module);
        if (Ship != null) module.OnAttached(Ship);
    }

    public void AddModule(AITargetingModule module)
    {
        if (module == null) throw new ArgumentNullException(nameof(module));
        _targetingModules.Add(module);
        if (Ship != null) module.OnAttached(Ship);
    }

    public void AddModule(AICommsModule module)
    {
        if (module == null) throw new ArgumentNullException(nameof(module));
        _commsModules.Add(module);
        if (Ship != null) module.OnAttached(Ship);
    }

    /// <summary>
    /// OnDetaching is called before removal whenever a Ship is set, even if the module was not in
    /// the list.
    /// </summary>
    public void RemoveModule(AIStrategyModule module)
    {
        if (module == null) throw new ArgumentNullException(nameof(module));
        if (Ship != null) module.OnDetaching(Ship);
        bool removed = _strategyModules.Remove(module);
    }

    public void RemoveModule(AITacticsModule module)
    {
        if (module == null) throw new ArgumentNullException(nameof(module));
        if (Ship != null) module.OnDetaching(Ship);
        bool removed = _tacticsModules.Remove(module);
    }

    public void RemoveModule(AITargetingModule module)
    {
        if (module == null) throw new ArgumentNullException(nameof(module));
        if (Ship != null) module.OnDetaching(Ship);
        bool removed = _targetingModules.Remove(module);
    }

    public void RemoveModule(AICommsModule module)
    {
        if (module == null) throw new ArgumentNullException(nameof(module));
        if (Ship != null) module.OnDetaching(Ship);
        bool removed = _commsModules.Remove(module);
    }

    /// <summary>
    /// Apart from the null check, the caller plays no part in the result. Only the ship's
    /// IsSignificant flag decides it.
    /// </summary>
    public bool CanBeCalledBy(Ship caller)
    {
        if (caller == null) throw new ArgumentNullException(nameof(caller));
        return Ship.IsSignificant;
    }

    /// <summary>
    /// Asks comms modules from last to first and returns the first non-null answer; false if none
    /// gives one. Example: list [A, B], B answers null and A answers true, so the result is true.
    /// </summary>
    public bool WillAnswerCallFrom(Ship caller)
    {
        if (caller == null) throw new ArgumentNullException(nameof(caller));
        for (int i = _commsModules.Count - 1; i >= 0; i--)
            if (_commsModules[i].WillAnswerCall(caller, Ship) is { } val)
                return val;
        return false;
    }

    public bool WillTradeWith(Ship caller)
    {
        if (caller == null) throw new ArgumentNullException(nameof(caller));
        for (int i = _commsModules.Count - 1; i >= 0; i--)
            if (_commsModules[i].WillTrade(caller, Ship) is { } val)
                return val;
        return false;
    }

    public bool WillHelpWithConstruction(Ship caller)
    {
        if (caller == null) throw new ArgumentNullException(nameof(caller));
        for (int i = _commsModules.Count - 1; i >= 0; i--)
            if (_commsModules[i].WillHelpWithConstruction(caller, Ship) is { } val)
                return val;
        return false;
    }

    public bool WillAllowO2Refill(CrewSoul crew)
    {
        if (crew == null) throw new ArgumentNullException(nameof(crew));
        for (int i = _commsModules.Count - 1; i >= 0; i--)
            if (_commsModules[i].WillAllowO2Refill(Ship, crew) is { } val)
                return val;
        return false;
    }

    /// <summary>
    /// Same last-to-first, first-non-null rule as WillAnswerCallFrom, and false when no module
    /// answers.
    /// </summary>
    public bool WillProvideCrew(Ship caller)
    {
        for (int i = _commsModules.Count - 1; i >= 0; i--)
            if (_commsModules[i].WillProvideCrew(caller, Ship) is { } val)
                return val;
        return false;
    }

    public bool WillProvideMissions(Ship caller)
    {
        for (int i = _commsModules.Count - 1; i >= 0; i--)
            if (_commsModules[i].WillProvideMissions(caller, Ship) is { } val)
                return val;
        return false;
    }

    public bool WillProvideTechs(Ship caller)
    {
        for (int i = _commsModules.Count - 1; i >= 0; i--)
            if (_commsModules[i].WillProvideTechs(caller, Ship) is { } val)
                return val;
        return false;
    }

    /// <summary>
    /// Picks the last module whose answer is exactly true; null and false both move on to earlier
    /// modules. This differs from WillProvideMissions: if B says false and A says true, that
    /// returns false while this returns A's list. With no true answer it returns null.
    /// </summary>
    public MissionList GetProvidedMissions(Ship caller)
    {
        for (int i = _commsModules.Count - 1; i >= 0; i--)
            if (_commsModules[i].WillProvideMissions(caller, Ship) == true)
        {
            MissionList? missions = _commsModules[i].GetProvidedMissions(caller, Ship);
            if (missions == null) throw new Exception("Comms module said it provided missions but did not actually return a mission list.");
            return missions;
        }
        return null!;
    }

    /// <summary>
    /// Chooses the module the same way as GetProvidedMissions, but throws when no module answers
    /// true instead of returning null.
    /// </summary>
    public MissionList GetPendingMissionRewards(Ship caller)
    {
        for (int i = _commsModules.Count - 1; i >= 0; i--)
            if (_commsModules[i].WillProvideMissions(caller, Ship) == true)
        {
            MissionList? rewards = _commsModules[i].GetPendingMissionRewards(caller, Ship);
            if (rewards == null) throw new Exception("Comms module said it provided missions but did not actually return a pending mission rewards list.");
            return rewards;
        }
        throw new InvalidOperationException("GetPendingMissionRewards() was called but no modules actually provide any missions.");
    }

    /// <summary>
    /// Reads this object's own serialized fields first, then the state of modules that already
    /// exist from the constructor; it creates no modules. A module whose key is absent keeps its
    /// constructed state.
    /// </summary>
    public void ReadFrom(GenericSerialReader reader)
    {
        if (reader == null) throw new ArgumentNullException(nameof(reader));
        reader.ReflectiveRead(this, optional: false);
        // A single counter per type is shared across all four lists. Example: strategy modules of
        // types A, A and B get the keys "A_0", "A_1" and "B_0"; a later module of type A in
        // another list would get "A_2".
        var typeIndices = new Dictionary<Type, int>();

        foreach (AIStrategyModule module in _strategyModules)
        {
            Type type = module.GetType();
            typeIndices.TryGetValue(type, out int index);
            string name = type.Name + "_" + index;
            if (reader.HasValueAt(name)) module.ReadFrom(reader.GetReaderAtPath(name));
            typeIndices[type] = index + 1;
        }

        foreach (AITacticsModule module in _tacticsModules)
        {
            Type type = module.GetType();
            typeIndices.TryGetValue(type, out int index);
            string name = type.Name + "_" + index;
            if (reader.HasValueAt(name)) module.ReadFrom(reader.GetReaderAtPath(name));
            typeIndices[type] = index + 1;
        }

        foreach (AITargetingModule module in _targetingModules)
        {
            Type type = module.GetType();
            typeIndices.TryGetValue(type, out int index);
            string name = type.Name + "_" + index;
            if (reader.HasValueAt(name)) module.ReadFrom(reader.GetReaderAtPath(name));
            typeIndices[type] = index + 1;
        }

        foreach (AICommsModule module in _commsModules)
        {
            Type type = module.GetType();
            typeIndices.TryGetValue(type, out int index);
            string name = type.Name + "_" + index;
            if (reader.HasValueAt(name)) module.ReadFrom(reader.GetReaderAtPath(name));
            typeIndices[type] = index + 1;
        }
    }

    /// <summary>
    /// Writes every module unconditionally, using the same per-type key scheme and list order that
    /// ReadFrom expects.
    /// </summary>
    public void WriteTo(GenericSerialWriter writer)
    {
        if (writer == null) throw new ArgumentNullException(nameof(writer));
        writer.ReflectiveWrite(this);
        var typeIndices = new Dictionary<Type, int>();

        foreach (AIStrategyModule module in _strategyModules)
        {
            Type type = module.GetType();
            typeIndices.TryGetValue(type, out int index);
            string name = type.Name + "_" + index;
            module.WriteTo(writer.GetWriterAtPath(name));
            typeIndices[type] = index + 1;
        }

        foreach (AITacticsModule module in _tacticsModules)
        {
            Type type = module.GetType();
            typeIndices.TryGetValue(type, out int index);
            string name = type.Name + "_" + index;
            module.WriteTo(writer.GetWriterAtPath(name));
            typeIndices[type] = index + 1;
        }

        foreach (AITargetingModule module in _targetingModules)
        {
            Type type = module.GetType();
            typeIndices.TryGetValue(type, out int index);
            string name = type.Name + "_" + index;
            module.WriteTo(writer.GetWriterAtPath(name));
            typeIndices[type] = index + 1;
        }

        foreach (AICommsModule module in _commsModules)
        {
            Type type = module.GetType();
            typeIndices.TryGetValue(type, out int index);
            string name = type.Name + "_" + index;
            module.WriteTo(writer.GetWriterAtPath(name));
            typeIndices[type] = index + 1;
        }
    }

    /// <summary>
    /// Notifies modules in category order: strategy, tactics, targeting, then comms.
    /// </summary>
    public void OnEnteringStasis()
    {
        foreach (AIStrategyModule module in _strategyModules)
            module.OnEnteringStasis(Ship);
        foreach (AITacticsModule module in _tacticsModules)
            module.OnEnteringStasis(Ship);
        foreach (AITargetingModule module in _targetingModules)
            module.OnEnteringStasis(Ship);
        foreach (AICommsModule module in _commsModules)
            module.OnEnteringStasis(Ship);
    }

    public ShipAI Clone()
    {
        return new ShipAI(this);
    }

    object ICloneable.Clone() => Clone();

    /// <summary>
    /// Attaches all modules held so far. Together with the Ship check in AddModule, this means each
    /// module gets OnAttached whether it was added before or after the component was attached.
    /// </summary>
    protected sealed override void OnComponentAttached(SceneNode node)
    {
        foreach (AIStrategyModule module in _strategyModules)
            module.OnAttached(Ship);
        foreach (AITacticsModule module in _tacticsModules)
            module.OnAttached(Ship);
        foreach (AITargetingModule module in _targetingModules)
            module.OnAttached(Ship);
        foreach (AICommsModule module in _commsModules)
            module.OnAttached(Ship);
    }

    /// <summary>
    /// Detaches modules in the same category order that OnComponentAttached uses.
    /// </summary>
    protected sealed override void OnComponentDetaching(SceneNode node)
    {
        foreach (AIStrategyModule module in _strategyModules)
            module.OnDetaching(Ship);
        foreach (AITacticsModule module in _tacticsModules)
            module.OnDetaching(Ship);
        foreach (AITargetingModule module in _targetingModules)
            module.OnDetaching(Ship);
        foreach (AICommsModule module in _commsModules)
            module.OnDetaching(Ship);
    }

    /// <summary>
    /// Runs on every fixed tick but does real work only when the scheduled time has come. Strategy,
    /// tactics and targeting run only while the ship can execute commands; comms always run.
    /// </summary>
    protected sealed override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        // Fixes the origin on the first tick. Because this happens before the time check, the
        // origin is set even on ticks that return early.
        if (_origin == null) _origin = Ship.DetWorldCenter;

        // _nextUpdateTime starts at Time.MinValue, so the first pass happens on the first tick. An
        // early return here leaves the schedule unchanged.
        if (Sim.LogicalTime < _nextUpdateTime) return;

        if (Ship.Commands.CanExecuteCommands)
        {
            // Update strategy modules
            for (int i = _strategyModules.Count - 1; i >= 0; i--)
            {
                // The first module, counting from the end, that returns true ends the strategy
                // pass; earlier modules do not run that cycle.
                if (_strategyModules[i].Update(Ship, this))
                    break;
            }

            // Update attack
            if (Ship.Commands.CurConfirmedCommand is AttackCommand attackCommand && attackCommand.IsValid())
            {
                // Angle and radius/rotation are two separate passes, each stopping at its own
                // first true, so the two can be settled by different tactics modules.
                for (int i = _tacticsModules.Count - 1; i >= 0; i--)
                {
                    if (_tacticsModules[i].UpdateAttackAngle(attackCommand, this))
                        break;
                }
                for (int i = _tacticsModules.Count - 1; i >= 0; i--)
                {
                    if (_tacticsModules[i].UpdateAttackRadiusAndRotation(attackCommand, this))
                        break;
                }
            }

            // Update target weapons
            using (TempList<Weapon> weapons = TempList<Weapon>.Alloc(Ship.Weapons.GetShipWideTargetableWeapons(true)))
            {
                // All targeting modules share one temporary weapon list, and the loop also stops
                // once that list is empty. If a module removes weapons from it, earlier-indexed
                // modules get only what remains.
                for (int i = _targetingModules.Count - 1; (i >= 0) && (weapons.Count > 0); i--)
                {
                    _targetingModules[i].TargetWeapons(Ship, this, weapons);
                }
            }
        }

        // Update comms modules. Multiple comms modules of different types can be active at once.
        for (int i = 0; i < _commsModules.Count; i++)
        {
            // Runs in forward order and never stops early, so every comms module updates on every
            // pass, even when the ship cannot execute commands.
            _commsModules[i].Update(Ship, this);
        }

        // Schedules the next pass at a random delay within UpdateInterval, drawn from the ship's
        // own random source. Example: with an interval of 1 to 2 seconds and a logical time of 10
        // s, the next pass falls between 11 and 12 s.
        _nextUpdateTime = Sim.LogicalTime + Ship.Rand.Time(Rules.UpdateInterval);
    }
}
