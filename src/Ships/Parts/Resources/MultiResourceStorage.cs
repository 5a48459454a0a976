/*
 * Combines several child resource storages of the same part into one storage that reports their
 * summed Resources, MaxResources, anticipated and ready amounts. Child storages come from the
 * rule's ID list when the component is added to a part, plus any storages proxied in through buffs
 * while the part is attached. Both kinds sit in one list, whose order drives the ordered modes.
 * AddResources splits a change into per-child deltas according to AddMode or RemoveMode, applies
 * them while child events are held back, and then raises one ResourcesChanged. Summed values are
 * cached and cleared whenever a child reports a change or the child list changes.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "MultiResourceStorage")]
[ReflectivePortableHashing(Explicit = true)]
internal class MultiResourceStorageRules : BaseResourceStorageRules
{
    /// <summary>
    /// IDs of components on the same part, each resolved as an IResourceStorage in OnAddedToPart2.
    /// List order sets the starting order used by InOrder and InReverseOrder. Null means only
    /// buff-proxied storages take part.
    /// </summary>
    [Serialize(Optional = true), PortableHash] public Data.ID<PartComponentRules>[] ResourceStorages;
    /// <summary>
    /// When set, storages supplied through buffs join and leave the child list while the part is
    /// attached.
    /// </summary>
    [Serialize(Optional = true), PortableHash] public BuffMultiProxyRules ViaBuffs;
    /// <summary>
    /// Chooses how CalculateAddResourceDeltas splits a positive amount. It also splits anticipated
    /// incoming resources in GetAnticipatedResourcesFor.
    /// </summary>
    [Serialize(Optional = true), PortableHash] public MultiResourceStorageMode AddMode;
    /// <summary>
    /// Chooses how CalculateSubtractResourceDeltas splits a removal. It defaults to draining the
    /// last child first.
    /// </summary>
    [Serialize(Optional = true), PortableHash] public MultiResourceStorageMode RemoveMode = MultiResourceStorageMode.InReverseOrder;
    /// <summary>
    /// When true, a successful add moves the first child to the end of the list, so the ordered
    /// modes start at a different storage next time.
    /// </summary>
    [Serialize(Optional = true), PortableHash] public bool CycleStorageOnAdd;
    [Serialize(Optional = true), PortableHash] public bool CycleStorageOnRemove;

    public override PartComponent CreateComponent()
    {
        return new MultiResourceStorage(this);
    }
}

internal class MultiResourceStorage : BaseResourceStorage
{
    /// <summary>
    /// Children in priority order. CycleStorages rotates this list, and the buff handlers append
    /// and remove entries.
    /// </summary>
    readonly List<IResourceStorage> _storages = new List<IResourceStorage>();
    readonly BuffMultiProxyHandler<IResourceStorage> _viaBuffs;
    /// <summary>
    /// Per-child share of the last anticipated total, keyed by child. It is also the lock object in
    /// GetAnticipatedResourcesFor.
    /// </summary>
    readonly Dictionary<IResourceStorage, int> _cachedAnticipatedResourceDeltas = new Dictionary<IResourceStorage, int>();
    /// <summary>
    /// Lazily computed sums, where null means stale. The child event handlers and buff handlers
    /// reset them.
    /// </summary>
    int? _cachedResources;
    int? _cachedMaxResources;
    /// <summary>
    /// Anticipated total that _cachedAnticipatedResourceDeltas was computed for. A different total
    /// causes a recomputation.
    /// </summary>
    int? _cachedTotalAnticipatedResources;

    /// <summary>
    /// Set while deltas are applied to children. Each child's ResourcesChanged then only clears
    /// caches instead of raising this storage's event once per child.
    /// </summary>
    bool _suppressResourcesChanged;


    public override event EventHandler<EventArgs> MaxResourcesChanged;


    public MultiResourceStorageRules Rules { get; }

    /// <summary>
    /// Sum of child Resources, computed on the first read after the cache is invalidated.
    /// </summary>
    public override int Resources
    {
        get
        {
            if(!_cachedResources.HasValue)
            {
                var resources = 0;
                for(var i = 0; i < _storages.Count; i++)
                {
                    resources += _storages[i].Resources;
                }

                _cachedResources = resources;
            }

            return _cachedResources.Value;
        }
        // The target is turned into a signed delta. For example, holding 30 and setting 20 calls
        // AddResources(-10), which goes through the remove mode.
        set { AddResources(value - Resources); }
    }

    /// <summary>
    /// Sum of child MaxResources, cached until a child reports a max change or the child list
    /// changes.
    /// </summary>
    public override int MaxResources
    {
        get
        {
            if(!_cachedMaxResources.HasValue)
            {
                var resources = 0;
                for(var i = 0; i < _storages.Count; i++)
                {
                    resources += _storages[i].MaxResources;
                }

                _cachedMaxResources = resources;
            }

            return _cachedMaxResources.Value;
        }
    }

    /// <summary>
    /// This sum, and ResourcesReadyToUse below, are recomputed from the children on every read and
    /// never cached.
    /// </summary>
    public override int AnticipatedResources
    {
        get
        {
            var resources = 0;
            for(var i = 0; i < _storages.Count; i++)
            {
                resources += _storages[i].AnticipatedResources;
            }

            return resources;
        }
    }


    public override int ResourcesReadyToUse
    {
        get
        {
            var resources = 0;
            for(var i = 0; i < _storages.Count; i++)
            {
                resources += _storages[i].ResourcesReadyToUse;
            }

            return resources;
        }
    }


    /// <summary>
    /// The buff proxy handler exists only when ViaBuffs is set. Otherwise _viaBuffs stays null, and
    /// every use of it is null-guarded.
    /// </summary>
    public MultiResourceStorage(MultiResourceStorageRules rules) : base(rules)
    {
        Rules = rules;
        if(Rules.ViaBuffs != null)
        {
            _viaBuffs = new BuffMultiProxyHandler<IResourceStorage>(Rules.ViaBuffs, OnViaBuffStorageAdded, OnViaBuffStorageRemoved);
        }
    }


    /// <summary>
    /// A positive amount takes the add path, and a negative one takes the subtract path with its
    /// sign flipped. Zero does nothing and raises no event.
    /// </summary>
    public override void AddResources(int amount)
    {
        if(amount > 0)
        {
            DoAddResources(amount);
        }
        else if(amount < 0)
        {
            DoSubtractResources(-amount);
        }
    }

    /// <summary>
    /// Tells a child how much of the incoming resources it should expect. The total is summed from
    /// this storage's own anticipated sources, each asked about this storage. That total is then
    /// split across children with the same add-mode calculation as a real add. The split is cached
    /// and recomputed only when the total differs from the cached one. A storage that is not a
    /// child, or that gets no share, yields 0.
    /// </summary>
    public override int GetAnticipatedResourcesFor(IResourceStorage storage)
    {
        var sources = GetAnticipatedResourceSources();
        // With no sources, or an empty list, nothing is anticipated for any child.
        if(sources == null || sources.Count == 0) { return 0; }

        var anticipated = 0;
        for(var i = 0; i < sources.Count; i++)
        {
            anticipated += sources[i].GetAnticipatedResourcesFor(this);
        }

        // Clearing and refilling happen under the lock, so concurrent callers never read a
        // half-built dictionary.
        lock(_cachedAnticipatedResourceDeltas)
        {
            if(anticipated != _cachedTotalAnticipatedResources)
            {
                _cachedAnticipatedResourceDeltas.Clear();
                CalculateAddResourceDeltas(anticipated, _cachedAnticipatedResourceDeltas);
                _cachedTotalAnticipatedResources = anticipated;
            }

            _cachedAnticipatedResourceDeltas.TryGetValue(storage, out int delta);
            return delta;
        }
    }

    /// <summary>
    /// Adds each child and each buff-proxied component as an expandable debug section. Every entry
    /// is cast to PartComponent, so a storage of another type would throw here.
    /// </summary>
    public override void DoExpandedDebugGui(QuickGui gui)
    {
        base.DoExpandedDebugGui(gui);
        for(var i = 0; i < _storages.Count; i++)
        {
            PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_storages[i], $"#{i}");
        }

        if(_viaBuffs != null)
        {
            for(var i = 0; i < _viaBuffs.ProxiedComponents.Count; i++)
            {
                PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_viaBuffs.ProxiedComponents[i], "via buff");
            }
        }
    }


    /// <summary>
    /// Each listed ID is resolved to a storage on this part. The storage is subscribed to, told to
    /// treat this component as an anticipated source, and appended in rule order. The two calls
    /// with null arguments afterwards reset all caches and raise both change events for the new
    /// totals.
    /// </summary>
    protected sealed override void OnAddedToPart2(Part part)
    {
        if(Rules.ResourceStorages != null)
        {
            for(var i = 0; i < Rules.ResourceStorages.Length; i++)
            {
                var storage = part.GetComponent<IResourceStorage>(Rules.ResourceStorages[i]);
                storage.ResourcesChanged += OnStorageResourcesChanged;
                storage.MaxResourcesChanged += OnStorageMaxResourcesChanged;
                storage.AddAnticipatedResourceSource(this);
                _storages.Add(storage);
            }
        }

        OnStorageResourcesChanged(null, null);
        OnStorageMaxResourcesChanged(null, null);
    }

    /// <summary>
    /// Buff proxies are released first. Then every child still in the list, including buff-added
    /// ones, is unsubscribed and dropped.
    /// </summary>
    protected sealed override void OnRemovedFromPart2(Part part)
    {
        _viaBuffs?.OnPartDetaching(part);
        for(var i = 0; i < _storages.Count; i++)
        {
            var storage = _storages[i];
            storage.ResourcesChanged -= OnStorageResourcesChanged;
            storage.MaxResourcesChanged -= OnStorageMaxResourcesChanged;
            storage.RemoveAnticipatedResourceSource(this);
        }

        _storages.Clear();
    }

    /// <summary>
    /// Buff-proxied storages follow the attachment state of the part, not only its membership of
    /// components.
    /// </summary>
    protected sealed override void OnPartAttached2()
    {
        _viaBuffs?.OnPartAttached(Part);
    }

    protected sealed override void OnPartDetaching2()
    {
        _viaBuffs?.OnPartDetaching(Part);
    }


    /// <summary>
    /// All deltas are planned first and then applied in one pass. Any amount that no child can take
    /// is returned by the planner and never applied.
    /// </summary>
    void DoAddResources(int total)
    {
        using var resourceDeltas = TempDictionary<IResourceStorage, int>.Alloc();


        total = CalculateAddResourceDeltas(total, resourceDeltas);

        if(resourceDeltas.Count > 0)
        {
            _suppressResourcesChanged = true;
            foreach(var delta in resourceDeltas)
            {
                delta.Key.AddResources(delta.Value);
            }

            _suppressResourcesChanged = false;
            // One event covers the whole add. It is raised after the flag is reset, so later child
            // changes are reported normally.
            OnResourcesChanged();

            // The list rotates only when something was actually added.
            if(Rules.CycleStorageOnAdd)
            {
                CycleStorages();
            }
        }
    }

    /// <summary>
    /// Fills resourceDeltas with the amount each child should receive, adding to any entries
    /// already there. It returns what is left of total once the visited children are full. For
    /// example, InOrder with rooms of 5 and 10 and a total of 12 plans 5, then 7, and returns 0. An
    /// unknown mode throws.
    /// </summary>
    int CalculateAddResourceDeltas(int total, Dictionary<IResourceStorage, int> resourceDeltas)
    {
        // Records a share for a child on top of any share it already has, and lowers the captured
        // total.
        void _AddResources(IResourceStorage storage, int resources)
        {
            resourceDeltas.TryGetValue(storage, out int storageDelta);
            storageDelta += resources;
            resourceDeltas[storage] = storageDelta;
            total -= resources;
        }

        switch(Rules.AddMode)
        {
            case MultiResourceStorageMode.InOrder:
                // Greedy fill: each child takes as much as its remaining capacity allows before
                // the next one is tried. The loop stops once total reaches 0.
                for(var i = 0; i < _storages.Count && total > 0; i++)
                {
                    _AddResources(_storages[i], Mathx.Min(total, _storages[i].RemainingCapacity));
                }

                break;
            case MultiResourceStorageMode.InReverseOrder:
                for(var i = _storages.Count - 1; i >= 0 && total > 0; i--)
                {
                    _AddResources(_storages[i], Mathx.Min(total, _storages[i].RemainingCapacity));
                }

                break;
            // Children are sorted by free room, largest first. Walking down the list, each time
            // free room drops to a lower level, the children before it are topped up evenly. Each
            // top-up is limited by the gap between the previous level and the new one, so the
            // emptiest storages fill toward the next one's level. The final call spreads any
            // remainder over all children with no per-child limit.
            case MultiResourceStorageMode.PrioritizeMostEmptyCapacity:
                {
                    using var sortedStorages = GetTempOrderedByMostEmptyCapacity();
                    // The sentinel is above any capacity. At i = 0 the call covers zero children
                    // and returns, and the level becomes the first child's room.
                    var remainingChangeDistribution = int.MaxValue;
                    for(var i = 0; i < sortedStorages.Count; i++)
                    {
                        var remainingStorageCap = sortedStorages[i].RemainingCapacity;
                        if(remainingStorageCap < remainingChangeDistribution)
                        {
                            DistributeEvenly(sortedStorages, i, resourceDeltas, ref total,
                                remainingChangeDistribution - remainingStorageCap);
                            remainingChangeDistribution = remainingStorageCap;
                        }
                    }

                    DistributeEvenly(sortedStorages, sortedStorages.Count, resourceDeltas, ref total);
                }

                break;
            // Fills the child with the least free room first, greedily.
            case MultiResourceStorageMode.PrioritizeLeastEmptyCapacity:
                {
                    using var sortedStorages = GetTempOrderedByLeaseEmptyCapacity();

                    for(var i = 0; i < sortedStorages.Count && total > 0; i++)
                    {
                        _AddResources(sortedStorages[i], Mathx.Min(total, sortedStorages[i].RemainingCapacity));
                    }
                }

                break;
            // Fills the child holding the most first, greedily.
            case MultiResourceStorageMode.PrioritizeMostResources:
                {
                    using var sortedStorages = GetTempOrderedByMostResources();
                    for(var i = 0; i < sortedStorages.Count && total > 0; i++)
                    {
                        _AddResources(sortedStorages[i], Mathx.Min(total, sortedStorages[i].RemainingCapacity));
                    }
                }
                break;
            // Mirrors the most-empty-capacity case, but on Resources. Children are sorted from
            // least held upward, and each new, higher holding level triggers an even top-up of the
            // children below it, limited by the gap to that level. Starting at -1 makes the first
            // step cover zero children.
            case MultiResourceStorageMode.PrioritizeLeastResources:
                {
                    using var sortedStorages = GetTempOrderedByLeastResources();
                    var remainingChangeDistribution = -1;
                    for (var i = 0; i < sortedStorages.Count; i++)
                    {
                        var remainingStorageResources = sortedStorages[i].Resources;
                        if (remainingStorageResources > remainingChangeDistribution)
                        {
                            DistributeEvenly(sortedStorages, i, resourceDeltas, ref total,
                                remainingStorageResources - remainingChangeDistribution);
                            remainingChangeDistribution = remainingStorageResources;
                        }
                    }

                    DistributeEvenly(sortedStorages, sortedStorages.Count, resourceDeltas, ref total);
                }
                break;
            // Splits evenly over all children in list order, each capped at its remaining
            // capacity.
            case MultiResourceStorageMode.DistributeEvenly:
                DistributeEvenly(_storages, _storages.Count, resourceDeltas, ref total);
                break;
            // Copies the children into a pooled list, shuffles it, and fills greedily in that
            // order, so each call may favour different storages.
            case MultiResourceStorageMode.DistributeRandomly:
                {
                    using var order = TempList<IResourceStorage>.Alloc(_storages);
                    Rand.RandomizeOrder(order);
                    for(var i = 0; i < order.Count && total > 0; i++)
                    {
                        _AddResources(order[i],
                            Mathx.Min(total, order[i].RemainingCapacity));
                    }
                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return total;
    }

    /// <summary>
    /// Works like DoAddResources, but the planned amounts are removals and are applied negated. Any
    /// amount beyond what the children hold is not removed.
    /// </summary>
    void DoSubtractResources(int total)
    {
        using var resourceDeltas = TempDictionary<IResourceStorage, int>.Alloc();
        total = CalculateSubtractResourceDeltas(total, resourceDeltas);

        if(resourceDeltas.Count > 0)
        {
            _suppressResourcesChanged = true;
            foreach(var delta in resourceDeltas)
            {
                delta.Key.AddResources(-delta.Value);
            }

            _suppressResourcesChanged = false;
            OnResourcesChanged();

            // The list rotates only when something was actually removed.
            if(Rules.CycleStorageOnRemove)
            {
                CycleStorages();
            }
        }
    }

    /// <summary>
    /// Mirrors CalculateAddResourceDeltas for removal. Each share is bounded by the child's
    /// Resources instead of its remaining capacity. The return value is the part of total that no
    /// child could supply.
    /// </summary>
    int CalculateSubtractResourceDeltas(int total, TempDictionary<IResourceStorage, int> resourceDeltas)
    {
        void _RemoveResources(IResourceStorage storage, int resources)
        {
            resourceDeltas.TryGetValue(storage, out int storageDelta);
            storageDelta += resources;
            resourceDeltas[storage] = storageDelta;
            total -= resources;
        }

        switch(Rules.RemoveMode)
        {
            case MultiResourceStorageMode.InOrder:
                for(var i = 0; i < _storages.Count && total > 0; i++)
                {
                    _RemoveResources(_storages[i], Mathx.Min(total, _storages[i].Resources));
                }

                break;
            case MultiResourceStorageMode.InReverseOrder:
                for(var i = _storages.Count - 1; i >= 0 && total > 0; i--)
                {
                    _RemoveResources(_storages[i], Mathx.Min(total, _storages[i].Resources));
                }

                break;
            // Drains the child with the most free room first, greedily.
            case MultiResourceStorageMode.PrioritizeMostEmptyCapacity:
                {
                    using var sortedStorages = GetTempOrderedByMostEmptyCapacity();
                    for(var i = 0; i < sortedStorages.Count && total > 0; i++)
                    {
                        _RemoveResources(sortedStorages[i], Mathx.Min(total, sortedStorages[i].Resources));
                    }
                }

                break;
            // Children are sorted by free room, smallest first. The levelling calls pass
            // useResourcesAsCapacity, so each child's share is limited by what it holds. The final
            // call spreads the remainder with no per-child limit.
            case MultiResourceStorageMode.PrioritizeLeastEmptyCapacity:
                {
                    using var sortedStorages = GetTempOrderedByLeaseEmptyCapacity();
                    var remainingChangeDistribution = -1;
                    for(var i = 0; i < sortedStorages.Count; i++)
                    {
                        var remainingStorageCap = sortedStorages[i].RemainingCapacity;
                        if(remainingStorageCap > remainingChangeDistribution)
                        {
                            DistributeEvenly(sortedStorages, i, resourceDeltas, ref total,
                                remainingStorageCap - remainingChangeDistribution, true);
                            remainingChangeDistribution = remainingStorageCap;
                        }
                    }

                    DistributeEvenly(sortedStorages, sortedStorages.Count, resourceDeltas, ref total, int.MaxValue, true);
                }

                break;
            // Children are sorted from most held downward. Each time holdings drop to a lower
            // level, the fuller children ahead of it are drained evenly by up to the gap. This
            // brings the fullest storages down toward the next one.
            case MultiResourceStorageMode.PrioritizeMostResources:
                {
                    using var sortedStorages = GetTempOrderedByMostResources();
                    var remainingChangeDistribution = int.MaxValue;
                    for(var i = 0; i < sortedStorages.Count; i++)
                    {
                        var remainingStorageResources = sortedStorages[i].Resources;
                        if(remainingStorageResources < remainingChangeDistribution)
                        {
                            DistributeEvenly(sortedStorages, i, resourceDeltas, ref total,
                                remainingChangeDistribution - remainingStorageResources, true);
                            remainingChangeDistribution = remainingStorageResources;
                        }
                    }

                    DistributeEvenly(sortedStorages, sortedStorages.Count, resourceDeltas, ref total, int.MaxValue, true);
                }
                break;
            // Drains the child holding the least first, greedily.
            case MultiResourceStorageMode.PrioritizeLeastResources:
                {
                    using var sortedStorages = GetTempOrderedByLeastResources();
                    for(var i = 0; i < sortedStorages.Count && total > 0; i++)
                    {
                        _RemoveResources(sortedStorages[i], Mathx.Min(total, sortedStorages[i].Resources));
                    }
                }
                break;
            // Removes evenly across all children, each capped at what it holds.
            case MultiResourceStorageMode.DistributeEvenly:
                DistributeEvenly(_storages, _storages.Count, resourceDeltas, ref total, int.MaxValue, true);
                break;
            case MultiResourceStorageMode.DistributeRandomly:
                {
                    using var order = TempList<IResourceStorage>.Alloc(_storages);
                    Rand.RandomizeOrder(order);
                    for(var i = 0; i < order.Count && total > 0; i++)
                    {
                        _RemoveResources(order[i],
                            Mathx.Min(total, order[i].Resources));
                    }
                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return total;
    }

    /// <summary>
    /// Spreads total across the first count entries of storages, adding to any delta already
    /// present, and lowers total by what it hands out. In the share pass, a child's limit is the
    /// smaller of maxPerStorage and its capacity: remaining room, or current Resources for
    /// removals. That limit is checked against the child's accumulated delta. Example: three
    /// children with room 10 each and a total of 7. Since 7 &gt; 3, each gets 7 / 3 = 2, leaving 1.
    /// Then 1 is not above 3, so the unit pass gives the first child 1, ending at 3, 2, 2.
    /// </summary>
    static void DistributeEvenly(IList<IResourceStorage> storages, int count, Dictionary<IResourceStorage, int> deltas, ref int total,
        int maxPerStorage = int.MaxValue, bool useResourcesAsCapacity = false)
    {
        int _GetCapacity(IResourceStorage storage)
        {
            if(useResourcesAsCapacity)
            {
                return storage.Resources;
            }

            return storage.RemainingCapacity;
        }


        // A count of 0 happens on the first step of the levelling loops and means no child takes
        // part.
        if(count <= 0) { return; }

        using(var availableStorages = TempList<IResourceStorage>.Alloc())
        {
            for(var i = 0; i < count; i++)
            {
                var storage = storages[i];
                // Children with no room, or nothing to give, are left out from the start.
                if(_GetCapacity(storage) > 0)
                {
                    availableStorages.Add(storage);
                }
            }

            while(total > 0 && availableStorages.Count > 0)
            {
                // While more units remain than candidates, each candidate gets an equal integer
                // share per round. A child that reaches its limit drops out, and the index steps
                // back so the next child is not skipped.
                if(total > availableStorages.Count)
                {
                    var j = total / availableStorages.Count;
                    for(var i = 0; i < availableStorages.Count; i++)
                    {
                        var storage = availableStorages[i];
                        deltas.TryGetValue(storage, out int change);
                        var cap = Mathx.Min(maxPerStorage, _GetCapacity(storage));
                        var add = Mathx.Min(j, cap - change);
                        change += add;
                        total -= add;
                        deltas[storage] = change;
                        if(change >= cap)
                        {
                            availableStorages.RemoveAt(i--);
                        }
                    }
                }
                else
                {
                    // When total is no more than the candidate count, the rest is handed out one
                    // unit at a time from the front of the list.
                    for(var i = 0; i < storages.Count && total > 0; i++)
                    {
                        var storage = availableStorages[i];
                        deltas.TryGetValue(storage, out int change);
                        deltas[storage] = change + 1;
                        total--;
                    }
                }
            }
        }
    }


    /// <summary>
    /// Moves the first child to the end, so A, B, C becomes B, C, A and the ordered modes start
    /// elsewhere on the next change.
    /// </summary>
    void CycleStorages()
    {
        if(_storages.Count > 0)
        {
            var storage = _storages[0];
            _storages.RemoveAt(0);
            _storages.Add(storage);
        }
    }

    /// <summary>
    /// Returns a pooled copy sorted by remaining capacity, largest first. Callers dispose it with
    /// using.
    /// </summary>
    TempList<IResourceStorage> GetTempOrderedByMostEmptyCapacity()
    {
        var sortedStorages = TempList<IResourceStorage>.Alloc(_storages);
        sortedStorages.Sort((s1, s2) => s2.RemainingCapacity - s1.RemainingCapacity);
        return sortedStorages;
    }

    /// <summary>
    /// Pooled copy sorted by remaining capacity, smallest first.
    /// </summary>
    TempList<IResourceStorage> GetTempOrderedByLeaseEmptyCapacity()
    {
        var sortedStorages = TempList<IResourceStorage>.Alloc(_storages);
        sortedStorages.Sort((s1, s2) => s1.RemainingCapacity - s2.RemainingCapacity);
        return sortedStorages;
    }

    /// <summary>
    /// Pooled copy sorted by Resources, most first.
    /// </summary>
    TempList<IResourceStorage> GetTempOrderedByMostResources()
    {
        var sortedStorages = TempList<IResourceStorage>.Alloc(_storages);
        sortedStorages.Sort((s1, s2) => s2.Resources - s1.Resources);
        return sortedStorages;
    }

    /// <summary>
    /// Pooled copy sorted by Resources, least first.
    /// </summary>
    TempList<IResourceStorage> GetTempOrderedByLeastResources()
    {
        var sortedStorages = TempList<IResourceStorage>.Alloc(_storages);
        sortedStorages.Sort((s1, s2) => s1.Resources - s2.Resources);
        return sortedStorages;
    }


    /// <summary>
    /// Wires a buff-supplied child the same way as a listed one and appends it, so it ranks last in
    /// the ordered modes. All caches are cleared because the totals and the anticipated split now
    /// differ.
    /// </summary>
    void OnViaBuffStorageAdded(IResourceStorage storage)
    {
        storage.ResourcesChanged += OnStorageResourcesChanged;
        storage.MaxResourcesChanged += OnStorageMaxResourcesChanged;
        storage.AddAnticipatedResourceSource(this);

        _storages.Add(storage);

        _cachedResources = null;
        _cachedMaxResources = null;
        _cachedTotalAnticipatedResources = null;
        _cachedAnticipatedResourceDeltas.Clear();
    }

    /// <summary>
    /// Undoes OnViaBuffStorageAdded for a child that a buff no longer supplies.
    /// </summary>
    void OnViaBuffStorageRemoved(IResourceStorage storage)
    {
        storage.ResourcesChanged -= OnStorageResourcesChanged;
        storage.MaxResourcesChanged -= OnStorageMaxResourcesChanged;
        storage.RemoveAnticipatedResourceSource(this);

        _storages.Remove(storage);

        _cachedResources = null;
        _cachedMaxResources = null;
        _cachedTotalAnticipatedResources = null;
        _cachedAnticipatedResourceDeltas.Clear();
    }

    /// <summary>
    /// Any child change invalidates the summed Resources and the anticipated split, since the split
    /// depends on current fill levels.
    /// </summary>
    void OnStorageResourcesChanged(object sender, EventArgs e)
    {
        _cachedResources = null;
        _cachedTotalAnticipatedResources = null;
        _cachedAnticipatedResourceDeltas.Clear();
        if(!_suppressResourcesChanged)
        {
            OnResourcesChanged();
        }
    }

    /// <summary>
    /// A child's capacity change invalidates MaxResources and the anticipated split, and is passed
    /// on at once. Unlike ResourcesChanged, it is never suppressed.
    /// </summary>
    void OnStorageMaxResourcesChanged(object sender, EventArgs e)
    {
        _cachedMaxResources = null;
        _cachedTotalAnticipatedResources = null;
        _cachedAnticipatedResourceDeltas.Clear();
        MaxResourcesChanged?.Invoke(this, EventArgs.Empty);
    }
}
