/*
 * Takes resources for construction and moves them toward construction sinks, drawing on a fixed
 * order of supplies and stopping as soon as the requested amount is covered. The supplies are
 * usable nuggets, other ships' sources, crew carrying the resource type, deconstruction nuggets,
 * and stock this Ship has bought from other ships. SpendConstructionResources and
 * RemoveBoughtConstructionResources subtract directly from sources, while
 * TransferConstructionResourcesTo schedules transfer jobs to a sink. The explicit
 * ResourceTransferJob.IResourceManagerMembers members keep the requested and anticipated delivery
 * and pickup counters that transfer jobs report into, and track waiting crew priorities per
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Halfling;
using Halfling.Collections;
using Halfling.Pooling;

namespace Garvetix.Ships.Resources
{
    internal partial class ResourceManager : PermanentShipComponent, ResourceTransferJob.IResourceManagerMembers
    {
        /// <summary>
        /// Consumes the amount at once, with no transfer jobs, in four tiers: usable nuggets,
        /// sources on usable ships, crew carrying the type, then sellers holding purchases for this
        /// Ship. Each tier returns as soon as amount reaches zero. If all tiers run out, the method
        /// throws, and by then every earlier tier has already been debited.
        /// </summary>
        public void SpendConstructionResources(ID<ResourceRules> resourceType, int amount)
        {
            if (amount < 0)
                throw new ArgumentOutOfRangeException(nameof(amount));
            // Zero returns before any list is allocated or any source is touched.
            if (amount == 0) return;

            // Each using declaration returns its temp list when the method exits, including early
            // returns and the final throw.
            using var buildFromNuggets = TempList<Nugget>.Alloc();
            GetUsableConstructionResourceNuggets(resourceType, buildFromNuggets, true);
            foreach (var nugget in buildFromNuggets)
            {
                // The value returned by SubtractResources is what gets deducted, so a source
                // yielding less keeps amount higher. For example, amount 10 with a nugget of
                // quantity 4 asks for 4 and leaves 6.
                amount -= ((IResourceSource)nugget).SubtractResources(Mathx.Min(amount, nugget.Quantity));
                if (amount <= 0) return;
            }

            using var buildFromShips = TempList<Ship>.Alloc();
            // This ship list is also passed to the crew lookup further down.
            GetUsableConstructionResourceShips(buildFromShips);

            foreach (var ship in buildFromShips)
            {
                using var sources = TempList<(IResourceSource, int)>.Alloc();
                ship.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, sources, false);
                // CompareSourcesForTaking decides which of a ship's sources is drained first.
                sources.Sort(CompareSourcesForTaking);

                for (int i = 0; i < sources.Count; i++)
                {
                    var (source, amountAvailable) = sources[i];
                    amount -= source.SubtractResources(Mathx.Min(amount, amountAvailable));
                    if (amount <= 0) return;
                }
            }

            using var buildFromCrew = TempList<CrewSoul>.Alloc();
            GetUsableConstructionResourceCrew(resourceType, buildFromCrew, buildFromShips, true);
            foreach (var crewSoul in buildFromCrew)
            {
                var quantity = crewSoul.CarriedResource.QuantityOfType(resourceType);
                // The crew is taken off its transfer job before the load shrinks. It is put back
                // only if something is still carried, so a crew whose load is emptied is left
                // without that job.
                var resourceTransferJob = crewSoul.Job as ResourceTransferJob;
                resourceTransferJob?.UnassignCrew(crewSoul);
                var subtractedQuantity = Mathx.Min(quantity, amount);
                crewSoul.CarriedResource = crewSoul.CarriedResource.SubtractQuantity(subtractedQuantity);
                if (crewSoul.CarriedResource.Quantity > 0 && resourceTransferJob != null)
                    resourceTransferJob.AssignCrew(crewSoul);
                amount -= subtractedQuantity;
                if (amount <= 0) return;
            }

            using var buyFromShips = TempList<Ship>.Alloc();
            GetBuyableConstructionResourceShips(buyFromShips, resourceType);

            foreach (var ship in buyFromShips)
            {
                // Only ships whose pre-purchase table has an entry keyed by this Ship and this
                // resource type qualify.
                if (ship.Resources._prePurchasedResources.TryGetValue(Ship, out var listOfType) &&
                    listOfType.TryGetValue(resourceType, out var list))
                {
                    using var sources = TempList<(IResourceSource, int)>.Alloc();
                    ship.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, sources,
                        false);
                    sources.Sort(CompareSourcesForTaking);
                    // totalPurchased caps what one seller can give across all its sources. For
                    // example, with purchased 5, amount 8 and sources of 3 and 4, the first source
                    // gives 3, then min(5, 2, 4) = 2, and the loop stops with amount 3.
                    var totalPurchased = GetTotalResourceListAmount(list);
                    for (int i = 0; i < sources.Count && totalPurchased > 0; i++)
                    {
                        var (source, availableAmount) = sources[i];
                        var subtractAmount = Mathx.Min(Mathx.Min(amount, totalPurchased), availableAmount);
                        var subtracted = source.SubtractResources(subtractAmount);
                        amount -= subtracted;
                        totalPurchased -= subtracted;
                        if (amount <= 0) return;
                    }
                }
            }

            // This is reached only when every tier is exhausted and amount is still positive.
            throw new InvalidOperationException("Tried to spend more resources than we had.");
        }

        /// <summary>
        /// Unlike the spend path, this schedules transfers to the sink instead of subtracting. The
        /// order is: crew, this ship's deconstruction nuggets, carrier ships, usable nuggets, then
        /// purchases ordered by unit price. If supplies run out, the method ends without throwing,
        /// and the unmet part is simply not scheduled.
        /// </summary>
        public void TransferConstructionResourcesTo(ID<ResourceRules> resourceType, int amount, IResourceSink sink)
        {
            // Frees mw units on a nugget by cancelling its confirmed non-construction transfer
            // jobs in ManualID order. Each Cancel returns how much it released, and a non-positive
            // mw cancels nothing.
            void _CancelNonConstructionTransfers(Nugget source, int mw)
            {
                if (mw <= 0) return;
                foreach (var resourceTransferJob in ResourceTransferJob.GetTransferJobsFor(source, MPValueType.Confirmed)
                             .OrderBy(rtj => rtj.ManualID))
                {
                    if (resourceTransferJob.Sink.IsConstructionSink) continue;
                    mw -= resourceTransferJob.Cancel(mw);
                    if (mw <= 0) return;
                }
            }

            if (sink == null) throw new ArgumentNullException(nameof(sink));
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            if (amount == 0) return;

            using var carriersList = TempList<Ship>.Alloc();
            GetUsableConstructionResourceShips(carriersList);
            using var carryFromCrew = TempList<CrewSoul>.Alloc();
            GetUsableConstructionResourceCrew(resourceType, carryFromCrew, carriersList, true);
            foreach (var crewSoul in carryFromCrew)
            {
                // Crew already delivering to a construction sink are left alone rather than
                // redirected.
                if (crewSoul.Job is ResourceTransferJob { Sink.IsConstructionSink: true }) continue;

                var quantity = crewSoul.CarriedResource.QuantityOfType(resourceType);
                // Whatever job the crew holds is dropped here and never restored, unlike the spend
                // path.
                crewSoul.Job?.UnassignCrew(crewSoul);
                var subtractedQuantity = Mathx.Min(quantity, amount);
                CarriedResourceTransfer(crewSoul, sink, subtractedQuantity);
                amount -= subtractedQuantity;
                if (amount <= 0) return;
            }

            // This is null when the ship has no construction manager, and then the deconstruction
            // tier is skipped.
            var deconstructionResources = Ship.OptionalConstructionManager;
            if (deconstructionResources != null)
            {
                for (int i = 0; i < deconstructionResources.DeconstructionNuggets.Count; i++)
                {
                    var nugget = deconstructionResources.DeconstructionNuggets[i];
                    // Only nuggets of the requested type that belong to the same Sim as this
                    // manager are used.
                    if (nugget.ResourceType != resourceType || nugget.Sim != Sim) continue;

                    GetAnticipatedConstructionPickups(nugget, out var requestedPickup, out var anticipatedPickup);
                    // Example: quantity 10 and requestedPickup 3 give 7 available. With amount 6,
                    // 6 is taken. With anticipatedPickup 4, only 3 are still free, so 3 units of
                    // non-construction transfers are cancelled.
                    var quantityAvailableToTake = nugget.Quantity - requestedPickup;
                    if (quantityAvailableToTake <= 0) continue;
                    var amountTaken = Mathx.Min(quantityAvailableToTake, amount);

                    var stillAvailableForThisNugget = quantityAvailableToTake - anticipatedPickup;
                    // When the take fits within what is still free, this is zero or negative and
                    // nothing is cancelled.
                    var missingResources = amountTaken - stillAvailableForThisNugget;
                    _CancelNonConstructionTransfers(nugget, missingResources);

                    // Every scheduled transfer gets its own new global job ID from Ship.Jobs.
                    ManualResourceTransfer(nugget, sink, amountTaken, false, TradeType.None, 0, false, true,
                        Ship.Jobs.AllocGlobalJobID());
                    amount -= amountTaken;
                    if (amount <= 0) return;
                }
            }

            using (var sourcesList = TempList<(IResourceSource, int)>.Alloc())
            {
                foreach (var ship in carriersList)
                {
                    ship.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, sourcesList,
                        true);
                    sourcesList.Sort(CompareSourcesForTaking);
                    for (int i = 0; i < sourcesList.Count; i++)
                    {
                        var (source, sourceQuantity) = sourcesList[i];
                        // A source is skipped only when it neither allows external pickup nor can
                        // reach the sink.
                        if (!source.AllowExternalPickup &&
                            !source.IsSinkReachable(sink, true, true)) continue;
                        var pickUpAmount = Mathx.Min(amount, sourceQuantity);
                        ManualResourceTransfer(source, sink, pickUpAmount, false, TradeType.None, 0, false, true,
                            Ship.Jobs.AllocGlobalJobID());
                        amount -= pickUpAmount;
                        if (amount <= 0) return;
                    }

                    // The list is reused for every carrier ship, so it is emptied before the next
                    // ship's sources are gathered.
                    sourcesList.Clear();
                }
            }

            using (var buildFromNuggets = TempList<Nugget>.Alloc())
            {
                GetUsableConstructionResourceNuggets(resourceType, buildFromNuggets, true);
                foreach (var nugget in buildFromNuggets)
                {
                    // The same requested and anticipated pickup accounting as for deconstruction
                    // nuggets applies here.
                    GetAnticipatedConstructionPickups(nugget, out var requestedPickup, out var anticipatedPickup);
                    var quantityAvailableToTake = nugget.Quantity - requestedPickup;
                    if (quantityAvailableToTake <= 0) continue;
                    var amountTaken = Mathx.Min(quantityAvailableToTake, amount);

                    var stillAvailableForThisNugget = quantityAvailableToTake - anticipatedPickup;
                    var missingResources = amountTaken - stillAvailableForThisNugget;
                    _CancelNonConstructionTransfers(nugget, missingResources);

                    ManualResourceTransfer(nugget, sink, amountTaken, false, TradeType.None, 0, false, true,
                        Ship.Jobs.AllocGlobalJobID());
                    amount -= amountTaken;
                    if (amount <= 0) return;
                }
            }

            // Mixes two kinds of supply, told apart by the switch below. One is this manager's
            // sell-back or pre-purchased-return jobs that have crew. The other is seller ships
            // holding purchases for this Ship.
            using var shipSources = TempList<(object source, int quantityAvailable, int unitPrice)>.Alloc();

            foreach (var rtj in _manualTransferJobs)
            {
                // Only jobs of the requested type, with a sell-back or pre-purchased-return trade
                // type and at least one assigned crew, qualify.
                if (rtj.ResourceType != resourceType || rtj.TradeType is not (TradeType.SellBack or TradeType.PrePurchasedReturn) ||
                    rtj.AssignedCrew.Count <= 0) continue;
                var resourcesLeft = rtj.ResourcesRequested.GetValue(MPValueType.Confirmed);
                if (resourcesLeft <= 0) continue;

                shipSources.Add((source: rtj, quantityAvailable: rtj.ResourcesRequested.Confirmed,
                    unitPrice: rtj.PricePerResource));
            }

            using var buyFromShips = TempList<Ship>.Alloc();
            GetBuyableConstructionResourceShips(buyFromShips, resourceType);
            foreach (var ship in buyFromShips)
            {
                if (ship.Resources._prePurchasedResources.TryGetValue(Ship, out var listOfType) &&
                    listOfType.TryGetValue(resourceType, out var list))
                {
                    // Each entry pairs a quantity with the unit price paid. Entries with no
                    // quantity left are ignored.
                    foreach (var (totalAmount, unitPrice) in list)
                    {
                        if (totalAmount <= 0) continue;
                        shipSources.Add((source: ship, quantityAvailable: totalAmount, unitPrice: unitPrice));
                    }
                }
            }

            foreach (var (shipOrTransferJob, quantityAvailable, unitPrice) in
                shipSources.OrderBy(b => b.unitPrice))
            {
                // left caps what this one purchase entry may supply.
                var left = quantityAvailable;
                switch (shipOrTransferJob)
                {
                    case Ship pickUpFromShip:
                        using (var sources = TempList<(IResourceSource source, int quantityAvailable)>.Alloc())
                        {
                            pickUpFromShip.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed,
                                sources, true);
                            sources.Sort(CompareSourcesForTaking);
                            for (int i = 0; i < sources.Count; i++)
                            {
                                var (source, quantityAvailableInSource) = sources[i];
                                // Example: amount 10, left 4 and a source holding 6 give a pickup
                                // of 4. Then left reaches 0 and the loop moves to the next entry.
                                var pickUpAmount = Mathx.Min(Mathx.Min(amount, left), quantityAvailableInSource);
                                ManualResourceTransfer(source, sink, pickUpAmount, false, TradeType.PrePurchased,
                                    unitPrice, false, true, Ship.Jobs.AllocGlobalJobID());
                                // The seller's pre-purchase record shrinks by what was scheduled,
                                // and the returned price is discarded.
                                pickUpFromShip.Resources.RemovePrePurchasedResources(Ship, resourceType,
                                    pickUpAmount, out _);
                                amount -= pickUpAmount;
                                if (amount <= 0) return;
                                left -= pickUpAmount;
                                if (left <= 0) break;
                            }
                        }

                        break;
                    case ResourceTransferJob pickUpFromTransferCrew:
                        // Only the first assigned crew is used. The filter above guarantees there
                        // is at least one.
                        var cs = pickUpFromTransferCrew.AssignedCrew[0];
                        var quantity = cs.CarriedResource.QuantityOfType(resourceType);
                        // A crew's load moves whole and is never split. If it exceeds what is
                        // still needed, this continue skips to the next supply in the outer
                        // foreach.
                        if (quantity > amount) continue;
                        pickUpFromTransferCrew.UnassignCrew(cs);
                        // Cancelling with Int32.MaxValue cancels everything the job still
                        // requests.
                        pickUpFromTransferCrew.Cancel(Int32.MaxValue);
                        CarriedResourceTransfer(cs, sink, quantity, TradeType.PrePurchased, unitPrice);
                        // For a sell-back, the supplier's pre-purchase record is reduced and the
                        // price recorded at purchase is credited to this ship's player.
                        if (pickUpFromTransferCrew.TradeType == TradeType.SellBack)
                        {
                            var supplierShip = pickUpFromTransferCrew.Sink.Ship;
                            if (supplierShip != null)
                            {
                                supplierShip.Resources.RemovePrePurchasedResources(Ship, resourceType,
                                    quantity, out var priceAtPurchase);
                                Game.GetPlayerState(Ship.Metadata.PlayerIndex, true).AddMoney(priceAtPurchase);
                            }
                        }

                        amount -= quantity;
                        if (amount > 0) continue;
                        return;
                    default:
                        // Only Ship and ResourceTransferJob values are ever added to the list, so
                        // any other type is rejected.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }


        /// <summary>
        /// Subtracts directly from sources on ships that offer the type for purchase, without
        /// checking pre-purchase records. If supply falls short, it throws after the ships visited
        /// have already been debited.
        /// </summary>
        public void RemoveBoughtConstructionResources(ID<ResourceRules> resourceType, int amount)
        {
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            if (amount == 0) return;
            using var done = TempList<Ship>.Alloc();
            using var sources = TempList<(IResourceSource, int)>.Alloc();
            GetBuyableConstructionResourceShips(done, resourceType);
            foreach (var ship in done)
            {
                ship.Resources.GetAllAvailableResourceSources(resourceType, MPValueType.Confirmed, sources,
                    false);
                sources.Sort(CompareSourcesForTaking);
                for (int i = 0; i < sources.Count && amount > 0; i++)
                {
                    var (source, quantityAvailable) = sources[i];
                    amount -= source.SubtractResources(Mathx.Min(amount, quantityAvailable));
                }

                // The sources list is shared across ships, so it is cleared after each one.
                sources.Clear();
            }

            if (amount > 0)
            {
                throw new InvalidOperationException("Tried to buy more resources than were available.");
            }
        }


        /// <summary>
        /// Pushes the amount into this manager's sinks in ComparesSinksForReceiving order, each
        /// sink taking up to the quantity listed for it. Nothing is thrown. What could not be
        /// placed stays in amount for the caller. For example, 7 with sinks of 5 and 1 leaves 1.
        /// </summary>
        public void ReturnConstructionResources(ID<ResourceRules> resourceType, ref int amount)
        {
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            if (amount == 0) return;
            using var availableSinks = TempList<(IResourceSink, int)>.Alloc();
            GetAllAvailableResourceSinks(resourceType, MPValueType.Confirmed, availableSinks, true, false,
                ignoreAllowManualReceiveToggles: true);
            availableSinks.Sort((s1, s2) => ComparesSinksForReceiving(s1, s2, 0, false));
            for (int i = 0; i < availableSinks.Count && amount > 0; i++)
            {
                var (sink, quantityAvailable) = availableSinks[i];
                amount -= sink.ReceiveResources(resourceType, Mathx.Min(amount, quantityAvailable),
                    false);
            }
        }

        /// <summary>
        /// Completes each NPC trade that still has a confirmed request, then cancels it. Returns
        /// true when at least one trade was finished, meaning confirmations must happen again.
        /// </summary>
        public bool InstantlyFinishInProgressTrades()
        {
            bool needsConfirmationAgain = false;
            foreach (var rtj in GetTransferJobs())
            {
                if (rtj.TradeType == TradeType.NpcTrade && rtj.ResourcesRequested.Confirmed > 0)
                {
                    // The sink gets the full confirmed request at once.
                    rtj.Sink.ReceiveResources(rtj.ResourceType, rtj.ResourcesRequested.Confirmed, rtj.IsSticky);
                    // The source loses only the part not already in crew hands. For example,
                    // requested 10 with 3 in hand takes 7, and Max keeps the result from going
                    // below zero.
                    rtj.Source?.SubtractResources(Mathx.Max(rtj.ResourcesRequested.Confirmed - rtj.ResourcesInHand, 0));
                    rtj.ResourcesRequested = new MPValue<int>(rtj.ResourcesInHand);
                    // A copy is iterated because UnassignCrew may change AssignedCrew during
                    // enumeration.
                    foreach (var cs in new List<CrewSoul>(rtj.AssignedCrew))
                    {
                        rtj.UnassignCrew(cs);
                        // Better to clear it than leave it randomly with some weird amount that no one can access
                        // because no one has this TradeJob assigned.
                        if (cs.CarriedResource.QuantityOfType(rtj.ResourceType) > 0)
                        {
                            // This replaces the crew's whole load, not just this resource type's
                            // share.
                            cs.CarriedResource = CarriedResource.None;
                        }
                    }

                    rtj.Cancel(Int32.MaxValue);
                    needsConfirmationAgain = true;
                }
            }

            return needsConfirmationAgain;
        }

        /// <summary>
        /// Only non-manual transfers are handled here. For manual ones, anticipated delivery moves
        /// together with requested delivery in UpdateRequestedDelivery. Interlocked keeps
        /// concurrent updates of the sink counters from losing increments.
        /// </summary>
        void ResourceTransferJob.IResourceManagerMembers.UpdateAnticipatedDelivery(IResourceSink sink,
            ID<ResourceRules> resourceType, int delta,
            bool isManual, Ship sinkShip)
        {
            if (delta == 0) return;
            if (!isManual)
            {
                var sinkInfo = GetSinkInfo(sink);
                _ = Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Displayed, delta);
                _ = Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Confirmed, delta);
                // The sink ship's per-type total changes only for sinks counted in ship deltas. It
                // is updated under a lock on the dictionary itself.
                if (sinkShip != null && sink.IncludeInShipDeltas)
                {
                    lock (sinkShip.Resources._anticipatedResourceDeliveries)
                    {
                        if (!sinkShip.Resources._anticipatedResourceDeliveries.TryGetValue(resourceType, out var old))
                        {
                            // A type with no entry starts from zero before the delta is added.
                            old = new MPValue<int>(0);
                        }

                        sinkShip.Resources._anticipatedResourceDeliveries[resourceType] = new MPValue<int>(
                            old.Displayed + delta, old.Confirmed + delta);
                    }
                }

                // The sink itself is told of the same delta after the shared counters are updated.
                sink.UpdateAnticipatedDelivery(resourceType, new MPValue<int>(delta));
            }
        }

        /// <summary>
        /// Requested delivery always moves, with separate displayed and confirmed deltas. For
        /// manual transfers, anticipated delivery, the ship total and the sink all move by the same
        /// delta.
        /// </summary>
        void ResourceTransferJob.IResourceManagerMembers.UpdateRequestedDelivery(IResourceSink sink,
            ID<ResourceRules> resourceType, MPValue<int> delta,
            bool isManual, Ship sinkShip)
        {
            // The update proceeds if either part is non-zero.
            if (delta.Displayed == 0 && delta.Confirmed == 0) return;
            var sinkInfo = GetSinkInfo(sink);
            _ = Interlocked.Add(ref sinkInfo.RequestedDelivery.Displayed, delta.Displayed);
            _ = Interlocked.Add(ref sinkInfo.RequestedDelivery.Confirmed, delta.Confirmed);
            if (isManual)
            {
                _ = Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Displayed, delta.Displayed);
                _ = Interlocked.Add(ref sinkInfo.AnticipatedDelivery.Confirmed, delta.Confirmed);
                if (sinkShip != null && sink.IncludeInShipDeltas)
                {
                    lock (sinkShip.Resources._anticipatedResourceDeliveries)
                    {
                        if (!sinkShip.Resources._anticipatedResourceDeliveries.TryGetValue(resourceType, out var old))
                        {
                            old = new MPValue<int>(0);
                        }

                        sinkShip.Resources._anticipatedResourceDeliveries[resourceType] = new MPValue<int>(
                            old.Displayed + delta.Displayed, old.Confirmed + delta.Confirmed);
                    }
                }

                sink.UpdateAnticipatedDelivery(resourceType, delta);
            }
        }

        /// <summary>
        /// Only non-manual transfers are handled here, for the same reason as anticipated delivery.
        /// The count is kept per Ship in a PerShipCount that LazyInitializer creates on first use.
        /// Unlike delivery, the source itself is not notified.
        /// </summary>
        void ResourceTransferJob.IResourceManagerMembers.UpdateAnticipatedPickUp(IResourceSource source,
            ID<ResourceRules> resourceType, int delta,
            bool isManual, Ship sourceShip)
        {
            if (delta == 0) return;
            if (!isManual)
            {
                var sourceInfo = GetSourceInfo(source);
                LazyInitializer.EnsureInitialized(ref sourceInfo.AnticipatedPickUp,
                    static () => new PerShipCount());

                // AddCount is done under a lock on the PerShipCount instance.
                lock (sourceInfo.AnticipatedPickUp)
                {
                    _ = sourceInfo.AnticipatedPickUp.AddCount(Ship, new MPValue<int>(delta, delta));
                }
                if (sourceShip != null && source.IncludeInShipDeltas)
                {
                    lock (sourceShip.Resources._anticipatedResourcePickups)
                    {
                        if (!sourceShip.Resources._anticipatedResourcePickups.TryGetValue(resourceType, out var old))
                        {
                            old = new MPValue<int>(0);
                        }

                        sourceShip.Resources._anticipatedResourcePickups[resourceType] = new MPValue<int>(
                            old.Displayed + delta, old.Confirmed + delta);
                    }
                }
            }
        }

        /// <summary>
        /// Requested pickup always moves for this Ship. For manual transfers, anticipated pickup
        /// and the source ship's per-type total also move by the same delta.
        /// </summary>
        void ResourceTransferJob.IResourceManagerMembers.UpdateRequestedPickUp(IResourceSource source,
            ID<ResourceRules> resourceType,
            MPValue<int> delta, bool isManual, Ship sourceShip)
        {
            if (delta.Displayed == 0 && delta.Confirmed == 0) return;
            var sourceInfo = GetSourceInfo(source);
            LazyInitializer.EnsureInitialized(ref sourceInfo.RequestedPickUp,
                static () => new PerShipCount());
            lock (sourceInfo.RequestedPickUp)
            {
                _ = sourceInfo.RequestedPickUp.AddCount(Ship, delta);
            }

            if (isManual)
            {
                LazyInitializer.EnsureInitialized(ref sourceInfo.AnticipatedPickUp,
                    static () => new PerShipCount());
                lock (sourceInfo.AnticipatedPickUp)
                {
                    _ = sourceInfo.AnticipatedPickUp.AddCount(Ship, delta);
                }
                if (sourceShip != null && source.IncludeInShipDeltas)
                {
                    lock (sourceShip.Resources._anticipatedResourcePickups)
                    {
                        if (!sourceShip.Resources._anticipatedResourcePickups.TryGetValue(resourceType, out var old))
                        {
                            old = new MPValue<int>(0);
                        }

                        sourceShip.Resources._anticipatedResourcePickups[resourceType] = new MPValue<int>(
                            old.Displayed + delta.Displayed, old.Confirmed + delta.Confirmed);
                    }
                }
            }
        }

        /// <summary>
        /// The priority dictionary is created on first use, and a crew added again has its priority
        /// overwritten.
        /// </summary>
        void ResourceTransferJob.IResourceManagerMembers.AddOrUpdateWaitingCrew(IResourceSource source,
            CrewSoul c, int priority)
        {
            var sourceInfo = GetSourceInfo(source);
            (sourceInfo.WaitingCrewPriorities ??= new Dictionary<CrewSoul, int>())[c] = priority;
        }

        void ResourceTransferJob.IResourceManagerMembers.RemoveWaitingCrew(IResourceSource source, CrewSoul c)
        {
            var sourceInfo = GetSourceInfo(source);
            // This must follow an AddOrUpdateWaitingCrew for the same source, or the dictionary is
            // still null. Removing an absent crew is ignored.
            _ = sourceInfo.WaitingCrewPriorities!.Remove(c);
        }

        /// <summary>
        /// Reserves stock for waiting crew whose priority value is greater than the given one. Each
        /// of them is charged maxPickUp minus what it already carries of the source's type.
        /// Example: 10 in stock, maxPickUp 5, and two such crew carrying 0 and 2 gives 10 - 5 - 3 =
        /// 2, so the result is true.
        /// </summary>
        bool ResourceTransferJob.IResourceManagerMembers.CanGiveResourcesToWaitingCrew(IResourceSource source,
            int priority, int maxPickUp)
        {
            var sourceInfo = GetSourceInfo(source);
            var quantity = sourceInfo.Source.Resources;
            if (sourceInfo.WaitingCrewPriorities != null)
            {
                foreach (var (crewSoul, crewPriority) in sourceInfo.WaitingCrewPriorities)
                {
                    // Crew at an equal or lower priority value reserve nothing.
                    if (crewPriority <= priority) continue;
                    quantity -= maxPickUp - crewSoul.CarriedResource.QuantityOfType(source.ResourceType);
                }
            }

            return quantity > 0;
        }
    }
}
