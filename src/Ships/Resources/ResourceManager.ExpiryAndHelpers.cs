/*
 * Keeps this ship's resource jobs and trade state current during simulation ticks, and supplies
 * the search and sorting helpers used when planning transfers. Manual transfer jobs and salvage
 * jobs are scanned each tick. A fractional accumulator and a rotating start index spread the
 * costly reachability checks over several ticks. Finished jobs are removed later through the
 * ship-keyed deterministic queue. Pre-purchased resources are refunded once the buying ship leaves
 * the simulation or moves out of range, and manual jobs follow their sink when the ship splits.
 * The remaining helpers gather nearby ships, nuggets and crew, keep price lists sorted, and keep
 * the static source indices in sync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Halfling;
using Halfling.Diagnostics;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Data;
using Garvetix.Game;
using Halfling.Pooling;

namespace Garvetix.Ships.Resources
{
    internal partial class ResourceManager : PermanentShipComponent, ResourceTransferJob.IResourceManagerMembers
    {
        /// <summary>
        /// Splits manual jobs by whether their request has a confirmed amount above zero. Each job
        /// is first tested for completion. Otherwise its request is cut back so it never asks for
        /// more than the source still holds or than the job already has in hand.
        /// </summary>
        private void ExpireManualTransferJobs(Time dt)
        {
            if (_manualTransferJobs.Count == 0)
            {
                // Clearing the accumulator here stops a leftover fraction from an earlier busy
                // period triggering an expensive check as soon as jobs appear again.
                _accumulatedManualJobExpensiveChecks = 0;
                return;
            }
            // Pooled lists are taken only when an entry is actually added, so a tick where a
            // category is empty allocates nothing for it.
            TempList<ResourceTransferJob> normalJobs = null;
            TempList<ResourceTransferJob> pendingJobs = null;
            TempList<ResourceTransferJob> toRemove = null;
            for (int i = 0; i < _manualTransferJobs.Count; i++)
            {
                ResourceTransferJob job = _manualTransferJobs[i];
                if (job.ResourcesRequested.Confirmed > 0)
                    (normalJobs ?? (normalJobs = TempList<ResourceTransferJob>.Alloc())).Add(job);
                else
                    (pendingJobs ?? (pendingJobs = TempList<ResourceTransferJob>.Alloc())).Add(job);
            }

            if (normalJobs != null)
            {
                // The rule value is used as a rate per job per unit of time. For example, 4 jobs,
                // dt 0.5 and a rule value of 0.25 add 0.5, so one expensive check becomes due
                // every second tick.
                _accumulatedManualJobExpensiveChecks += normalJobs.Count * (float)dt * GameApp.Rules.Crew.ManualTransferJobExpensiveCheckInterval;
                // Only the whole part is spent this tick; the fraction stays in the accumulator.
                // For example, 1.7 gives 1 check and leaves 0.7.
                int numExpensiveChecks = (int)_accumulatedManualJobExpensiveChecks;
                _accumulatedManualJobExpensiveChecks -= numExpensiveChecks;
                // The window is [next, end). With next 3 and 2 checks, jobs at indices 3 and 4 get
                // the expensive path this tick.
                int endExpensiveCheckIndex = _nextManualJobExpensiveCheckIndex + numExpensiveChecks;
                for (int i = 0; i < normalJobs.Count; i++)
                {
                    ResourceTransferJob job = normalJobs[i];
                    bool isExpensiveCheck = i >= _nextManualJobExpensiveCheckIndex && i < endExpensiveCheckIndex;
                    // Non-active jobs are judged on confirmed values, and active ones on displayed
                    // values.
                    if (job.GetFinished(job.IsNonActive ? MPValueType.Confirmed : MPValueType.Displayed, isExpensiveCheck))
                    {
                        (toRemove ?? (toRemove = TempList<ResourceTransferJob>.Alloc())).Add(job);
                        // Finished jobs skip the clamping below and go to the deferred removal
                        // list.
                        continue;
                    }
                    if (job.Source == null)
                        continue;
                    // A source in another simulation, or a sink found unreachable on an expensive
                    // check, shrinks the request to what is already in hand, so nothing more is
                    // picked up.
                    if (job.Source.Sim != Sim || (isExpensiveCheck && !job.Source.IsSinkReachable(job.Sink, true, true)))
                        job.ResourcesRequested = new MPValue<int>(job.ResourcesInHand);
                    else if (job.ResourcesRequested.Confirmed - job.ResourcesInHand > job.Source.Resources)
                        job.ResourcesRequested = new MPValue<int>(job.Source.Resources + job.ResourcesInHand);
                }
                // The next window starts where this one ended, or wraps to 0 once the end reaches
                // the job count, so checks rotate through the list across ticks.
                _nextManualJobExpensiveCheckIndex = endExpensiveCheckIndex < normalJobs.Count ? endExpensiveCheckIndex : 0;
            }
            else
                _accumulatedManualJobExpensiveChecks = 0;

            // Jobs without a confirmed request never get the expensive check. They are compared on
            // displayed values and rebuilt with a second argument of 0, not the single-value form
            // used above.
            if (pendingJobs != null)
            {
                for (int i = 0; i < pendingJobs.Count; i++)
                {
                    ResourceTransferJob job = pendingJobs[i];
                    if (job.GetFinished(job.IsNonActive ? MPValueType.Confirmed : MPValueType.Displayed, false))
                    {
                        (toRemove ?? (toRemove = TempList<ResourceTransferJob>.Alloc())).Add(job);
                        continue;
                    }
                    if (job.Source == null)
                        continue;
                    if (job.Source.Sim != Sim)
                        job.ResourcesRequested = new MPValue<int>(job.ResourcesInHand, 0);
                    else if (job.ResourcesRequested.Displayed - job.ResourcesInHand > job.Source.Resources)
                        job.ResourcesRequested = new MPValue<int>(job.Source.Resources + job.ResourcesInHand, 0);
                }
            }

            // The toRemove list is not disposed here because the deferred lambda still reads it
            // and disposes it after removal.
            normalJobs?.Dispose();
            pendingJobs?.Dispose();
            if (toRemove != null)
                RemoveManualJobsMarkedForRemoval(toRemove);

            void RemoveManualJobsMarkedForRemoval(TempList<ResourceTransferJob> jobs)
            {
                // As with salvage jobs, removal is deferred through the deterministic queue keyed
                // by ship ID, so the manual list is not changed mid-iteration and the order
                // matches across peers. The list goes back to the pool once its jobs are removed.
                Sim.EnqueueDeterministic(Ship.UniqueID, () =>
                {
                    for (int i = 0; i < jobs.Count; i++)
                        RemoveManualTransferJob(jobs[i]);
                    jobs.Dispose();
                });
            }
        }

        /// <summary>
        /// Enabled jobs share the same amortized expensive-check scheme as manual jobs. Disabled
        /// jobs get only the cheap finish test and stay in the list until that test passes.
        /// </summary>
        private void ExpireSalvageJobs(Time dt)
        {
            if (_salvageJobs.Count == 0)
            {
                _accumulatedSalvageJobExpensiveChecks = 0;
                return;
            }
            TempList<SalvageJob> normalJobs = null;
            TempList<SalvageJob> toRemove = null;
            for (int i = 0; i < _salvageJobs.Count; i++)
            {
                SalvageJob job = _salvageJobs[i];
                if (job.Enabled.Confirmed)
                    (normalJobs ?? (normalJobs = TempList<SalvageJob>.Alloc())).Add(job);
                else
                    (toRemove ?? (toRemove = TempList<SalvageJob>.Alloc())).Add(job);
            }

            if (normalJobs != null)
            {
                // The accrual matches the manual case: job count × dt × rule value, with the
                // fraction carried over to later ticks.
                _accumulatedSalvageJobExpensiveChecks += normalJobs.Count * (float)dt * GameApp.Rules.Crew.SalvageJobExpensiveCheckInterval;
                int numExpensiveChecks = (int)_accumulatedSalvageJobExpensiveChecks;
                _accumulatedSalvageJobExpensiveChecks -= numExpensiveChecks;
                int endExpensiveCheckIndex = _nextSalvageJobExpensiveCheckIndex + numExpensiveChecks;
                for (int i = 0; i < normalJobs.Count; i++)
                {
                    bool isExpensiveCheck = i >= _nextSalvageJobExpensiveCheckIndex && i < endExpensiveCheckIndex;
                    SalvageJob job = normalJobs[i];
                    // Removal goes through the deterministic queue rather than directly, so
                    // _salvageJobs is not changed during this scan and the order matches across
                    // peers.
                    if (job.GetFinished(isExpensiveCheck))
                        RemoveSalvageJobs(job);
                }
                _nextSalvageJobExpensiveCheckIndex = endExpensiveCheckIndex < normalJobs.Count ? endExpensiveCheckIndex : 0;
            }
            else
                _accumulatedSalvageJobExpensiveChecks = 0;

            // Disabled jobs that are not yet finished are left in place and tested again on the
            // next tick.
            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                {
                    SalvageJob job = toRemove[i];
                    if (job.GetFinished(false))
                        RemoveSalvageJobs(job);
                }
            }

            // Both lists can go back to the pool at once because each queued removal captures only
            // its own job, not a list.
            normalJobs?.Dispose();
            toRemove?.Dispose();

            void RemoveSalvageJobs(SalvageJob sj)
            {
                Sim.EnqueueDeterministic(Ship.UniqueID, () =>
                {
                    RemoveSalvageJob(sj);
                });
            }
        }

        /// <summary>
        /// Finds each ship holding pre-purchased resources that has left the simulation or is at
        /// least the warning distance away. The cost of all its price lists is credited to that
        /// ship's player, and its entry is dropped.
        /// </summary>
        private void RefundExpiredPrePurchasedResources()
        {
            if (_prePurchasedResources.Count == 0)
                return;
            // Ships are gathered first because removing dictionary entries while enumerating its
            // keys would invalidate the enumerator.
            using (TempList<Ship> toRemove = TempList<Ship>.Alloc())
            {
                float maxDist = GameApp.Rules.Crew.LoseHomeShipWarningDistance;
                foreach (Ship ship in _prePurchasedResources.Keys)
                {
                    // The distance is measured between the two bounding circles, not between ship
                    // centers.
                    if (!ship.ExistsInSim(Sim, false, false) || ship.DetWorldBoundingCircle.DistanceTo(Ship.DetWorldBoundingCircle) >= maxDist)
                        toRemove.Add(ship);
                }

                foreach (Ship ship in toRemove)
                {
                    int totalCost = 0;
                    // The cost is quantity × price summed over every resource type. For example,
                    // [(3,10),(2,20)] gives 30 + 40 = 70.
                    foreach (List<(int quantity, int price)> list in _prePurchasedResources[ship].Values)
                        totalCost += GetTotalResourceListCost(list);
                    Game.GetPlayerState(ship.Metadata.PlayerIndex, true).AddMoney(totalCost);
                    _prePurchasedResources.Remove(ship);
                }
            }
        }

        /// <summary>
        /// Moves each manual job whose sink now belongs to newShip out of oldShip's job set, this
        /// manager's list and its ID map. The job is then added to newShip's equivalents, and
        /// newShip's ManualJobAdded is raised.
        /// </summary>
        private void OnShipSplitting(Ship oldShip, Ship newShip)
        {
            // Matching jobs are collected before any are moved, because removing from
            // _manualTransferJobs inside the foreach would break enumeration.
            using (TempList<ResourceTransferJob> jobsInSplit = TempList<ResourceTransferJob>.Alloc())
            {
                foreach (ResourceTransferJob job in _manualTransferJobs)
                {
                    if (job.Sink.Ship == newShip)
                        jobsInSplit.Add(job);
                }
                for (int i = 0; i < jobsInSplit.Count; i++)
                {
                    ResourceTransferJob job = jobsInSplit[i];
                    oldShip.Jobs.RemoveJob(job, false);
                    bool removed = _manualTransferJobs.Remove(job);
                    // The list and the ID map must hold the same jobs; either assert failing means
                    // they have drifted apart.
                    Debug.Assert(removed);
                    removed = _manualTransferJobsByID.Remove(job.ManualID.Value);
                    Debug.Assert(removed);
                    newShip.Jobs.AddJob(job);
                    newShip.Resources._manualTransferJobs.Add(job);
                    newShip.Resources._manualTransferJobsByID.Add(job.ManualID.Value, job);
                    newShip.Resources.ManualJobAdded?.Invoke(job);
                }
                // Both managers' job counts changed, so each needs its fixed-update state
                // recomputed.
                SetNeedsRefreshFixedUpdatingEnabled();
                newShip.Resources.SetNeedsRefreshFixedUpdatingEnabled();
            }
        }

        /// <summary>
        /// Fills the list with same-player ships whose bounds meet this ship's bounding circle
        /// inflated by the warning distance, sorted nearest first.
        /// </summary>
        private void GetUsableConstructionResourceShips(List<Ship> ships)
        {
            Circle detectionArea = Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
            Sim.Ships.DetFindIntersectingWith(detectionArea, ships, false, Ship.IsJunk, s => s.IsSamePlayerAs(Ship));
            // A ship with no parts is added explicitly if the query did not return it.
            if (Ship.Parts.Count == 0 && !ships.Contains(Ship))
                ships.Add(Ship);
            // Squared distances give the same order as real distances without a square root.
            ships.Sort((s1, s2) =>
            {
                float d1 = s1.DetWorldCenter.DistanceSquaredTo(Ship.DetWorldCenter);
                float d2 = s2.DetWorldCenter.DistanceSquaredTo(Ship.DetWorldCenter);
                return d1.CompareTo(d2);
            });
        }

        /// <summary>
        /// Collects nuggets of one type within the same inflated circle. The game mode can exclude
        /// nuggets flagged as belonging to a player.
        /// </summary>
        private void GetUsableConstructionResourceNuggets(ID<ResourceRules> resourceType, List<Nugget> nuggets, bool nearestFirst)
        {
            Circle detectionArea = Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
            if (Sim.Mode.DontUsePlayerNuggetsForConstruction(Ship))
                Sim.Nuggets.DetFindIntersectingWith(resourceType, detectionArea, nuggets, n => (n.Flags & NuggetFlags.BelongsToPlayer) == NuggetFlags.None);
            else
                Sim.Nuggets.DetFindIntersectingWith(resourceType, detectionArea, nuggets);
            if (nearestFirst)
            {
                nuggets.Sort((n1, n2) =>
                {
                    float d1 = n1.DetWorldLocation.DistanceSquaredTo(Ship.DetWorldCenter);
                    float d2 = n2.DetWorldLocation.DistanceSquaredTo(Ship.DetWorldCenter);
                    return d1.CompareTo(d2);
                });
            }
        }

        /// <summary>
        /// Collects same-player crew carrying the given type, both drifting in space inside the
        /// circle and aboard each usable ship. Crew with no home ship fail the ?? false test and
        /// are skipped.
        /// </summary>
        private void GetUsableConstructionResourceCrew(ID<ResourceRules> resourceType, List<CrewSoul> crew, List<Ship> usableShips, bool nearestFirst)
        {
            Circle detectionArea = Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
            using (TempList<SpaceCrew> crewList = TempList<SpaceCrew>.Alloc())
            {
                Sim.Crew.DetFindSpaceCrewIntersectingWith(detectionArea, crewList);
                for (int i = 0; i < crewList.Count; i++)
                {
                    CrewSoul c = crewList[i].Soul;
                    if (c.CarriedResource.QuantityOfType(resourceType) > 0)
                    {
                        if (c.HomeShip?.IsSamePlayerAs(Ship) ?? false)
                            crew.Add(c);
                    }
                }
            }
            for (int i = 0; i < usableShips.Count; i++)
            {
                Ship ship = usableShips[i];
                for (int j = 0; j < ship.Crew.OnShip.Count; j++)
                {
                    CrewSoul c = ship.Crew.OnShip[j].Soul;
                    if (c.CarriedResource.QuantityOfType(resourceType) > 0)
                    {
                        if (c.HomeShip?.IsSamePlayerAs(Ship) ?? false)
                            crew.Add(c);
                    }
                }
            }
            if (nearestFirst)
            {
                crew.Sort((c1, c2) =>
                {
                    float d1 = c1.Form.DetWorldLocation.DistanceSquaredTo(Ship.DetWorldCenter);
                    float d2 = c2.Form.DetWorldLocation.DistanceSquaredTo(Ship.DetWorldCenter);
                    return d1.CompareTo(d2);
                });
            }
        }

        /// <summary>
        /// Like the typed overload, but accepts any carried resource whose type appears in this
        /// ship's construction resource list.
        /// </summary>
        private void GetUsableConstructionResourceCrew(List<CrewSoul> crew, List<Ship> usableShips, bool nearestFirst)
        {
            Circle detectionArea = Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
            using (TempList<SpaceCrew> crewList = TempList<SpaceCrew>.Alloc())
            {
                Sim.Crew.DetFindSpaceCrewIntersectingWith(detectionArea, crewList);
                for (int i = 0; i < crewList.Count; i++)
                {
                    CrewSoul c = crewList[i].Soul;
                    if (c.HomeShip?.IsSamePlayerAs(Ship) ?? false)
                    {
                        // The quantity check comes first, so an empty carry is rejected before the
                        // list lookup.
                        if (c.CarriedResource.Quantity > 0 && Ship.Rules.ConstructionResources.Contains(c.CarriedResource.Type))
                            crew.Add(c);
                    }
                }
            }
            for (int i = 0; i < usableShips.Count; i++)
            {
                Ship ship = usableShips[i];
                for (int j = 0; j < ship.Crew.OnShip.Count; j++)
                {
                    CrewSoul c = ship.Crew.OnShip[j].Soul;
                    if (c.CarriedResource.Quantity > 0 && Ship.Rules.ConstructionResources.Contains(c.CarriedResource.Type))
                    {
                        if (c.HomeShip?.IsSamePlayerAs(Ship) ?? false)
                            crew.Add(c);
                    }
                }
            }
            if (nearestFirst)
            {
                crew.Sort((c1, c2) =>
                {
                    float d1 = c1.Form.DetWorldLocation.DistanceSquaredTo(Ship.DetWorldCenter);
                    float d2 = c2.Form.DetWorldLocation.DistanceSquaredTo(Ship.DetWorldCenter);
                    return d1.CompareTo(d2);
                });
            }
        }

        /// <summary>
        /// Returns ships of other players within range whose trade with this ship the game mode
        /// allows.
        /// </summary>
        private void GetBuyableConstructionResourceShips(List<Ship> ships)
        {
            Circle detectionArea = Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
            Sim.Ships.DetFindIntersectingWith(detectionArea, ships, false, false, s => !s.IsSamePlayerAs(Ship) && Sim.Mode.AllowResourceTrade(Ship, s));
        }

        /// <summary>
        /// Same search as above, then sorted by squared center distance so the nearest seller comes
        /// first.
        /// </summary>
        private void GetBuyableConstructionResourceShips(List<Ship> ships, ID<ResourceRules> resourceType)
        {
            GetBuyableConstructionResourceShips(ships);
            ships.Sort((s1, s2) =>
            {
                float d1 = s1.DetWorldCenter.DistanceSquaredTo(Ship.DetWorldCenter);
                float d2 = s2.DetWorldCenter.DistanceSquaredTo(Ship.DetWorldCenter);
                return d1.CompareTo(d2);
            });
        }

        /// <summary>
        /// Outside a simulation the refresh runs at once. Inside one, it is queued on the ship's
        /// deterministic queue. The flag makes repeat calls do nothing while it is set, so many
        /// changes in one tick cost a single refresh.
        /// </summary>
        private void SetNeedsRefreshFixedUpdatingEnabled()
        {
            if (Sim == null)
            {
                RefreshFixedUpdatingEnabled();
                return;
            }
            if (_needsRefreshFixedUpdatingEnabled)
                return;
            _needsRefreshFixedUpdatingEnabled = true;
            Sim.EnqueueDeterministic(Ship.UniqueID, RefreshFixedUpdatingEnabled);
        }

        /// <summary>
        /// Sums pickups still expected from a source across its confirmed transfer jobs, split by
        /// whether each job's sink is a construction sink. A manual job counts its confirmed
        /// request minus what it already holds, for example 8 − 3 = 5. Other jobs count their
        /// anticipated pickup.
        /// </summary>
        private static void GetAnticipatedConstructionPickups(IResourceSource source, out int totalConstruction, out int totalNonConstruction)
        {
            totalConstruction = 0;
            totalNonConstruction = 0;
            foreach (ResourceTransferJob job in ResourceTransferJob.GetTransferJobsFor(source, MPValueType.Confirmed))
            {
                int pickUp = job.IsManual ? job.ResourcesRequested.Confirmed - job.ResourcesInHand : job.AnticipatedPickUp;
                if (job.Sink.IsConstructionSink)
                    totalConstruction += pickUp;
                else
                    totalNonConstruction += pickUp;
            }
        }

        /// <summary>
        /// A source qualifies when it is a valid resource source and the sink's confirmed priority
        /// check accepts it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool CheckSource(SourceInfo source, ref SourceCheckArgs a) =>
            source.Source.IsValidResourceSource && a.sink.Sink.CheckPriority(source.Source, false, MPValueType.Confirmed);

        /// <summary>
        /// Lower SortPriority sorts first, and ties put the smaller quantity first. For example,
        /// equal priorities with quantities 4 and 9 place the 4 first.
        /// </summary>
        private static int CompareSourcesForTaking((IResourceSource source, int quantity) s1, (IResourceSource source, int quantity) s2)
        {
            int c = s1.source.SortPriority.CompareTo(s2.source.SortPriority);
            return c != 0 ? c : s1.quantity.CompareTo(s2.quantity);
        }

        /// <summary>
        /// Higher sink priority sorts first, because p2 is compared with p1. On a tie, the sink
        /// that can take more of the requested quantity wins, and then the smaller capacity.
        /// </summary>
        private static int ComparesSinksForReceiving((IResourceSink sink, int quantity) s1, (IResourceSink sink, int quantity) s2, int quantity, bool externalDelivery)
        {
            int p1 = s1.sink.GetSortPriority(externalDelivery, MPValueType.Confirmed);
            int p2 = s2.sink.GetSortPriority(externalDelivery, MPValueType.Confirmed);
            int c = p2.CompareTo(p1);
            if (c != 0)
                return c;
            // For example, with quantity 5, capacities 3 and 8 clamp to 3 and 5, so the 8 sorts
            // first. Capacities 6 and 9 both clamp to 5, so the tighter 6 sorts first.
            var q1 = Mathx.Min(s1.quantity, quantity);
            c = Mathx.Min(s2.quantity, quantity).CompareTo(q1);
            return c != 0 ? c : s1.quantity.CompareTo(s2.quantity);
        }

        /// <summary>
        /// Keeps the list sorted by ascending price with one entry per price; amounts of zero or
        /// less are ignored. For example, adding 3 at price 7 to [(2,5),(1,9)] inserts at index 1.
        /// Adding at price 5 instead raises the first entry to 5 units.
        /// </summary>
        private static void AddToResourceList(List<(int quantity, int price)> list, int amount, int price)
        {
            if (amount <= 0)
                return;
            for (int i = 0; i < list.Count; i++)
            {
                if (price == list[i].price)
                {
                    list[i] = (list[i].quantity + amount, price);
                    return;
                }
                if (price < list[i].price)
                {
                    list.Insert(i, (amount, price));
                    return;
                }
            }
            list.Add((amount, price));
        }

        /// <summary>
        /// Takes units from the end, which holds the highest price, until the amount is met or the
        /// list is empty. It returns how many units were taken, which can be fewer than asked for.
        /// For example, taking 5 from [(2,5),(4,9)] gives refund 4×9 + 1×5 = 41 and leaves [(1,5)].
        /// </summary>
        private static int RemoveFromResourceList(List<(int quantity, int price)> list, int amount, out int refund)
        {
            Debug.Assert(amount > 0);
            refund = 0;
            int removed = 0;
            for (int i = list.Count - 1; i >= 0 && amount > 0; i--)
            {
                int toRemove = Mathx.Min(list[i].quantity, amount);
                refund += toRemove * list[i].price;
                amount -= toRemove;
                removed += toRemove;
                // An entry that is used up is deleted rather than left at quantity 0, so the price
                // list holds no empty entries.
                if (toRemove >= list[i].quantity)
                    list.RemoveAt(i);
                else
                    list[i] = (list[i].quantity - toRemove, list[i].price);
            }
            return removed;
        }

        private static int GetTotalResourceListAmount(List<(int quantity, int price)> list)
        {
            int total = 0;
            for (int i = 0; i < list.Count; i++)
                total += list[i].quantity;
            return total;
        }

        /// <summary>
        /// Adds quantity × price over the list; the refund path uses this to price a ship's whole
        /// holding.
        /// </summary>
        private static int GetTotalResourceListCost(List<(int quantity, int price)> list)
        {
            int total = 0;
            for (int i = 0; i < list.Count; i++)
                total += list[i].quantity * list[i].price;
            return total;
        }

        /// <summary>
        /// ConditionalWeakTable ties each entry's lifetime to its key object, so these lookups do
        /// not keep sources or sinks alive.
        /// </summary>
        private static readonly ConditionalWeakTable<IResourceSource, SourceInfo> s_infosBySource = new ConditionalWeakTable<IResourceSource, SourceInfo>();
        private static readonly ConditionalWeakTable<IResourceSink, SinkInfo> s_infosBySink = new ConditionalWeakTable<IResourceSink, SinkInfo>();
        /// <summary>
        /// This static index is shared by every manager and keyed first by resource type. The
        /// concurrent dictionary allows lookups from several threads.
        /// </summary>
        private static readonly ConcurrentDictionary<ID<ResourceRules>, ConditionalWeakTable<ContiguousPathSet, TempList<SourceInfo>>> s_pathSetSources = new ConcurrentDictionary<ID<ResourceRules>, ConditionalWeakTable<ContiguousPathSet, TempList<SourceInfo>>>();

        /// <summary>
        /// Detaches a source's info from every tile in its rectangle, covering x in [Left, Right)
        /// and y in [Top, Bottom). A missing type map or tile entry throws, because the index is
        /// out of sync with the source. Tiles left with no sources are removed and their lists
        /// returned to the pool.
        /// </summary>
        private void RemoveSourceFromTiles(ID<ResourceRules> resourceType, ref SourceRemovalArgs a)
        {
            if (!_tileSources.TryGetValue(resourceType, out Dictionary<IntVector2, TempList<SourceInfo>> tiles))
                throw new InvalidOperationException("Source was not associated with its tiles.");
            for (int y = a.rect.Top; y < a.rect.Bottom; y++)
            {
                for (int x = a.rect.Left; x < a.rect.Right; x++)
                {
                    IntVector2 tile = new IntVector2(x, y);
                    if (!tiles.TryGetValue(tile, out TempList<SourceInfo> sources))
                        throw new InvalidOperationException("Source was not associated with one of its tiles.");
                    sources.Remove(a.info);
                    if (sources.Count == 0)
                    {
                        tiles.Remove(tile);
                        sources.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Does the same for each contiguous path set that held the source, using the static
        /// per-type table. Emptied sets are removed and their pooled lists disposed.
        /// </summary>
        private void RemoveSourceFromPathSets(ID<ResourceRules> resourceType, ref SourceRemovalArgs a)
        {
            if (!s_pathSetSources.TryGetValue(resourceType, out ConditionalWeakTable<ContiguousPathSet, TempList<SourceInfo>> sets))
                throw new InvalidOperationException("Source was not associated with its set.");
            foreach (ContiguousPathSet set in a.sets)
            {
                if (!sets.TryGetValue(set, out TempList<SourceInfo> sources))
                    throw new InvalidOperationException("Source was not associated with its set.");
                sources.Remove(a.info);
                if (sources.Count == 0)
                {
                    sets.Remove(set);
                    sources.Dispose();
                }
            }
        }

        /// <summary>
        /// Adds a source of the wanted type that is valid for manual transfer and reachable, either
        /// externally or through a contiguous airlock. It is added only if stock remains after the
        /// pickups already expected. The perspective ship's manager, or this one, supplies that
        /// figure. For example, 10 held with 4 expected leaves 6.
        /// </summary>
        private void AddManualSourceCandidate(IResourceSource source, ref ManualSourceSearchArgs a)
        {
            if (source.ResourceType != a.resourceType || !source.IsValidManualResourceSource)
                return;
            if (!source.AllowExternalPickup && !Airlock.HasContiguousWith(source.Part))
                return;
            int anticipatedPickUp = (a.perspectiveShip ?? Ship).Resources.GetAnticipatedPickUp(source, a.valueType);
            int available = source.Resources - anticipatedPickUp;
            if (available > 0)
            {
                // The source center is local to this ship, so it is moved to world space before
                // measuring to the sink ship's center.
                float distance = Ship.DetTransformPointToWorld(source.Center).DistanceTo(a.sinkShip.DetWorldCenter);
                a.sources.Add((source, available, distance));
            }
        }

        /// <summary>
        /// Adds a sink whose manual receivable type matches the wanted type or is the default ID.
        /// It must accept external delivery or have a contiguous airlock. It is added only if it
        /// has room after deliveries already expected, for example capacity 12 with 5 expected
        /// leaves 7.
        /// </summary>
        private void AddManualSinkCandidate(IResourceSink sink, ref ManualSinkSearchArgs a)
        {
            ID<ResourceRules>? receivableType = sink.GetManualReceivableResourceType(a.valueType);
            if (receivableType != a.resourceType && receivableType != default(ID<ResourceRules>))
                return;
            if (!sink.AllowExternalDelivery && !Airlock.HasContiguousWith(sink.Part))
                return;
            int anticipatedDelivery = (a.perspectiveShip ?? Ship).Resources.GetAnticipatedDelivery(sink, a.valueType);
            int capacity = sink.GetRemainingCapacity(a.resourceType, false) - anticipatedDelivery;
            if (capacity > 0)
            {
                float distance = Ship.DetTransformPointToWorld(sink.Center).DistanceTo(a.sourceShip.DetWorldCenter);
                a.sinks.Add((sink, capacity, distance));
            }
        }
    }
}
