/*
 * Represents a ship's price as credits plus per-resource counts, where positive values are
 * expenses and negative values are refunds. Instances are pooled: callers get one from Alloc, fill
 * or combine it with the Add methods, and return it with Dispose, which hands it back to the
 * object pool. GetItemFinalCost turns a base cost into a final cost by splitting each resource
 * need into on-hand and bought parts and pricing purchases and refunds against offer lists. The
 * affordability checks and XML text builders read a finished cost against a ship's game, mode and
 * resources.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Pooling;

namespace Garvetix.Ships
{
	/// <summary>
	/// Equality compares every credit and resource count, while ordering compares only TotalValue,
	/// so two different costs with the same total compare as 0.
	/// </summary>
	internal class ShipCost : IDisposable, IComparable<ShipCost>, IEquatable<ShipCost>
	{
		/// <summary>
		/// Resource counts paid from stock on hand, keyed in ResourceIDComparer order so every loop
		/// over them runs in the same order.
		/// </summary>
		public readonly SortedDictionary<ID<ResourceRules>, int> Resources = new SortedDictionary<ID<ResourceRules>, int>(ResourceIDComparer.Instance);
		/// <summary>
		/// Resource counts taken from sellers or, when negative, refunded to them. GetItemFinalCost
		/// already adds their price to Credits.
		/// </summary>
		public readonly SortedDictionary<ID<ResourceRules>, int> BoughtResources = new SortedDictionary<ID<ResourceRules>, int>(ResourceIDComparer.Instance);

		/// <summary>
		/// May be negative when the cost carries a refund.
		/// </summary>
		public int Credits;

		/// <summary>
		/// Checks entry counts, not values, so a dictionary entry holding zero still makes the cost
		/// non-empty.
		/// </summary>
		public bool IsEmpty => Credits == 0 && Resources.Count == 0 && BoughtResources.Count == 0;

		/// <summary>
		/// Bought resources are left out because their price already sits in Credits. Example:
		/// Credits 100 and two units with BuyPrice 30 give 160.
		/// </summary>
		public int TotalValue
		{
			get
			{
				int credits = Credits;
				foreach ((ID<ResourceRules> type, int count) in Resources)
				{
					credits += type.GetResourceRules().BuyPrice * count;
				}
				return credits;
			}
		}

		/// <summary>
		/// Wires the pool so a recycled instance is cleared before it is handed out again.
		/// </summary>
		static ShipCost()
		{
			ObjectPool<ShipCost>.Allocator = () => new ShipCost();
			ObjectPool<ShipCost>.Deinitializer = obj => obj.Clear();
		}

		private ShipCost()
		{
		}

		/// <summary>
		/// The instance may come from the pool, so its collections start empty only because of the
		/// Clear registered above.
		/// </summary>
		public static ShipCost Alloc(int credits = 0)
		{
			ShipCost cost = ObjectPool<ShipCost>.Alloc();
			cost.Credits = credits;
			return cost;
		}

		/// <summary>
		/// Copies by adding the source once into a fresh, empty instance.
		/// </summary>
		public static ShipCost Alloc(ShipCost copyFrom)
		{
			if (copyFrom == null)
			{
				throw new ArgumentNullException("copyFrom");
			}
			ShipCost shipCost = Alloc();
			shipCost.AddCosts(copyFrom);
			return shipCost;
		}

		/// <summary>
		/// After this call the instance belongs to the pool and must not be read or kept.
		/// </summary>
		public void Dispose()
		{
			ObjectPool<ShipCost>.Recycle(this);
		}

		public void Clear()
		{
			Credits = 0;
			Resources.Clear();
			BoughtResources.Clear();
		}

		/// <summary>
		/// Scales every value by factor before adding it; a factor of -1 subtracts other from this
		/// cost.
		/// </summary>
		public void AddCosts(ShipCost other, int factor = 1)
		{
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}
			Credits += other.Credits * factor;
			foreach (var (type, count) in other.Resources)
			{
				Resources.AddCount(type, count * factor);
			}
			foreach (var (type, count) in other.BoughtResources)
			{
				BoughtResources.AddCount(type, count * factor);
			}
		}

		/// <summary>
		/// Adds only the positive parts of other, leaving its refunds out.
		/// </summary>
		public void AddOnlyExpenses(ShipCost other)
		{
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}
			if (other.Credits > 0)
			{
				Credits += other.Credits;
			}
			foreach (var (type, count) in other.Resources)
			{
				if (count > 0)
				{
					Resources.AddCount(type, count);
				}
			}
			foreach (var (type, count) in other.BoughtResources)
			{
				if (count > 0)
				{
					BoughtResources.AddCount(type, count);
				}
			}
		}

		/// <summary>
		/// The mirror of AddOnlyExpenses: adds only the negative parts of other.
		/// </summary>
		public void AddOnlyRefunds(ShipCost other)
		{
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}
			if (other.Credits < 0)
			{
				Credits += other.Credits;
			}
			foreach (var (type, count) in other.Resources)
			{
				if (count < 0)
				{
					Resources.AddCount(type, count);
				}
			}
			foreach (var (type, count) in other.BoughtResources)
			{
				if (count < 0)
				{
					BoughtResources.AddCount(type, count);
				}
			}
		}

		public bool Equals(ShipCost other)
		{
			if (other == null)
			{
				return false;
			}
			// Same reference, so all the field checks can be skipped.
			if (this == other)
			{
				return true;
			}
			if (Credits != other.Credits)
			{
				return false;
			}
			// Checks each side's keys against the other side, so a key found on only one side is
			// still compared through GetCount.
			foreach (var (type, count) in Resources)
			{
				if (other.Resources.GetCount(type) != count)
				{
					return false;
				}
			}
			foreach (var (type, count) in other.Resources)
			{
				if (Resources.GetCount(type) != count)
				{
					return false;
				}
			}
			foreach (var (type, count) in BoughtResources)
			{
				if (other.BoughtResources.GetCount(type) != count)
				{
					return false;
				}
			}
			foreach (var (type, count) in other.BoughtResources)
			{
				if (BoughtResources.GetCount(type) != count)
				{
					return false;
				}
			}
			return true;
		}

		public override bool Equals(object obj)
		{
			if (obj is ShipCost other)
			{
				return Equals(other);
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Credits is always hashed; zero resource counts are skipped so an entry holding zero
			// does not change the hash.
			HashCode hashCode = default(HashCode);
			hashCode.Add(Credits);
			foreach (var (type, count) in Resources)
			{
				if (count != 0)
				{
					hashCode.Add(type);
					hashCode.Add(count);
				}
			}
			foreach (var (type, count) in BoughtResources)
			{
				if (count != 0)
				{
					hashCode.Add(type);
					hashCode.Add(count);
				}
			}
			return hashCode.ToHashCode();
		}

		public int CompareTo(ShipCost other)
		{
			// A null cost sorts before any real cost.
			if (other == null)
			{
				return 1;
			}
			return TotalValue.CompareTo(other.TotalValue);
		}

		public override string ToString()
		{
			using TempStringBuilder tempStringBuilder = TempStringBuilder.Alloc(out StringBuilder sb);
			// Credits are shown when non-zero or when there are no on-hand resources, so an empty
			// cost prints Credits:0.
			if (Credits != 0 || Resources.Count == 0)
			{
				sb.Append($"{"Credits"}:{Credits}");
			}
			using (TempList<ID<ResourceRules>> resourceTypes = TempList<ID<ResourceRules>>.Alloc())
			{
				GetAllResourceTypes(resourceTypes);
				foreach (ID<ResourceRules> type in resourceTypes)
				{
					if (sb.Length > 0)
					{
						sb.Append(", ");
					}
					int count = Resources.GetCount(type);
					int boughtCount = BoughtResources.GetCount(type);
					if (boughtCount != 0)
					{
						// Prints on-hand and bought counts as count+bought, for example 7+3.
						sb.Append($"{type}:{count}+{boughtCount}");
					}
					else
					{
						sb.Append($"{type}:{count}");
					}
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Counts and credits are scaled by factor for display only. The overload that takes the
		/// game is used for credits when showInsufficientCredits is set. For resources, the ship's
		/// usable construction total is passed in, counting crew resources when the mode is
		/// CrewResources.
		/// </summary>
		public string GetXmlCostText(Ship contextShip, bool showInsufficientCredits = true, bool showInsufficientResources = true, bool resourcesOnOwnLine = false, int factor = 1)
		{
			if (contextShip == null)
			{
				throw new ArgumentNullException("contextShip");
			}
			using TempStringBuilder tempStringBuilder = TempStringBuilder.Alloc(out StringBuilder sb);
			// Under InstantCredits the credit amount is shown even when it is zero.
			if (Credits != 0 || contextShip.Sim.Mode.GetConstructionMode(contextShip) == ConstructionMode.InstantCredits)
			{
				sb.Append(showInsufficientCredits ? (Credits * factor).ToXmlCostString(contextShip.Game) : (Credits * factor).ToXmlCostString());
				if (resourcesOnOwnLine)
				{
					sb.AppendLine();
				}
			}
			foreach (var (type, count) in Resources)
			{
				// No separator right after a line break, so resources start cleanly on their own
				// line.
				if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
				{
					sb.Append(", ");
				}
				ResourceRules resourceRules = type.GetResourceRules();
				sb.Append(showInsufficientResources ? resourceRules.GetXmlResourceCostString(count * factor, contextShip.Resources.GetUsableConstructionResourceTotal(type, contextShip.Sim.Mode.GetConstructionMode(contextShip) == ConstructionMode.CrewResources, MPValueType.Displayed)) : resourceRules.GetXmlResourceCostString(count * factor));
			}
			// Trim drops the trailing line break left when resourcesOnOwnLine is set but there are
			// no resources.
			return sb.ToString().Trim();
		}

		public string GetXmlCostText(bool resourcesOnOwnLine = false, int factor = 1)
		{
			using TempStringBuilder tempStringBuilder = TempStringBuilder.Alloc(out StringBuilder sb);
			if (Credits != 0)
			{
				sb.Append((Credits * factor).ToXmlCostString());
				if (resourcesOnOwnLine)
				{
					sb.AppendLine();
				}
			}
			foreach (var (type, count) in Resources)
			{
				if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
				{
					sb.Append(", ");
				}
				ResourceRules resourceRules = type.GetResourceRules();
				sb.Append(resourceRules.GetXmlResourceCostString(count * factor));
			}
			return sb.ToString().Trim();
		}

		/// <summary>
		/// Adds shortfalls to the caller's list without clearing it, and the result requires the
		/// list to be empty, so pass an empty list. Example: Credits 50 with factor 2 needs 100,
		/// and spendable money of 80 sets insufficientCredits.
		/// </summary>
		public bool CanPlayerAfford(int playerIndex, Ship contextShip, out bool insufficientCredits, List<ID<ResourceRules>> insufficientResources, MPValueType valueType, int factor = 1, bool allowCreditDebt = false)
		{
			if (contextShip == null)
			{
				throw new ArgumentNullException("contextShip");
			}
			if (insufficientResources == null)
			{
				throw new ArgumentNullException("insufficientResources");
			}
			insufficientCredits = !allowCreditDebt && Credits * factor > 0 && Credits * factor > contextShip.Game.Mode.GetSpendableMoney(playerIndex);
			foreach (var (type, count) in Resources)
			{
				// Refunds and zero scaled counts never block a purchase.
				if (count * factor <= 0)
				{
					continue;
				}
				int usableConstructionResourceTotal = contextShip.Resources.GetUsableConstructionResourceTotal(type, contextShip.Sim.Mode.GetConstructionMode(contextShip) == ConstructionMode.CrewResources, valueType);
				// A resource that the mode locks for this player can't pay for construction or repair.
				if (count * factor > usableConstructionResourceTotal || contextShip.Game.Mode.IsResourceLocked(type.GetResourceRules(), playerIndex))
				{
					insufficientResources.Add(type);
				}
			}
			return !insufficientCredits && insufficientResources.Count == 0;
		}

		/// <summary>
		/// Same check for callers that do not need the details; the temporary list is released by
		/// the using.
		/// </summary>
		public bool CanPlayerAfford(int playerIndex, Ship contextShip, MPValueType valueType, int factor = 1, bool allowCreditDebt = false)
		{
			using TempList<ID<ResourceRules>> tempList = TempList<ID<ResourceRules>>.Alloc();
			return CanPlayerAfford(playerIndex, contextShip, out var _, tempList, valueType, factor, allowCreditDebt);
		}

		public bool CanLocalPlayerAfford(Ship contextShip, out bool insufficientCredits, List<ID<ResourceRules>> insufficientResources, MPValueType valueType, int factor = 1, bool allowCreditDebt = false)
		{
			if (contextShip == null)
			{
				throw new ArgumentNullException("contextShip");
			}
			return CanPlayerAfford(contextShip.Game.LocalPlayerIndex, contextShip, out insufficientCredits, insufficientResources, valueType, factor, allowCreditDebt);
		}

		public bool CanLocalPlayerAfford(Ship contextShip, MPValueType valueType, int factor = 1, bool allowCreditDebt = false)
		{
			if (contextShip == null)
			{
				throw new ArgumentNullException("contextShip");
			}
			return CanPlayerAfford(contextShip.Game.LocalPlayerIndex, contextShip, valueType, factor, allowCreditDebt);
		}

		/// <summary>
		/// A credit shortfall takes priority over any resource shortfall. A single missing resource
		/// is named in upper-case plural, and zero or several missing resources get the general
		/// message.
		/// </summary>
		public static string GetInsufficientText(bool insufficientCredits, List<ID<ResourceRules>> insufficientResources)
		{
			if (insufficientResources == null)
			{
				throw new ArgumentNullException("insufficientResources");
			}
			if (insufficientCredits)
			{
				return Strings.GetText("BuildBox/InsufficientFunds");
			}
			if (insufficientResources.Count == 1)
			{
				return Strings.FormatText("BuildBox/InsufficientResourcesFmt", insufficientResources[0].GetResourceRules().GetPluralName().ToUpper());
			}
			return Strings.GetText("BuildBox/InsufficientResources");
		}

		/// <summary>
		/// Returns a pooled instance that the caller must Dispose. Zero resource counts are
		/// skipped. The credits added for bought resources come from the seller offers and, past
		/// those, from the mode's price.
		/// </summary>
		public static ShipCost GetItemFinalCost(SimRoot sim, ShipCost baseCost, Dictionary<ID<ResourceRules>, int> availableResources, Dictionary<ID<ResourceRules>, TempList<(int count, int costPerResource)>> buyableResources, Dictionary<ID<ResourceRules>, TempList<(int count, int refund)>> refundableResources, BillOfSale billOfSale = null, bool addNeededResourceCosts = false)
		{
			if (sim == null)
			{
				throw new ArgumentNullException("sim");
			}
			if (availableResources == null)
			{
				throw new ArgumentNullException("availableResources");
			}
			if (buyableResources == null)
			{
				throw new ArgumentNullException("buyableResources");
			}
			ShipCost shipCost = Alloc();
			shipCost.Credits += baseCost.Credits;
			foreach (var (type, count) in baseCost.Resources)
			{
				if (count > 0)
				{
					// Only the shortfall beyond what is on hand is bought, capped by what sellers
					// offer. Example: need 10, have 4, 3 buyable gives shortfall=6, boughtCount=3, so Resources
					// gets 7 and BoughtResources gets 3.
					buyableResources.TryGetValue(type, out var offers);
					int available = Mathx.Max(availableResources.GetCount(type), 0);
					int totalBuyableCount = GetTotalBuyableCount(offers);
					int shortfall = Mathx.Max(count - available, 0);
					int boughtCount = Mathx.Min(shortfall, totalBuyableCount);
					shipCost.Resources.AddCount(type, count - boughtCount);
					shipCost.BoughtResources.AddCount(type, boughtCount);
					// With addNeededResourceCosts, the whole shortfall is charged even past what
					// sellers offer. In the example above, 6 units are charged: 3 from offers and
					// 3 at the mode's buy cost.
					int totalBuyCost = GetTotalBuyCost(sim, offers, type, addNeededResourceCosts ? shortfall : boughtCount, billOfSale);
					shipCost.Credits += totalBuyCost;
				}
				else if (count < 0)
				{
					refundableResources.TryGetValue(type, out var refunds);
					int totalRefundableCount = GetTotalRefundableCount(refunds);
					// Example: a refund of 5 with 3 refundable gives refundedCount=3, so Resources
					// gets -2, BoughtResources gets -3, and Credits drops by the refund for those
					// 3.
					int refundedCount = Mathx.Min(-count, totalRefundableCount);
					shipCost.Resources.AddCount(type, count + refundedCount);
					shipCost.BoughtResources.AddCount(type, -refundedCount);
					shipCost.Credits -= GetTotalRefund(sim, refundableResources, type, refundedCount);
				}
			}
			return shipCost;
		}

		public static int GetTotalBuyableCount(List<(int count, int costPerResource)> list)
		{
			if (list == null)
			{
				return 0;
			}
			int total = 0;
			for (int i = 0; i < list.Count; i++)
			{
				total += list[i].count;
			}
			return total;
		}

		public static int GetTotalBuyableCount(Dictionary<ID<ResourceRules>, TempList<(int count, int costPerResource)>> buyableResources, ID<ResourceRules> resourceType)
		{
			buyableResources.TryGetValue(resourceType, out var buyableResourcesForType);
			return GetTotalBuyableCount(buyableResourcesForType);
		}

		/// <summary>
		/// Takes from offers in list order, each giving at most its count. Example: offers (2 at
		/// 10) and (3 at 12) with amount 4 cost 2*10+2*12=44. Any amount left after the offers is
		/// priced at the mode's buy cost and is not recorded in billOfSale.
		/// </summary>
		public static int GetTotalBuyCost(SimRoot sim, List<(int count, int costPerResource)> list, ID<ResourceRules> resourceType, int amount, BillOfSale billOfSale = null)
		{
			int totalCost = 0;
			if (list != null)
			{
				for (int i = 0; amount > 0 && i < list.Count; i++)
				{
					var (count, costPerResource) = list[i];
					int bought = Mathx.Min(amount, count);
					totalCost += bought * costPerResource;
					amount -= bought;
					if (billOfSale != null)
					{
						using ShipCost shipCost = Alloc();
						shipCost.Credits = costPerResource;
						billOfSale.AddResourcePurchase(resourceType, shipCost, bought);
					}
				}
			}
			if (amount > 0)
			{
				totalCost += amount * sim.Mode.GetResourceBuyCost(resourceType, null);
			}
			return totalCost;
		}

		public static int GetTotalBuyCost(SimRoot sim, Dictionary<ID<ResourceRules>, TempList<(int count, int costPerResource)>> buyableResources, ID<ResourceRules> resourceType, int amount, BillOfSale billOfSale = null)
		{
			buyableResources.TryGetValue(resourceType, out var buyableResourcesForType);
			return GetTotalBuyCost(sim, buyableResourcesForType, resourceType, amount, billOfSale);
		}

		public static int GetTotalRefundableCount(List<(int count, int refund)> list)
		{
			if (list == null)
			{
				return 0;
			}
			int total = 0;
			for (int i = 0; i < list.Count; i++)
			{
				total += list[i].count;
			}
			return total;
		}

		public static int GetTotalRefundableCount(Dictionary<ID<ResourceRules>, TempList<(int count, int refund)>> refundableResources, ID<ResourceRules> resourceType)
		{
			refundableResources.TryGetValue(resourceType, out var refundableResourcesForType);
			return GetTotalRefundableCount(refundableResourcesForType);
		}

		/// <summary>
		/// Walks refunds from the last entry backward. Example: (2 at 10),(3 at 8) with amount 4
		/// gives 3*8+1*10=34. Asking for more than the listed total throws.
		/// </summary>
		public static int GetTotalRefund(SimRoot sim, List<(int count, int refund)> list, int amount)
		{
			int totalRefund = 0;
			if (list != null)
			{
				for (int i = list.Count - 1; amount > 0 && i >= 0; i--)
				{
					var (count, refund) = list[i];
					int refunded = Mathx.Min(amount, count);
					totalRefund += refunded * refund;
					amount -= refunded;
				}
			}
			if (amount > 0)
			{
				throw new InvalidOperationException("Amount refunded exceeded total amount available for refund.");
			}
			return totalRefund;
		}

		public static int GetTotalRefund(SimRoot sim, Dictionary<ID<ResourceRules>, TempList<(int count, int refund)>> refundableResources, ID<ResourceRules> resourceType, int amount)
		{
			refundableResources.TryGetValue(resourceType, out var refundableResourcesForType);
			return GetTotalRefund(sim, refundableResourcesForType, amount);
		}

		/// <summary>
		/// Builds text such as &lt;good&gt;a&lt;/good&gt; + &lt;good&gt;b&lt;/good&gt; = cost,
		/// joining the resources with plus signs.
		/// </summary>
		public static string GetCostEquation((ID<ResourceRules> type, int count)[] resources, int cost)
		{
			using TempStringBuilder tempStringBuilder = TempStringBuilder.Alloc(out StringBuilder sb);
			for (int i = 0; i < resources.Length; i++)
			{
				var (type, count) = resources[i];
				if (i > 0)
				{
					sb.Append(" + ");
				}
				sb.Append($"<good>{type.GetResourceRules().GetXmlResourceString(count)}</good>");
			}
			sb.Append($" = {cost.ToXmlCostString()}");
			return sb.ToString();
		}

		/// <summary>
		/// Collects each type with a non-zero count in either dictionary once, then sorts the types
		/// by their position in GameApp.Rules.Resources. This order is used by ToString, not by the
		/// dictionaries' own key order.
		/// </summary>
		private void GetAllResourceTypes(List<ID<ResourceRules>> resourceTypes)
		{
			foreach (var (type, count) in Resources)
			{
				if (count != 0)
				{
					resourceTypes.Add(type);
				}
			}
			foreach (var (type, count) in BoughtResources)
			{
				if (count != 0 && !resourceTypes.Contains(type))
				{
					resourceTypes.Add(type);
				}
			}
			resourceTypes.Sort(delegate(ID<ResourceRules> type1, ID<ResourceRules> type2)
			{
				int index1 = Algorithms.IndexOf(GameApp.Rules.Resources, type1.GetResourceRules());
				int index2 = Algorithms.IndexOf(GameApp.Rules.Resources, type2.GetResourceRules());
				return index1.CompareTo(index2);
			});
		}
	}
}
