/*
 * Picks the best sink or source for moving a resource, and totals what this ship can put toward
 * construction: nuggets near the ship, stock on usable ships, loads carried by crew, and resources
 * pre-purchased from selling ships. Pre-purchases are recorded on the seller's manager.
 * AddPrePurchaseResources stores (quantity, price) entries in _prePurchasedResources, keyed by
 * buyer ship and resource type, and raises _anticipatedResourcePickups.
 * RemovePrePurchasedResources undoes both. PrePurchaseBuyableResources buys across seller ships,
 * and CancelRefundableResources unwinds pre-purchases and manual send or sell transfer jobs,
 * highest price first. Most totals take an MPValueType that selects confirmed or displayed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Pooling;
using Garvetix.Resources;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew.Jobs;

#nullable disable
namespace Garvetix.Ships.Resources
{
  internal partial class ResourceManager : PermanentShipComponent, ResourceTransferJob.IResourceManagerMembers
  {
    /// <summary>
    /// Scans every construction sink for the source's resource type and keeps the one that
    /// ComparesSinksForReceiving ranks best. A negative result means the first argument wins.
    /// Delivery counts as external when the source sits on a different ship. bestCapacity is the
    /// winner's capacity after anticipated deliveries are deducted. When no sink qualifies, the
    /// method returns null and bestCapacity stays 0.
    /// </summary>
    public IResourceSink GetBestConstructionSink(
      IResourceSource source,
      int quantity,
      MPValueType valueType,
      out int bestCapacity)
    {
      // The null check runs before the pooled list is allocated, so throwing here leaves nothing
      // to dispose.
      if (source == null)
        throw new ArgumentNullException(nameof (source));
      using (TempList<IResourceSink> sinks = TempList<IResourceSink>.Alloc())
      {
        Ship.ConstructionManager.GetAllConstructionSinks(source.ResourceType, sinks);
        IResourceSink bestSink = null;
        bestCapacity = 0;
        foreach (IResourceSink sink in sinks)
        {
          int anticipatedDelivery = Ship.Resources.GetAnticipatedDelivery(sink, valueType);
          // Deliveries already on their way are subtracted so that two carriers do not both target
          // the same space. For example, a capacity of 10 with 4 anticipated leaves 6.
          int remainingCapacity = sink.GetRemainingCapacity(source.ResourceType, false) - anticipatedDelivery;
          // The cheap capacity test runs first, then reachability, and the comparison runs last.
          // The first qualifying sink is taken without comparison because bestSink is still null.
          if (remainingCapacity > 0 && source.IsSinkReachable(sink, true, true) && (bestSink == null || ComparesSinksForReceiving((sink, remainingCapacity), (bestSink, bestCapacity), quantity, source.Ship != Ship) < 0))
          {
            bestSink = sink;
            bestCapacity = remainingCapacity;
          }
        }
        return bestSink;
      }
    }

    /// <summary>
    /// Candidates come from GetAllAvailableResourceSinks as (sink, remaining capacity) pairs, with
    /// the flags passed straight through. The best pair is chosen with ComparesSinksForReceiving.
    /// An empty candidate list returns null with bestCapacity 0, which comes from the default
    /// tuple.
    /// </summary>
    public IResourceSink GetBestReceivingSink(
      Data.ID<ResourceRules> resourceType,
      int quantity,
      MPValueType valueType,
      out int bestCapacity,
      bool includeAnticipatedDeliveries,
      bool externalDelivery,
      bool excludeDeconstructionQueued = false,
      bool ignoreAllowManualReceiveToggles = true)
    {
      using (TempList<(IResourceSink, int remainingCapacity)> list = TempList<(IResourceSink, int)>.Alloc())
      {
        this.GetAllAvailableResourceSinks(resourceType, valueType, list, includeAnticipatedDeliveries, excludeDeconstructionQueued, ignoreAllowManualReceiveToggles, null);
        (IResourceSink, int) curBest = new ValueTuple<IResourceSink, int>();
        foreach ((IResourceSink, int remainingCapacity) resourceSinkData2 in (List<(IResourceSink, int)>) list)
        {
          // The current best is replaced only on a strictly negative comparison, so on a tie the
          // earlier candidate in the list is kept.
          if (curBest.Item1 == null || ComparesSinksForReceiving(resourceSinkData2, curBest, quantity, externalDelivery) < 0)
            curBest = resourceSinkData2;
        }
        bestCapacity = curBest.Item2;
        return curBest.Item1;
      }
    }

    /// <summary>
    /// Mirrors GetBestReceivingSink for sources, ranking (source, available amount) pairs with
    /// CompareSourcesForTaking. The method returns null and 0 when no source is available.
    /// </summary>
    public IResourceSource GetBestSendingSource(
      Data.ID<ResourceRules> resourceType,
      MPValueType valueType,
      out int bestResources)
    {
      using (TempList<(IResourceSource seeker, int resource)> list = TempList<(IResourceSource, int)>.Alloc())
      {
        this.GetAllAvailableResourceSources(resourceType, valueType, list, true, null, false);
        (IResourceSource, int) curBest = new ValueTuple<IResourceSource, int>();
        foreach ((IResourceSource seeker, int resource) seekerData in (List<(IResourceSource, int)>) list)
        {
          if (curBest.Item1 == null || CompareSourcesForTaking(seekerData, curBest) < 0)
            curBest = seekerData;
        }
        bestResources = curBest.Item2;
        return curBest.Item1;
      }
    }

    /// <summary>
    /// Without allowPartial, the space needed is the nugget's quantity minus what is already
    /// anticipated to be picked up from it, and never less than 1. For example, quantity 5 with 3
    /// anticipated needs 2; quantity 5 with 7 anticipated gives -2, which is clamped to 1. With
    /// allowPartial, a single free unit is enough.
    /// </summary>
    public bool HasCapacityFor(Nugget nugget, MPValueType valueType, bool allowPartial, bool applyResourceLimit = true)
    {
      if (nugget == null)
        throw new ArgumentNullException(nameof (nugget));
      int needed = allowPartial ? 1 : Mathx.Max(nugget.Quantity - GetAnticipatedPickUp(nugget, valueType), 1);
      return this.GetRemainingCapacity(nugget.ResourceType, true, true, true, false, true, false, applyResourceLimit, null, valueType) >= needed;
    }

    /// <summary>
    /// Adds up what can feed construction of one resource type. The sum includes the construction
    /// manager's anticipated delta when requested, nugget quantities inside the inflated bounding
    /// circle, stock on usable ships, crew-carried amounts (only when anticipated values are
    /// excluded), and amounts pre-purchased from seller ships (only when they are included).
    /// </summary>
    public int GetUsableConstructionResourceTotal(Data.ID<ResourceRules> resourceType, bool includeAnticipated, MPValueType valueType = MPValueType.Confirmed)
    {
      int total = 0;
      if (includeAnticipated)
      {
        ConstructionManager constructionManager = Ship.OptionalConstructionManager;
        if (constructionManager != null)
          total += constructionManager.GetAnticipatedResourceDelta(resourceType);
      }
      // Nuggets count only if they intersect the ship's bounding circle widened by
      // LoseHomeShipWarningDistance.
      Halfling.Geometry.Circle circle = Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
      // When the game mode excludes player nuggets, any nugget flagged BelongsToPlayer contributes
      // 0. With anticipated values, each nugget contributes its quantity minus the pickups already
      // planned for it.
      if (Sim.Mode.DontUsePlayerNuggetsForConstruction(Ship))
      {
        total = !includeAnticipated ? total + Sim.Nuggets.DetCountIntersectingWith(resourceType, circle, (n => (n.Flags & NuggetFlags.BelongsToPlayer) == NuggetFlags.None ? n.Quantity : 0)) : total + Sim.Nuggets.DetCountIntersectingWith(resourceType, circle, (n => (n.Flags & NuggetFlags.BelongsToPlayer) == NuggetFlags.None ? n.Quantity - GetAnticipatedPickUp(n, valueType) : 0));
      }
      else
      {
        total = !includeAnticipated ? total + Sim.Nuggets.DetCountIntersectingWith(resourceType, circle, (Func<Nugget, int>) null) : total + Sim.Nuggets.DetCountIntersectingWith(resourceType, circle, (n => n.Quantity - GetAnticipatedPickUp(n, valueType)));
      }
      using (TempList<Ship> shipData = TempList<Ship>.Alloc())
      {
        GetUsableConstructionResourceShips(shipData);
        foreach (Ship ship in shipData)
          total += ship.Resources.GetResourceTotal(resourceType, true, false, false, includeAnticipated, includeAnticipated, valueType);
        if (!includeAnticipated)
        {
          using (TempList<CrewSoul> temp = TempList<CrewSoul>.Alloc())
          {
            // The crew search is limited to this resource type and to the usable ships just
            // gathered. Only the matching part of each crew member's load is added.
            GetUsableConstructionResourceCrew(resourceType, temp, shipData, false);
            foreach (CrewSoul soul in temp)
            {
              var carried = soul.CarriedResource.QuantityOfType(resourceType);
              total += carried;
            }
          }
        }
        if (includeAnticipated)
        {
          using (TempList<Ship> buyShipData = TempList<Ship>.Alloc())
          {
            GetBuyableConstructionResourceShips(buyShipData);
            foreach (Ship ship in buyShipData)
            {
              Dictionary<Data.ID<ResourceRules>, List<(int, int)>> dictionary;
              List<(int, int)> valueTupleList;
              // The lookup is made on the seller's table using this ship as the buyer key, so it
              // finds only what this ship has reserved from that seller.
              if (ship.Resources._prePurchasedResources.TryGetValue(Ship, out dictionary) && dictionary.TryGetValue(resourceType, out valueTupleList))
              {
                total += GetTotalResourceListAmount(valueTupleList);
              }
            }
          }
        }
        return total;
      }
    }

    /// <summary>
    /// Sums confirmed capacity for the type across every usable construction ship, with no nuggets
    /// or crew involved.
    /// </summary>
    public int GetUsableConstructionResourceCapacity(Data.ID<ResourceRules> resourceType)
    {
      int resourceCapacity = 0;
      using (TempList<Ship> shipData = TempList<Ship>.Alloc())
      {
        this.GetUsableConstructionResourceShips(shipData);
        foreach (Ship ship in (List<Ship>) shipData)
          resourceCapacity += ship.Resources.GetCapacityTotal(new Data.ID<ResourceRules>?(resourceType), true, true, true, null, MPValueType.Confirmed);
        return resourceCapacity;
      }
    }

    /// <summary>
    /// Sums GetBuyableConstructionResources over the seller ships that offer this type.
    /// </summary>
    public int GetBuyableConstructionResourcesTotal(Data.ID<ResourceRules> resourceType, MPValueType valueType = MPValueType.Confirmed)
    {
      int total = 0;
      using (TempList<Ship> buyableConstructionResourceShips = TempList<Ship>.Alloc())
      {
        this.GetBuyableConstructionResourceShips(buyableConstructionResourceShips, resourceType);
        foreach (Ship ship in buyableConstructionResourceShips)
          total += ship.Resources.GetBuyableConstructionResources(resourceType, valueType);
        return total;
      }
    }

    /// <summary>
    /// Appends (quantity, price) tiers to the caller's list, one contribution per seller ship that
    /// has stock. A seller whose price is higher than the last tier's price opens a new tier;
    /// otherwise its quantity merges into the last tier. For example, sellers offering 5 at 10, 3
    /// at 12 and 2 at 12 produce [(5,10), (5,12)]. Sellers with nothing buyable are skipped.
    /// </summary>
    public void GetBuyableConstructionResourceTotals(Data.ID<ResourceRules> resourceType, TempList<(int quantity, int price)> list, MPValueType valueType = MPValueType.Confirmed)
    {
      using (TempList<Ship> buyableConstructionResourceShips = TempList<Ship>.Alloc())
      {
        this.GetBuyableConstructionResourceShips((List<Ship>) buyableConstructionResourceShips, resourceType);
        foreach (Ship ship in (List<Ship>) buyableConstructionResourceShips)
        {
          int quantity = ship.Resources.GetBuyableConstructionResources(resourceType, valueType);
          if (quantity > 0)
          {
            int resourceBuyCost = Sim.Mode.GetResourceBuyCost(resourceType, new int?(ship.Metadata.PlayerIndex));
            if (((List<(int, int)>) list).Count == 0 || resourceBuyCost > ((List<(int, int)>) list)[((List<(int, int)>) list).Count-1].Item2)
              ((List<(int, int)>) list).Add((quantity, resourceBuyCost));
            else
              ((List<(int, int)>) list)[((List<(int, int)>) list).Count - 1] = (((List<(int, int)>) list)[((List<(int, int)>) list).Count - 1].Item1 + quantity, resourceBuyCost);
          }
        }
      }
    }

    /// <summary>
    /// This ship's total with one specific flag combination, clamped at 0 so that a negative figure
    /// never reduces buyable counts.
    /// </summary>
    public int GetBuyableConstructionResources(
      Data.ID<ResourceRules> resourceType,
      MPValueType valueType = MPValueType.Confirmed)
    {
      int purchasedResources = this.GetResourceTotal(resourceType, true, false, false, false, true, valueType);
      return Mathx.Max(purchasedResources, 0);
    }

    /// <summary>
    /// Per-type version of GetUsableConstructionResourceTotal. It feeds the caller's dictionary
    /// through AddCount for each type in Ship.Rules.ConstructionResources, from the same sources
    /// and under the same rules for anticipated values.
    /// </summary>
    public void GetUsableConstructionResources(
      Dictionary<Data.ID<ResourceRules>, int> resources,
      bool includeAnticipated,
      MPValueType valueType = MPValueType.Confirmed)
    {
      if (resources == null)
        throw new ArgumentNullException(nameof (resources));
      if (includeAnticipated)
      {
        ConstructionManager constructionManager = Ship.OptionalConstructionManager;
        if (constructionManager != null)
        {
          foreach (Data.ID<ResourceRules> constructionResource in Ship.Rules.ConstructionResources)
            resources.AddCount(constructionResource, constructionManager.GetAnticipatedResourceDelta(constructionResource));
        }
      }
      Halfling.Geometry.Circle circle = Ship.DetWorldBoundingCircle.Inflate(GameApp.Rules.Crew.LoseHomeShipWarningDistance);
      if (Sim.Mode.DontUsePlayerNuggetsForConstruction(Ship))
      {
        if (includeAnticipated)
          Sim.Nuggets.DetCountIntersectingWith(Ship.Rules.ConstructionResources, circle, resources, (n => (n.Flags & NuggetFlags.BelongsToPlayer) == NuggetFlags.None ? n.Quantity - GetAnticipatedPickUp(n, valueType) : 0));
        else
          Sim.Nuggets.DetCountIntersectingWith(Ship.Rules.ConstructionResources, circle, resources, (n => (n.Flags & NuggetFlags.BelongsToPlayer) == NuggetFlags.None ? n.Quantity : 0));
      }
      else if (includeAnticipated)
        Sim.Nuggets.DetCountIntersectingWith(Ship.Rules.ConstructionResources, circle, resources, (n => n.Quantity - GetAnticipatedPickUp(n, valueType)));
      else
        Sim.Nuggets.DetCountIntersectingWith(Ship.Rules.ConstructionResources, circle, resources, (Func<Nugget, int>) null);
      // The try/finally returns the pooled list even if a call below throws. It does the same job
      // as the using blocks elsewhere.
      TempList<Ship> shipData = TempList<Ship>.Alloc();
      try
      {
        GetUsableConstructionResourceShips(shipData);
        foreach (Ship ship in (List<Ship>) shipData)
        {
          foreach (Data.ID<ResourceRules> constructionResource in Ship.Rules.ConstructionResources)
          {
            int resourceTotal = ship.Resources.GetResourceTotal(constructionResource, true, false, false, includeAnticipated, includeAnticipated, valueType);
            resources.AddCount(constructionResource, resourceTotal);
          }
        }
        if (!includeAnticipated)
        {
          using (TempList<CrewSoul> crewData = TempList<CrewSoul>.Alloc())
          {
            // This overload has no resource-type filter, so each crew member's load is counted
            // under whatever type it carries.
            GetUsableConstructionResourceCrew((List<CrewSoul>) crewData, (List<Ship>) shipData, false);
            foreach (CrewSoul crewSoul in (List<CrewSoul>) crewData)
            {
              resources.AddCount(crewSoul.CarriedResource.Type, crewSoul.CarriedResource.Quantity);
            }
          }
        }
        if (includeAnticipated)
        {
          using (TempList<Ship> buyShipData = TempList<Ship>.Alloc())
          {
            GetBuyableConstructionResourceShips((List<Ship>) buyShipData);
            foreach (Ship ship in (List<Ship>) buyShipData)
            {
              Dictionary<Data.ID<ResourceRules>, List<(int, int)>> dictionary;
              if (ship.Resources._prePurchasedResources.TryGetValue(Ship, out dictionary))
              {
                // Every resource type pre-purchased from the seller is added, not only the types
                // listed in ConstructionResources.
                foreach ((Data.ID<ResourceRules> id, List<(int, int)> lst) in dictionary)
                {
                  resources.AddCount(id, GetTotalResourceListAmount(lst));
                }
              }
            }
          }
        }
      }
      finally
      {
        shipData.Dispose();
      }
    }

    /// <summary>
    /// Fills the dictionary with one price-tier TempList per construction resource that can be
    /// bought. Lists that are stored pass to the caller, who must dispose them; empty lists are
    /// disposed here. Dictionary.Add throws if a key is already present, so the caller must pass a
    /// dictionary without these keys.
    /// </summary>
    public void GetBuyableConstructionResources(Dictionary<Data.ID<ResourceRules>, TempList<(int quantity, int price)>> resources, MPValueType valueType = MPValueType.Confirmed)
    {
      if (resources == null)
        throw new ArgumentNullException(nameof (resources));
      foreach (Data.ID<ResourceRules> constructionResource in Ship.Rules.ConstructionResources)
      {
        TempList<(int, int)> buyCount = TempList<(int, int)>.Alloc();
        this.GetBuyableConstructionResourceTotals(constructionResource, buyCount, valueType);
        if (((List<(int, int)>) buyCount).Count > 0)
          resources.Add(constructionResource, buyCount);
        else
          buyCount.Dispose();
      }
    }

    /// <summary>
    /// Runs on the seller's manager, with purchaser as the buying ship. It raises the seller's
    /// anticipated pickups for the type by amount, in both displayed and confirmed values, and
    /// records the (amount, price) entry under purchaser and type. A zero amount returns early and
    /// creates no empty entries.
    /// </summary>
    public void AddPrePurchaseResources(Ship purchaser, Data.ID<ResourceRules> resourceType, int amount, int price)
    {
      if (purchaser == null)
        throw new ArgumentNullException(nameof (purchaser));
      if (amount < 0)
        throw new ArgumentOutOfRangeException(nameof (amount));
      if (amount == 0)
        return;
      // Only the anticipated-pickup table is updated under the lock; _prePurchasedResources is
      // changed outside it.
      lock (_anticipatedResourcePickups)
      {
        // A missing entry yields the default MPValue, so the first purchase builds on that
        // default.
        _anticipatedResourcePickups.TryGetValue(resourceType, out MPValue<int> curAnticipatedPickups);
        _anticipatedResourcePickups[resourceType] = new MPValue<int>(curAnticipatedPickups.Displayed + amount, curAnticipatedPickups.Confirmed + amount);
      }
      if (!_prePurchasedResources.TryGetValue(purchaser, out var byResourceType))
        _prePurchasedResources.Add(purchaser, byResourceType = new Dictionary<Data.ID<ResourceRules>, List<(int quantity, int price)>>());
      if (!byResourceType.TryGetValue(resourceType, out List<(int, int)> list))
        byResourceType.Add(resourceType, list = new List<(int, int)>());
      AddToResourceList(list, amount, price);
    }

    /// <summary>
    /// Reverses AddPrePurchaseResources for one buyer and type. It returns the quantity
    /// RemoveFromResourceList actually removed, which can be less than amount, along with the
    /// refund it computed. Anticipated pickups drop by that removed quantity, not by the requested
    /// amount.
    /// </summary>
    public int RemovePrePurchasedResources(
      Ship purchaser,
      Data.ID<ResourceRules> resourceType,
      int amount,
      out int refundMoney)
    {
      if (purchaser == null)
        throw new ArgumentNullException(nameof (purchaser));
      if (amount < 0)
        throw new ArgumentOutOfRangeException(nameof (amount));
      if (amount == 0)
      {
        refundMoney = 0;
        return 0;
      }
      // Out parameters must be assigned before the early returns below, which report nothing
      // removed and no refund.
      refundMoney = 0;
      Dictionary<Data.ID<ResourceRules>, List<(int quantity, int price)>> dictionary;
      if (!_prePurchasedResources.TryGetValue(purchaser, out dictionary))
        return 0;
      List<(int, int)> valueTupleList;
      if (!dictionary.TryGetValue(resourceType, out valueTupleList))
        return 0;
      int resource = RemoveFromResourceList(valueTupleList, amount, out refundMoney);
      // Empty lists, and then an empty buyer dictionary, are deleted so that later lookups miss
      // instead of finding empty containers.
      if (((List<(int, int)>) valueTupleList).Count == 0)
      {
        dictionary.Remove(resourceType);
        if (dictionary.Count == 0)
          _prePurchasedResources.Remove(purchaser);
      }
      lock (_anticipatedResourcePickups)
      {
        _anticipatedResourcePickups.TryGetValue(resourceType, out MPValue<int> mpValue);
        _anticipatedResourcePickups[resourceType] = new MPValue<int>((mpValue.Displayed - resource), (mpValue.Confirmed - resource));
      }
      return resource;
    }

    /// <summary>
    /// Buys up to amount from seller ships in the order GetBuyableConstructionResourceShips lists
    /// them, not sorted by price. Each seller's price comes from its own player index. For example,
    /// 10 requested from sellers holding 6 and 8 buys 6 and then 4, and totalCost is 6·p1 + 4·p2.
    /// If supply runs short, fewer than amount are bought.
    /// </summary>
    public int PrePurchaseBuyableResources(Data.ID<ResourceRules> resourceType, int amount, out int totalCost)
    {
      if (amount < 0)
        throw new ArgumentOutOfRangeException(nameof (amount));
      if (amount == 0)
      {
        totalCost = 0;
        return 0;
      }
      using (TempList<Ship> buyableConstructionResourceShips = TempList<Ship>.Alloc())
      {
        this.GetBuyableConstructionResourceShips(buyableConstructionResourceShips, resourceType);
        int totalBought = 0;
        totalCost = 0;
        foreach (Ship buyableConstructionResourceShip in buyableConstructionResourceShips)
        {
          int buyableConstructionResources = buyableConstructionResourceShip.Resources.GetBuyableConstructionResources(resourceType);
          int bought = Mathx.Min(amount, buyableConstructionResources);
          int resourceBuyCost = Sim.Mode.GetResourceBuyCost(resourceType, new int?(buyableConstructionResourceShip.Metadata.PlayerIndex));
          // A seller with nothing buyable gives bought = 0, and AddPrePurchaseResources then
          // returns without recording anything.
          buyableConstructionResourceShip.Resources.AddPrePurchaseResources(Ship, resourceType, bought, resourceBuyCost);
          totalCost += bought * resourceBuyCost;
          totalBought += bought;
          amount -= bought;
          if (amount <= 0)
            break;
        }
        return totalBought;
      }
    }

    /// <summary>
    /// Collects every refundable holding for the type: this ship's pre-purchase entries on each
    /// seller, plus manual send-requested or sell transfer jobs with a positive confirmed request.
    /// It then cancels them most expensive first until amount is met. Both refund paths sum into
    /// instantRefundMoney.
    /// </summary>
    public int CancelRefundableResources(Data.ID<ResourceRules> resourceType, int amount, out int instantRefundMoney)
    {
      if (amount < 0)
        throw new ArgumentOutOfRangeException(nameof (amount));
      if (amount == 0)
      {
        instantRefundMoney = 0;
        return 0;
      }
      int cancelled;
      using (TempList<(object shipOrTransfer, int resources, int price)> list = TempList<(object, int, int)>.Alloc())
      {
        using (TempList<Ship> buyableConstructionResourceShips = TempList<Ship>.Alloc())
        {
          this.GetBuyableConstructionResourceShips(buyableConstructionResourceShips, resourceType);
          foreach (Ship buyableConstructionResourceShip in buyableConstructionResourceShips)
          {
            Dictionary<Data.ID<ResourceRules>, List<(int, int)>> boughtByShip;
            List<(int, int)> valueTupleList;
            if (buyableConstructionResourceShip.Resources._prePurchasedResources.TryGetValue(Ship, out boughtByShip) &&
                boughtByShip.TryGetValue(resourceType, out valueTupleList))
            {
              foreach ((int res, int price) in valueTupleList)
                list.Add((buyableConstructionResourceShip, res, price));
            }
          }
          foreach (ResourceTransferJob transferJob in this._manualTransferJobs)
          {
            if (transferJob.TradeType is TradeType.SendRequestedResources or TradeType.SellResources && transferJob.ResourceType == resourceType)
            {
              MPValue<int> resourcesRequested = transferJob.ResourcesRequested;
              if (resourcesRequested.GetValue(MPValueType.Confirmed) > 0)
                list.Add((transferJob, transferJob.ResourcesRequested.Confirmed, transferJob.PricePerResource));
            }
          }
          instantRefundMoney = 0;
          int removedTotal = 0;
          // OrderBy on the negated price sorts in descending order and keeps equal prices in
          // collection order. For example, canceling 5 against (seller 3 at 12) and (job 4 at 10)
          // removes 3 from the seller and then 2 from the job.
          foreach ((object shipOrTransfer, int res, int price) in list.OrderBy(c => -c.price))
          {
            int toRemove = Mathx.Min(amount, res);
            int refundMoney;
            // Entries are dispatched by runtime type. The list holds only ships and transfer jobs,
            // so the throw branch covers no filled case.
            int removed = shipOrTransfer is Ship ? ((Ship) shipOrTransfer).Resources.RemovePrePurchasedResources(Ship, resourceType, toRemove, out refundMoney) : (shipOrTransfer is ResourceTransferJob ? ((ResourceTransferJob) shipOrTransfer).Cancel(toRemove, false, out refundMoney) : throw new ArgumentOutOfRangeException());
            amount -= removed;
            removedTotal += removed;
            instantRefundMoney += refundMoney;
            if (amount <= 0)
              break;
          }
          cancelled = removedTotal;
        }
      }
      return cancelled;
    }

    /// <summary>
    /// Merges this ship's pre-purchase entries on every seller, for all types, and the requested
    /// amounts of manual send or sell jobs into one per-type TempList through AddToResourceList.
    /// Missing keys get newly allocated lists that the caller owns and must dispose; existing lists
    /// are appended to. valueType applies only to the job amounts.
    /// </summary>
    public void GetRefundableConstructionResources(
      Dictionary<Data.ID<ResourceRules>, TempList<(int quantity, int price)>> resources,
      MPValueType valueType = MPValueType.Confirmed)
    {
      if (resources == null)
        throw new ArgumentNullException(nameof (resources));
      using (TempList<Ship> buyableConstructionResourceShips = TempList<Ship>.Alloc())
      {
        this.GetBuyableConstructionResourceShips((List<Ship>) buyableConstructionResourceShips);
        foreach (Ship ship in (List<Ship>) buyableConstructionResourceShips)
        {
          Dictionary<Data.ID<ResourceRules>, List<(int, int)>> dictionary;
          if (ship.Resources._prePurchasedResources.TryGetValue(Ship, out dictionary))
          {
            foreach ((Data.ID<ResourceRules> id, List<(int, int)> lst) in dictionary)
            {
              if (!resources.TryGetValue(id, out TempList<(int, int)> tempList))
                resources.Add(id, tempList = TempList<(int, int)>.Alloc());
              foreach ((int quantity, int price) in lst)
                AddToResourceList(tempList, quantity, price);
            }
          }
        }
        foreach (ResourceTransferJob transferJob in this._manualTransferJobs)
        {
          if (transferJob.TradeType is TradeType.SendRequestedResources or TradeType.SellResources)
          {
            int resourcesRequested = transferJob.ResourcesRequested.GetValue(valueType);
            if (resourcesRequested > 0)
            {
              if (!resources.TryGetValue(transferJob.ResourceType, out TempList<(int, int)> tempList))
                resources.Add(transferJob.ResourceType, tempList = TempList<(int, int)>.Alloc());
              AddToResourceList(tempList, resourcesRequested, transferJob.PricePerResource);
            }
          }
        }
      }
    }

    /// <summary>
    /// Single-type total of the same holdings that GetRefundableConstructionResources lists per
    /// type: pre-purchased quantities from each seller plus requested amounts of matching send or
    /// sell jobs.
    /// </summary>
    public int GetRefundableConstructionResources(
     Data.ID<ResourceRules> resourceType,
     MPValueType valueType = MPValueType.Confirmed)
    {
      int refundable = 0;
      using (TempList<Ship> buyableConstructionResourceShips = TempList<Ship>.Alloc())
      {
        this.GetBuyableConstructionResourceShips((List<Ship>) buyableConstructionResourceShips);
        foreach (Ship ship in (List<Ship>) buyableConstructionResourceShips)
        {
          Dictionary<Data.ID<ResourceRules>, List<(int, int)>> dictionary;
          List<(int, int)> valueTupleList;
          if (ship.Resources._prePurchasedResources.TryGetValue(Ship, out dictionary) && dictionary.TryGetValue(resourceType, out valueTupleList))
            refundable += GetTotalResourceListAmount(valueTupleList);
        }
        foreach (ResourceTransferJob transferJob in this._manualTransferJobs)
        {
          if (transferJob.TradeType is TradeType.SendRequestedResources or TradeType.SellResources && transferJob.ResourceType == resourceType)
            refundable += transferJob.ResourcesRequested.GetValue(valueType);
        }
        return refundable;
      }
    }
  }
}
