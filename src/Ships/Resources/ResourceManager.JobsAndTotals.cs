/*
 * Keeps a ship's resource jobs and totals: manual transfer jobs, salvage jobs, and the running
 * counts that later questions about stock and space read back. Manual jobs live in a list and in a
 * map keyed by ManualID, and are also registered with their sink's info and with Ship.Jobs.
 * Salvage jobs are kept one per part, in a list and in a map keyed by part. Stored, held and
 * in-transit amounts and explicit and implicit capacity are per-type counters changed by deltas,
 * and the capacity queries read them back. The source and sink searches walk plain storages, then
 * typed-grid tiles, then flex-grid tiles; GetBestReceivingSink uses those results and reduces the
 * chosen entry's capacity in the caller's list.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using Garvetix.Resources;

namespace Garvetix.Ships.Resources
{
    internal partial class ResourceManager : PermanentShipComponent, ResourceTransferJob.IResourceManagerMembers
    {
        #region Manual Transfer Jobs

        /// <summary>
        /// True when some manual job delivering to a construction sink is unfinished and still
        /// needs resources. With pendingPickupOnly, requests already covered by resources in hand
        /// do not count: 5 requested with 3 in hand counts, 5 with 5 does not.
        /// </summary>
        public bool HasConstructionTransferJobs(MPValueType valueType = MPValueType.Confirmed, bool pendingPickupOnly = false)
        {
            foreach (var job in _manualTransferJobs)
            {
                // Without pendingPickupOnly the bar is 0, so any positive request counts.
                int handTotal = pendingPickupOnly ? job.ResourcesInHand : 0;
                if(job.ResourcesRequested.GetValue(valueType) > handTotal && 
                    !job.GetFinished(valueType, true) &&
                    job.Sink.IsConstructionSink)
                {
                    return true;
                }
            }
            return false;
        }

        public void ClearAllManualExternalTransferJobs()
        {
            // Matching jobs go into a pooled temp list first, so _manualTransferJobs is not being
            // enumerated while RemoveManualTransferJob runs.
            using (var jobArr = TempList<ResourceTransferJob>.Alloc())
            {
                foreach (var job in _manualTransferJobs)
                {
                    // A job counts as external when its sink is on another ship or its source is
                    // on another ship; a null Source also makes the left side differ from Ship, so
                    // source-less jobs are cleared too.
                    if (job.Source?.Ship != Ship || job.Sink.Ship != Ship)
                    {
                        jobArr.Add(job);
                    }
                }

                foreach (var job in jobArr)
                {
                    RemoveManualTransferJob(job);
                }
            }
        }

        public void ClearAllManualTransferJobs()
        {
            // Walks from the end, so if each removal takes its job out of _manualTransferJobs, the
            // indices still to visit stay valid.
            for (int i = _manualTransferJobs.Count - 1; i >= 0; i--)
            {
                RemoveManualTransferJob(_manualTransferJobs[i]);
            }
        }

        public ResourceTransferJob GetManualTransferJob(CommandID manualID)
        {
            // An unknown ID leaves job null, so callers get null rather than an exception.
            _manualTransferJobsByID.TryGetValue(manualID, out var job);
            return job;
        }

        /// <summary>
        /// Registers a transfer job with its sink's info and with Ship.Jobs. Only manual jobs also
        /// go into the manual list and ID map. ManualJobAdded fires for every registered job,
        /// manual or not.
        /// </summary>
        public void RegisterCustomTransferJob(ResourceTransferJob job)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));

            var sinkInfo = GetSinkInfo(job.Sink);
            sinkInfo.RegisterJob(job);

            if (job.IsManual)
            {
                _manualTransferJobs.Add(job);
                // Dictionary.Add throws if another manual job already uses this ManualID.
                _manualTransferJobsByID.Add(job.ManualID.Value, job);
            }

            // The job joins Ship.Jobs only after the sink info and manual lookups hold it, and the
            // event is raised after that.
            Ship.Jobs.AddJob(job);
            ManualJobAdded?.Invoke(job);
            SetNeedsRefreshFixedUpdatingEnabled();
        }

        #endregion

        #region Salvage Jobs

        /// <summary>
        /// Returns the part's one salvage job, creating it on first call. For a part already being
        /// salvaged, autoCollectResourceTypes is not applied. A confirmed call overwrites the
        /// values outright, while an unconfirmed call changes only the displayed value.
        /// </summary>
        public SalvageJob SalvagePart(Part part, HashSet<ID<ResourceRules>> autoCollectResourceTypes,
            bool autoCancel, bool confirmed)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));

            if (!_salvageJobsByPart.TryGetValue(part, out var job))
            {
                // A new job shows as enabled at once, but its confirmed Enabled value is the
                // confirmed flag.
                job = new SalvageJob(part, autoCollectResourceTypes, autoCancel, false,
                    new MPValue<bool>(true, confirmed));
                _salvageJobs.Add(job);
                _salvageJobsByPart.Add(part, job);
                Ship.Jobs.AddJob(job);
            }
            else if (confirmed)
            {
                // The job is out of Ship.Jobs while Enabled and AutoCancel are replaced, and is
                // added back after.
                Ship.Jobs.RemoveJob(job, false);
                job.Enabled = new MPValue<bool>(true);
                job.AutoCancel = new MPValue<bool>(autoCancel);
                Ship.Jobs.AddJob(job);
            }
            else
            {
                // Unconfirmed requests keep the existing confirmed values and change only the
                // displayed side, so a request not yet confirmed cannot change confirmed state.
                job.Enabled = new MPValue<bool>(true, job.Enabled.Confirmed);
                job.AutoCancel = new MPValue<bool>(autoCancel, job.AutoCancel.Confirmed);
            }

            // Runs on all three paths, since each one can change whether salvage work exists.
            SetNeedsRefreshFixedUpdatingEnabled();
            return job;
        }

        public void RemoveSalvageJob(SalvageJob job)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));

            // The non-short-circuit | runs both removals even when the first fails, so a job
            // missing from only one collection is still taken out of the other before the
            // exception.
            if (!_salvageJobs.Remove(job) | !_salvageJobsByPart.Remove(job.SalvagePart))
                throw new ArgumentException("The specified job was not registered with this ResourceManager.",
                    nameof(job));

            // Removal from Ship.Jobs happens only after both lookups were cleaned.
            Ship.Jobs.RemoveJob(job, true);
            SetNeedsRefreshFixedUpdatingEnabled();
        }

        public void ClearAllSalvageJobs()
        {
            // The jobs are copied into a temp list because RemoveSalvageJob removes from
            // _salvageJobs, and enumerating a List while it changes would throw.
            using (var jobList = TempList<SalvageJob>.Alloc(_salvageJobs))
            {
                foreach (var job in jobList)
                {
                    RemoveSalvageJob(job);
                }
            }
        }

        /// <summary>
        /// A disabled job for the part reads as no job for the chosen view, so the displayed and
        /// confirmed views can differ here.
        /// </summary>
        public SalvageJob GetSalvageJob(Part part, MPValueType valueType)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));

            if (_salvageJobsByPart.TryGetValue(part, out var job))
            {
                if (job.Enabled.GetValue(valueType))
                {
                    return job;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike HasSalvageJobs, a finished but still enabled job counts here.
        /// </summary>
        public bool IsSalvaging(Part part, MPValueType valueType)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));

            if (_salvageJobsByPart.TryGetValue(part, out var job))
            {
                if (job.Enabled.GetValue(valueType))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts only jobs that are both enabled in the chosen view and not finished.
        /// </summary>
        public bool HasSalvageJobs(MPValueType valueType)
        {
            foreach (var job in _salvageJobs)
            {
                if (job.Enabled.GetValue(valueType) && !job.GetFinished(false))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Iterator, so nothing is checked until the caller enumerates it.
        /// </summary>
        public IEnumerable<SalvageJob> GetSalvageJobs(MPValueType valueType, bool onlyUnfinished = true)
        {
            // Count is read once when enumeration starts, so jobs appended while iterating are not
            // yielded.
            int count = _salvageJobs.Count;

            for (int i = 0; i < count; i++)
            {
                var job = _salvageJobs[i];

                if (job.Enabled.GetValue(valueType))
                {
                    if (!onlyUnfinished || !job.GetFinished(false))
                    {
                        yield return job;
                    }
                }
            }
        }

        #endregion

        #region Resources

        /// <summary>
        /// Cancels every job marked AutoCancel in the chosen view. GetSalvageJobs uses its default
        /// here, so finished salvage jobs are skipped.
        /// </summary>
        public void AutoCancelJobs(bool confirmed)
        {
            if (confirmed)
            {
                foreach (var job in GetSalvageJobs(MPValueType.Confirmed))
                {
                    if (job.AutoCancel.Confirmed)
                    {
                        job.Cancel(true);
                    }
                }

                foreach (var job in _manualTransferJobs)
                {
                    if (job.AutoCancel.Confirmed)
                    {
                        // Confirmed manual jobs are cancelled with int.MaxValue as the amount.
                        job.Cancel(int.MaxValue);
                    }
                }
            }
            else
            {
                foreach (var job in GetSalvageJobs(MPValueType.Displayed))
                {
                    if (job.AutoCancel.Displayed)
                    {
                        job.Cancel(false);
                    }
                }

                foreach (var job in _manualTransferJobs)
                {
                    if (job.AutoCancel.Displayed)
                    {
                        // For displayed state a manual job is not cancelled: its displayed request
                        // drops to 0 and the confirmed request stays as it was.
                        job.ResourcesRequested = new MPValue<int>(0, job.ResourcesRequested.Confirmed);
                    }
                }
            }
        }

        /// <summary>
        /// delta may be negative; it is added to the running stored count for the type.
        /// </summary>
        public void UpdateStoredResourceTotal(ID<ResourceRules> resourceType, int delta)
        {
            _storedResourceTotals.AddCount(resourceType, delta);
        }

        /// <summary>
        /// Resources carried for a transfer job of the same type on a ship count as in transit;
        /// anything else carried counts as held.
        /// </summary>
        public void UpdateCarriedResourceTotal(ID<ResourceRules> resourceType, int delta, Job crewJob = null)
        {
            // Carrying iron for an iron transfer job goes to in-transit; carrying iron with no
            // job, or for a job of another kind or type, goes to held.
            if (crewJob is ResourceTransferJob transferJob && transferJob.ResourceType == resourceType &&
                transferJob.Ship != null)
            {
                _inTransitResourceTotals.AddCount(resourceType, delta);
            }
            else
            {
                _heldResourceTotals.AddCount(resourceType, delta);
            }
        }

        /// <summary>
        /// Adds up the selected parts of the ship's stock of one type. With stored 10, held 2,
        /// in-transit 3, anticipated delivery 5 and pickups 4, the default gives 15, adding
        /// deliveries gives 17, and adding pickups too gives 13. A type missing from an int map
        /// adds 0.
        /// </summary>
        public int GetResourceTotal(ID<ResourceRules> resourceType, bool includeStored = true,
            bool includeCarried = true, bool includeOffShipCarried = false, bool includeAnticipatedDeliveries = false,
            bool includeAnticipatedPickups = false, MPValueType valueType = MPValueType.Confirmed)
        {
            int amount = 0;

            if (includeStored)
            {
                _storedResourceTotals.TryGetValue(resourceType, out var storedAmount);
                amount += storedAmount;
            }

            if (includeCarried)
            {
                _heldResourceTotals.TryGetValue(resourceType, out var heldAmount);
                amount += heldAmount;

                // In-transit amounts are left out when anticipated deliveries are added, since the
                // two overlap; GetResourceNetAnticipated likewise subtracts in-transit from
                // anticipated delivery.
                if (!includeAnticipatedDeliveries)
                {
                    _inTransitResourceTotals.TryGetValue(resourceType, out heldAmount);
                    amount += heldAmount;
                }
            }

            if (includeOffShipCarried)
            {
                // Adds whatever each off-ship assigned crew member carries of this type.
                foreach (var soul in Ship.Crew.OffShipAssigned)
                {
                    amount += soul.CarriedResource.QuantityOfType(resourceType);
                }
            }

            if (includeAnticipatedDeliveries)
            {
                _anticipatedResourceDeliveries.TryGetValue(resourceType, out var anticipatedDelivery);
                amount += anticipatedDelivery.GetValue(valueType);
            }

            if (includeAnticipatedPickups)
            {
                _anticipatedResourcePickups.TryGetValue(resourceType, out var anticipatedPickUp);
                // Pickups are subtracted, so the total can go below the stored amount.
                amount -= anticipatedPickUp.GetValue(valueType);
            }

            return amount;
        }

        /// <summary>
        /// Net change still expected from planned transfers: deliveries minus pickups minus what is
        /// already in transit. Deliveries 8, pickups 3, in transit 2 give 3.
        /// </summary>
        public int GetResourceNetAnticipated(ID<ResourceRules> resourceType, MPValueType valueType)
        {
            _anticipatedResourceDeliveries.TryGetValue(resourceType, out var anticipatedDelivery);
            _anticipatedResourcePickups.TryGetValue(resourceType, out var anticipatedPickup);
            _inTransitResourceTotals.TryGetValue(resourceType, out var inTransitAmount);

            return anticipatedDelivery.GetValue(valueType)
                - anticipatedPickup.GetValue(valueType) - inTransitAmount;
        }

        public void UpdateExplicitCapacityTotal(ID<ResourceRules>? resourceType, int delta)
        {
            lock (_explicitCapacityTotals)
            {
                // A null type is counted under default(ID<ResourceRules>), the key that
                // GetCapacityTotal(null) reads as untyped space. Both capacity maps are read and
                // written only under their own lock.
                _explicitCapacityTotals.AddCount(resourceType.GetValueOrDefault(), delta);
            }
        }

        public void UpdateImplicitCapacityTotal(ID<ResourceRules>? resourceType, int delta)
        {
            lock (_implicitCapacityTotals)
            {
                _implicitCapacityTotals.AddCount(resourceType.GetValueOrDefault(), delta);
            }
        }

        /// <summary>
        /// Capacity for one type. It starts from the implicit map when includeImplicit is set, and
        /// from the explicit map otherwise. Untyped slots left over after other planned deliveries
        /// are then added, converted at this type's stack size, and the result is capped by the
        /// ship's resource limit.
        /// </summary>
        public int GetCapacityTotal(ID<ResourceRules>? resourceType, bool includeImplicit = true,
            bool includeUntyped = true, bool applyResourceLimit = true, IDictionary<ID<ResourceRules>, int> plannedDelivery = null,
            MPValueType valueType = MPValueType.Confirmed)
        {
            int amount;

            if (includeImplicit)
            {
                lock (_implicitCapacityTotals)
                {
                    _implicitCapacityTotals.TryGetValue(resourceType.GetValueOrDefault(), out amount);
                }
            }
            else
            {
                lock (_explicitCapacityTotals)
                {
                    _explicitCapacityTotals.TryGetValue(resourceType.GetValueOrDefault(), out amount);
                }
            }

            if (includeUntyped && resourceType.HasValue)
            {
                // The recursive call with a null type only reads the untyped bucket, because both
                // the untyped block and the limit need a type.
                int excessSpace = GetCapacityTotal(null, includeImplicit, false, false, null, valueType);

                if (plannedDelivery != null)
                {
                    foreach (var (type, plannedAmount) in plannedDelivery)
                    {
                        // The requested type is skipped; GetRemainingCapacity adds its own planned
                        // amount to the resource total instead.
                        if (type != resourceType)
                        {
                            var rules = type.GetResourceRules();

                            // Usage here is stored plus anticipated deliveries; carried amounts
                            // are left out.
                            int usage = GetResourceTotal(type,
                                true, false, false, true, false, valueType);

                            int dedicatedSpace = GetCapacityTotal(type,
                                includeImplicit, false, true, null, valueType);

                            // Only what does not fit in the type's own typed space spills into
                            // untyped slots.
                            int spaceNeeded = Mathx.Max(plannedAmount + usage - dedicatedSpace, 0);

                            // Rounds up to whole stacks: planned 30, usage 10, dedicated 25, stack
                            // 20 gives 15 needed and 1 slot used.
                            excessSpace -= (spaceNeeded + rules.MaxStackSize - 1) / rules.MaxStackSize;
                        }
                    }
                }

                // A negative remainder adds nothing. With 4 untyped slots, 1 used by others, and
                // this type's stack of 50, 150 is added.
                amount += Mathx.Max(excessSpace, 0) * resourceType.Value.GetResourceRules().MaxStackSize;
            }

            if (applyResourceLimit && resourceType.HasValue)
            {
                int resourceLimit = Ship.Metadata.GetResourceLimit(resourceType.Value, valueType);

                // The ship limit caps the combined typed and untyped figure.
                amount = Mathx.Min(amount, resourceLimit);
            }

            return amount;
        }

        /// <summary>
        /// Amount the ship should aim to hold. With a limit below int.MaxValue, it is the smaller
        /// of that limit and the full capacity, untyped space included. int.MaxValue counts as no
        /// limit.
        /// </summary>
        public int GetDesired(ID<ResourceRules> resourceType, MPValueType valueType = MPValueType.Confirmed)
        {
            int resourceLimit = Ship.Metadata.GetResourceLimit(resourceType, valueType);

            if (resourceLimit < int.MaxValue)
            {
                int capacity = GetCapacityTotal(resourceType, true, true,
                    false, null, valueType);

                return Mathx.Min(resourceLimit, capacity);
            }

            // With no limit set, only explicit typed capacity counts, read from confirmed values
            // whatever valueType was passed.
            return GetCapacityTotal(resourceType, false,
                false, false, null, MPValueType.Confirmed);
        }

        /// <summary>
        /// Free space for a type: capacity minus the selected total. Capacity is always read from
        /// confirmed values, and includeUntypedStorages drives both the implicit and untyped flags.
        /// The result goes negative when stock exceeds capacity.
        /// </summary>
        public int GetRemainingCapacity(ID<ResourceRules> resourceType, bool includeUntypedStorages,
            bool includeStored = true, bool includeCarried = true, bool includeOffShipCarried = false,
            bool includeAnticipatedDeliveries = false, bool includeAnticipatedPickups = false,
            bool applyResourceLimit = true, IDictionary<ID<ResourceRules>,int> plannedDelivery = null,
            MPValueType valueType = MPValueType.Confirmed)
        {
            int resourceTotal = GetResourceTotal(resourceType, includeStored, includeCarried, includeOffShipCarried,
                includeAnticipatedDeliveries, includeAnticipatedPickups, valueType);

            if(plannedDelivery != null)
            {
                // The planned amount of the requested type adds to usage, while planned amounts of
                // other types reduce untyped space inside GetCapacityTotal.
                resourceTotal += plannedDelivery.GetCount(resourceType);
            }

            int capacityTotal = GetCapacityTotal(resourceType, includeUntypedStorages, includeUntypedStorages,
                applyResourceLimit, plannedDelivery, MPValueType.Confirmed);

            return capacityTotal - resourceTotal;
        }

        /// <summary>
        /// Net amount of a type that manual jobs ask to move from this ship to toShip: outbound
        /// requests add and return requests subtract. 20 out and 5 back give 15. Jobs from both
        /// ships' manual lists are counted.
        /// </summary>
        public int GetRequestedManualTransferTo(ID<ResourceRules> resourceType, Ship toShip,
            MPValueType valueType = MPValueType.Confirmed)
        {
            if (toShip == null)
                throw new ArgumentNullException(nameof(toShip));

            int total = 0;

            void _CountJob(ResourceTransferJob job)
            {
                if (job.ResourceType == resourceType)
                {
                    // A job without a source matches neither branch.
                    if (job.Source?.Ship == Ship && job.Sink.Ship == toShip)
                    {
                        total += job.ResourcesRequested.GetValue(valueType);
                    }
                    else if (job.Source?.Ship == toShip && job.Sink.Ship == Ship)
                    {
                        total -= job.ResourcesRequested.GetValue(valueType);
                    }
                }
            }

            foreach (ResourceTransferJob job in _manualTransferJobs)
            {
                _CountJob(job);
            }

            foreach (ResourceTransferJob job in toShip.Resources._manualTransferJobs)
            {
                _CountJob(job);
            }

            return total;
        }

        /// <summary>
        /// Appends every valid manual source of the type with a positive amount left after
        /// anticipated pickups; the list is not cleared first. Pickups are read from
        /// perspectiveShip's manager when given, so another ship's planned pickups can be
        /// subtracted.
        /// </summary>
        public void GetAllAvailableResourceSources(ID<ResourceRules> resourceType, MPValueType valueType,
            List<(IResourceSource source, int available)> sources, bool includeAnticipatedPickups,
            Ship perspectiveShip = null, bool sortBestFirst = false)
        {
            void _TryAddSource(IResourceSource source)
            {
                if (source.ResourceType == resourceType && source.IsValidManualResourceSource)
                {
                    int anticipatedPickup = includeAnticipatedPickups ?
                        (perspectiveShip ?? Ship).Resources.GetAnticipatedPickUp(source, valueType) : 0;

                    int available = source.Resources - anticipatedPickup;

                    if (available > 0)
                    {
                        sources.Add((source, available));
                    }
                }
            }

            if (sources == null)
                throw new ArgumentNullException(nameof(sources));

            // Typed grids are skipped here because their tiles are added one by one below.
            foreach (BaseResourceStorage storage in BaseResourceStorage.GetAllSuppliersOnShip(Ship))
            {
                if (storage.ResourceType == resourceType && !(storage is TypedResourceGrid))
                {
                    _TryAddSource(storage);
                }
            }

            foreach (TypedResourceGrid grid in TypedResourceGrid.GetAllOnShip(Ship))
            {
                if (grid.ResourceType == resourceType)
                {
                    foreach (TypedResourceGrid.ResourceTile tile in grid)
                    {
                        _TryAddSource(tile);
                    }
                }
            }

            // Flex grids hold mixed types, so every tile is tried and the type check inside
            // _TryAddSource filters them.
            foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnShip(Ship))
            {
                foreach (FlexResourceGrid.ResourceTile tile in grid)
                {
                    _TryAddSource(tile);
                }
            }

            if (sortBestFirst)
            {
                // Ordering comes from CompareSourcesForTaking; without sortBestFirst the order is
                // storages, then typed tiles, then flex tiles.
                sources.Sort(CompareSourcesForTaking);
            }
        }

        /// <summary>
        /// Appends every sink that can take more of the type, after anticipated deliveries, in this
        /// order: construction sinks, storages, typed-grid tiles, flex-grid tiles.
        /// </summary>
        public void GetAllAvailableResourceSinks(ID<ResourceRules> resourceType, MPValueType valueType,
            ICollection<(IResourceSink sink, int capacity)> sinks, bool includeAnticipatedDeliveries,
            bool excludeDeconstructionQueued = false, bool ignoreAllowManualReceiveToggles = true, Ship perspectiveShip = null)
        {
            void _TryAddSink(IResourceSink sink)
            {
                // With the toggles ignored, the sink's plain resource type is used; otherwise the
                // type it accepts for manual delivery.
                var type = ignoreAllowManualReceiveToggles ? (ID<ResourceRules>?)sink.GetResourceType(valueType) :
                    sink.GetManualReceivableResourceType(valueType);

                // A sink whose type is the default ID is accepted for any resource, as is one
                // matching the requested type.
                if (type != resourceType && type != default(ID<ResourceRules>))
                    return;

                // Needs both a part on the sink and a construction manager; otherwise the sink is
                // never excluded.
                if (excludeDeconstructionQueued && sink.Part is Part part &&
                    Ship.OptionalConstructionManager?.IsDeconstructionQueued(part, true) == true)
                {
                    return;
                }

                int anticipatedDelivery = includeAnticipatedDeliveries ?
                    (perspectiveShip ?? Ship).Resources.GetAnticipatedDelivery(sink, valueType) : 0;

                // Remaining capacity less deliveries already planned by the perspective ship;
                // sinks at or below zero are left out.
                int capacity = sink.GetRemainingCapacity(resourceType, false) - anticipatedDelivery;

                if (capacity > 0)
                {
                    sinks.Add((sink, capacity));
                }
            }

            if (sinks == null)
                throw new ArgumentNullException(nameof(sinks));

            // Ships without a construction manager offer no construction sinks.
            var manager = Ship.OptionalConstructionManager;

            if (manager != null)
            {
                using (var tempSinks = TempList<IResourceSink>.Alloc())
                {
                    manager.GetAllConstructionSinks(resourceType, tempSinks);

                    foreach (IResourceSink sink in tempSinks)
                    {
                        _TryAddSink(sink);
                    }
                }
            }

            foreach (BaseResourceStorage storage in BaseResourceStorage.GetAllSuppliersOnShip(Ship))
            {
                if (storage.ResourceType == resourceType && !(storage is TypedResourceGrid))
                {
                    _TryAddSink(storage);
                }
            }

            foreach (TypedResourceGrid grid in TypedResourceGrid.GetAllOnShip(Ship))
            {
                if (grid.ResourceType == resourceType)
                {
                    foreach (TypedResourceGrid.ResourceTile tile in grid)
                    {
                        _TryAddSink(tile);
                    }
                }
            }

            foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnShip(Ship))
            {
                foreach (FlexResourceGrid.ResourceTile tile in grid)
                {
                    _TryAddSink(tile);
                }
            }
        }

        /// <summary>
        /// Passes every storage except typed grids, and every tile of every typed and flex grid, to
        /// AddManualSourceCandidate, which receives the type, sink ship and output collection in
        /// args. Unlike GetAllAvailableResourceSources, grids are not filtered by type here.
        /// </summary>
        public void SearchAllAvailableResourceSources(Ship sinkShip, ID<ResourceRules> resourceType, MPValueType valueType,
            ICollection<(IResourceSource source, int available, float pathLength)> sources, Ship perspectiveShip = null)
        {
            if (sinkShip == null)
                throw new ArgumentNullException(nameof(sinkShip));

            var args = new ManualSourceSearchArgs(resourceType, valueType, sinkShip, perspectiveShip, sources);
            // The local function captures args and passes it by ref, so every call works on the
            // same args.
            void _TryAddSourceWithDistance(IResourceSource source) => AddManualSourceCandidate(source, ref args);

            foreach (BaseResourceStorage storage in BaseResourceStorage.GetAllSuppliersOnShip(Ship))
            {
                if (storage is TypedResourceGrid)
                    continue;

                _TryAddSourceWithDistance(storage);
            }

            foreach (TypedResourceGrid grid in TypedResourceGrid.GetAllOnShip(Ship))
            {
                foreach (TypedResourceGrid.ResourceTile tile in grid)
                {
                    _TryAddSourceWithDistance(tile);
                }
            }

            foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnShip(Ship))
            {
                foreach (FlexResourceGrid.ResourceTile tile in grid)
                {
                    _TryAddSourceWithDistance(tile);
                }
            }
        }

        /// <summary>
        /// Same walk as the source search, for sinks, with the source ship and output collection in
        /// args.
        /// </summary>
        public void SearchAllAvailableResourceSinks(Ship sourceShip, ID<ResourceRules> resourceType, MPValueType valueType,
            ICollection<(IResourceSink sink, int capacity, float pathLength)> sinks, Ship perspectiveShip = null)
        {
            if (sourceShip == null)
                throw new ArgumentNullException(nameof(sourceShip));

            var args = new ManualSinkSearchArgs(resourceType, valueType, sourceShip, perspectiveShip, sinks);
            void _TryAddSinkWithDistance(IResourceSink sink) => AddManualSinkCandidate(sink, ref args);

            foreach (BaseResourceStorage storage in BaseResourceStorage.GetAllSuppliersOnShip(Ship))
            {
                if (storage is TypedResourceGrid)
                {
                    continue;
                }
                else
                {
                    _TryAddSinkWithDistance(storage);
                }
            }

            foreach (TypedResourceGrid grid in TypedResourceGrid.GetAllOnShip(Ship))
            {
                foreach (TypedResourceGrid.ResourceTile tile in grid)
                {
                    _TryAddSinkWithDistance(tile);
                }
            }

            foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnShip(Ship))
            {
                foreach (FlexResourceGrid.ResourceTile tile in grid)
                {
                    _TryAddSinkWithDistance(tile);
                }
            }
        }

        /// <summary>
        /// Collects sinks with anticipated deliveries already subtracted, then picks one. The temp
        /// list is disposed afterwards, so the capacity change the inner call makes is not kept.
        /// </summary>
        public IResourceSink GetBestReceivingSink(IResourceSource source, int quantity, MPValueType valueType,
            out int bestCapacity, bool allowDifferentShips = true, bool allowAirlockTraversal = true,
            bool excludeDeconstructionQueued = false)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            using (var availableSinks = TempList<(IResourceSink, int)>.Alloc())
            {
                GetAllAvailableResourceSinks(source.ResourceType, valueType, availableSinks, true, excludeDeconstructionQueued);

                return GetBestReceivingSink(source, quantity, valueType,
                    out bestCapacity, availableSinks, allowDifferentShips, allowAirlockTraversal);
            }
        }

        /// <summary>
        /// Picks the best reachable sink from the caller's list and reduces that entry by quantity,
        /// so repeated calls on one list spread a load across sinks.
        /// </summary>
        public IResourceSink GetBestReceivingSink(IResourceSource source, int quantity, MPValueType valueType,
            out int bestCapacity, List<(IResourceSink, int)> availableSinks,
            bool allowDifferentShips = true, bool allowAirlockTraversal = true)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            int bestSinkIndex = -1;

            // The scan runs backwards and replaces only on a strictly smaller comparison, so among
            // tied sinks the one nearest the end of the list wins.
            for (int i = availableSinks.Count - 1; i >= 0; i--)
            {
                var availableSink = availableSinks[i];

                if (source.IsSinkReachable(availableSink.Item1, allowDifferentShips, allowAirlockTraversal))
                {
                    // Conveyor transfer is assumed whenever the source is on another ship than
                    // this manager's.
                    bool transferViaConveyor = source.Ship != Ship;

                    if (bestSinkIndex < 0 || ComparesSinksForReceiving(
                        availableSink, availableSinks[bestSinkIndex], quantity, transferViaConveyor) < 0)
                    {
                        bestSinkIndex = i;
                    }
                }
            }

            if (bestSinkIndex >= 0)
            {
                var (sink, capacity) = availableSinks[bestSinkIndex];
                // bestCapacity reports the entry's capacity before the deduction.
                bestCapacity = capacity;

                // Capacity 10 and quantity 4 leave the entry at 6; quantity 12 removes it.
                int remaining = bestCapacity - quantity;

                if (remaining <= 0)
                {
                    availableSinks.RemoveAt(bestSinkIndex);
                }
                else
                {
                    availableSinks[bestSinkIndex] = (sink, remaining);
                }

                return sink;
            }

            // With no reachable sink the list is left unchanged.
            bestCapacity = 0;
            return null;
        }

        #endregion
    }
}
