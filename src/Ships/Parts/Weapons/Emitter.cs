/*
 * Base for ship-part weapon emitters: it listens to a trigger component named in its rules, then
 * either fires at once or counts down a fire delay, and it checks resource storages before firing.
 * When the trigger event arrives and the rules give a zero or negative delay, Fire runs directly.
 * A positive delay stores the remaining time and registers the emitter with the ship's weapon
 * manager, which calls DoDelayedFire; each call subtracts one fixed-update interval until the shot
 * fires and no burst remains. Linked components are resolved when the emitter is added to a part
 * and released on removal, and the sealed hooks then call OnAddedToPart4 and the other overridable
 * hooks for subclasses. The pending delay and burst counters are serialized, so a restored emitter
 * registers again when it becomes operational.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
abstract partial class Emitter : OperationalChainablePartComponent, IEmitter, IPartComponentTrigger, WeaponManager.IEmitterMembers
{
    /// <summary>
    /// Members of the ship's weapon manager that the emitter reaches by casting Ship.Weapons. Add
    /// and Remove enclose the period in which the emitter has a pending delay or burst.
    /// </summary>
    public interface IWeaponManagerMembers
    {
        void AddFireDelayedEmitter(Emitter emitter);
        void RemoveFireDelayedEmitter(Emitter emitter);
        void OnEmitterFired(Emitter emitter);
    }

    public event EventHandler<EventArgs>? Triggered;

    private IPartComponentTrigger? _fireTrigger;
    public EmitterRules Rules { get; }
    private Weapon? _getTargetFrom;
    /// <summary>
    /// Holds one storage for each entry of Rules.ResourceUsage, at the same index. It is filled in
    /// OnAddedToPart3 and cleared on removal, so the entries are set only while the emitter is on a
    /// part.
    /// </summary>
    private readonly IResourceStorage?[] _resourceStorages;
    private IPartComponentTime? _dynamicDelayPredictor;
    private IPartComponentValue? _resourceScaleFactor;
    [Serialize(Optional = true)]
    private Time? _fireDelayRemaining;
    [Serialize(Optional = true)]
    private int _burstRemaining;
    [Serialize(Optional = true)]
    private int _totalBurst;
    public override bool HasSaveState => true;

    protected Emitter(EmitterRules rules) : base(rules)
    {
        Rules = rules;
        _resourceStorages = new IResourceStorage[rules.ResourceUsage.Count];
    }

    public override void GetIntegrityHash(IntegrityHash iHash)
    {
        if (!_fireDelayRemaining.HasValue)
        {
            return;
        }
        _fireDelayRemaining.Value.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Checks each resource entry in order and returns false at the first storage that cannot cover
    /// its cost. When usedResources is given, per-storage amounts accumulate across calls, so
    /// several emitters sharing a storage are tested against their combined demand. Entries for
    /// earlier storages are already updated when a later one fails.
    /// </summary>
    public bool HasResources(bool useAnticipated, IDictionary<IResourceStorage, int>? usedResources = null)
    {
        float usageScale = GetResourceUsageFactor();
        for (int i = 0; i < _resourceStorages.Length; i++)
        {
            IResourceStorage? resourceStorage = _resourceStorages[i];
            int availableAmt = useAnticipated
                ? resourceStorage.AnticipatedResources
                : resourceStorage.ResourcesReadyToUse;

            int alreadyUsed = 0;
            if (usedResources != null && usedResources.TryGetValue(resourceStorage, out alreadyUsed))
            {
                availableAmt -= alreadyUsed;
            }

            // A set MinResourcesUsed replaces the scaled amount outright and is not multiplied by
            // usageScale. Otherwise the cost is rounded up: ResourcesUsed 2 with scale 1.5 gives
            // ceil(3.0) = 3. With 5 available and 3 already recorded for that storage, 2 < 3 and
            // the check fails.
            int resourcesUsed = Rules.ResourceUsage[i].MinResourcesUsed?.GetValue(Part)
                ?? (int)Mathx.Ceiling(Rules.ResourceUsage[i].ResourcesUsed.GetValue(Part) * usageScale);
            if (availableAmt < resourcesUsed)
            {
                return false;
            }

            if (usedResources != null)
            {
                usedResources[resourceStorage] = alreadyUsed + resourcesUsed;
            }
        }

        return true;
    }

    public Vector2 GetWorldSpawnLoc()
    {
        return DetWorldLocation;
    }

    public Direction GetWorldSpawnDir()
    {
        return DetWorldDirection;
    }

    Vector2 IEmitter.GetLocalSpawnLoc()
    {
        return ShipLocation;
    }

    Direction IEmitter.GetLocalSpawnDir()
    {
        return ShipDirection;
    }

    /// <summary>
    /// Adds the predictor's time only when a predictor component is configured. The trigger path
    /// counts down Rules.FireDelay alone, so this total is what outside callers see.
    /// </summary>
    public virtual Time GetFireDelay()
    {
        return Rules.FireDelay.GetValue(Part) + (_dynamicDelayPredictor?.Time ?? Time.Zero);
    }

    public float GetStandardRange()
    {
        return Rules.GetRange(Part?.Buffs);
    }

    public float GetStandardIdealRange(float targetRadius)
    {
        return Rules.GetIdealRange(targetRadius, Part?.Buffs);
    }

    public virtual float GetCurrentRange()
    {
        return GetStandardRange();
    }

    public virtual float GetCurrentIdealRange(float targetRadius)
    {
        return GetStandardIdealRange(targetRadius);
    }

    public virtual float? GetEmittedRadius()
    {
        return null;
    }

    public abstract bool TryGetAimLocation(ITarget target, bool considerDelay, out Vector2 aimLoc);

    public override void DoExpandedDebugGui(QuickGui gui)
    {
        base.DoExpandedDebugGui(gui);

        PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_resourceScaleFactor, "ResourceScaleFactor");
        for (int i = 0; i < _resourceStorages.Length; i++)
        {
            PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_resourceStorages[i], $"#{i}");
        }
    }

    /// <summary>
    /// Resolves every component named in the rules from the part before calling OnAddedToPart4, so
    /// subclass hooks can rely on them. The trigger subscription made here is paired with the
    /// unsubscribe in OnRemovedFromPart3.
    /// </summary>
    protected sealed override void OnAddedToPart3(Part part)
    {
        if (Rules.FireTrigger is { } fireTrigger)
        {
            _fireTrigger = part.GetComponent<IPartComponentTrigger>(fireTrigger);
            _fireTrigger.Triggered += OnFireTriggered;
        }
        if (Rules.GetTargetFrom is { } getTargetFrom)
        {
            _getTargetFrom = part.GetComponent<Weapon>(getTargetFrom);
        }
        for (int i = 0; i < _resourceStorages.Length; i++)
        {
            _resourceStorages[i] = part.GetComponent<IResourceStorage>(Rules.ResourceUsage[i].ResourceStorage);
        }
        if (Rules.DynamicDelayPredictor is { } dynamicDelayPredictor)
        {
            _dynamicDelayPredictor = part.GetComponent<IPartComponentTime>(dynamicDelayPredictor);
        }
        if (Rules.ResourceScaleFactor is { } resourceScaleFactor)
        {
            _resourceScaleFactor = part.GetComponent<IPartComponentValue>(resourceScaleFactor);
        }

        OnAddedToPart4(part);
    }

    protected virtual void OnAddedToPart4(Part part)
    {
    }

    /// <summary>
    /// Unsubscribes and drops every resolved reference, so a removed emitter keeps no links into
    /// its old part.
    /// </summary>
    protected sealed override void OnRemovedFromPart3(Part part)
    {
        if (_fireTrigger != null)
        {
            _fireTrigger.Triggered -= OnFireTriggered;
            _fireTrigger = null;
        }
        _getTargetFrom = null;
        for (int i = 0; i < _resourceStorages.Length; i++)
        {
            _resourceStorages[i] = null!;
        }
        _dynamicDelayPredictor = null;
        _resourceScaleFactor = null;

        OnRemovedFromPart4(part);
    }

    protected virtual void OnRemovedFromPart4(Part part)
    {
    }

    protected sealed override void OnOperational()
    {
        // A delay that was restored from save state, or left pending, needs the manager to resume
        // calling DoDelayedFire.
        if (_fireDelayRemaining is not null)
        {
            ((IWeaponManagerMembers)Ship.Weapons).AddFireDelayedEmitter(this);
        }
        OnOperational2();
    }

    protected virtual void OnOperational2()
    {
    }

    protected sealed override void OnNonOperational()
    {
        // Stopping cancels any burst and pending shot outright rather than pausing them.
        _burstRemaining = 0;
        if (_fireDelayRemaining is not null)
        {
            _fireDelayRemaining = null;
            ((IWeaponManagerMembers)Ship.Weapons).RemoveFireDelayedEmitter(this);
        }
        OnNonOperational2();
    }

    protected virtual void OnNonOperational2()
    {
    }

    private void OnFireTriggered(object? sender, EventArgs e)
    {
        if (!IsOperational || _burstRemaining > 0)
        {
            return;
        }

        Time fireDelayRes = Rules.FireDelay.GetValue(Part);
        // With no delay, Fire runs immediately. Only if Fire leaves burst shots remaining does the
        // emitter register, so that the remaining shots are fired through DoDelayedFire.
        if (fireDelayRes <= (Time)0f)
        {
            _burstRemaining = 0;
            Fire();

            if (_burstRemaining > 0)
            {
                ((IWeaponManagerMembers)Ship.Weapons).AddFireDelayedEmitter(this);
            }
        }
        else if (!_fireDelayRemaining.HasValue)
        {
            // A positive delay starts a countdown only when none is pending. A trigger that
            // arrives during an existing countdown neither restarts nor extends it.
            _fireDelayRemaining = fireDelayRes;
            _burstRemaining = 0;
            ((IWeaponManagerMembers)Ship.Weapons).AddFireDelayedEmitter(this);
        }
    }

    void WeaponManager.IEmitterMembers.DoDelayedFire()
    {
        // For example, a delay of 1 with an interval of 0.25 reaches zero and fires on the fourth
        // call.
        _fireDelayRemaining = _fireDelayRemaining!.Value - Sim.FixedUpdater.Interval;
        if (_fireDelayRemaining.Value <= (Time)0)
        {
            Fire();
            // While burst shots remain, the delay stays set so the manager keeps calling. Removal
            // is skipped when the emitter is not operational, because OnNonOperational does the
            // removal itself when it clears a pending delay.
            if (_burstRemaining <= 0)
            {
                _fireDelayRemaining = null;
                if (IsOperational)
                {
                    ((IWeaponManagerMembers)Ship.Weapons).RemoveFireDelayedEmitter(this);
                }
            }
        }
    }

    protected abstract void Emit(float burstProgress);

    /// <summary>
    /// Targets come from the weapon named by GetTargetFrom. With none configured, these helpers
    /// return null, and HasPermissionToFire returns false.
    /// </summary>
    protected ITarget? GetFireTarget()
    {
        return _getTargetFrom?.GetFireTarget(checkRange: true, false, true);
    }

    protected Ship? GetShipTarget()
    {
        return _getTargetFrom?.GetShipTarget(checkRange: true, false);
    }

    protected bool HasPermissionToFire()
    {
        return _getTargetFrom?.HasPermissionToFire() ?? false;
    }

    protected virtual float GetResourceUsageFactor()
    {
        // Returns 1 when no scale component is configured, which leaves resource costs unscaled.
        return _resourceScaleFactor?.Value ?? 1f;
    }
}
