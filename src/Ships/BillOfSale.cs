/*
 * Tallies the costs and refunds of a set of ship construction changes and renders them as
 * localized receipt text. Callers record entries through the Add methods, the repair cost, and the
 * crew count, then ask for subtotals and a grand total or call ToString for display. Every
 * ShipCost the getters return is freshly allocated and belongs to the caller, which disposes it.
 * Instances are pooled and reference counted, and Clear disposes each item's ShipCost before the
 * instance is reused.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Resources;
using Halfling;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Text;

#nullable enable

namespace Garvetix.Ships
{
	/// <summary>
	/// Represents the costs and refunds of a player's in-progress construction changes to a ship.
	/// </summary>
	class BillOfSale : ReferenceCounted
	{
		/// <summary>
		/// Item name => summed costs.
		/// </summary>
		public readonly SortedDictionary<string, Item> ConstructionCosts = new();

		/// <summary>
		/// Item name => summed refunds.
		/// </summary>
		public readonly SortedDictionary<string, Item> DeconstructionRefunds = new();

		/// <summary>
		/// Resource type =&gt; summed purchase cost, where Count holds the number of units bought.
		/// </summary>
		public readonly SortedDictionary<ID<ResourceRules>, Item> ResourcePurchases = new();

		/// <summary>
		/// Allocated once for the life of the instance; Clear empties it rather than disposing it,
		/// so the pooled object keeps using it.
		/// </summary>
		public readonly ShipCost TotalRepairsCost = ShipCost.Alloc(0);

		/// <summary>
		/// Positive means crew hired and negative means crew fired; either way it is priced at
		/// CostPerCrew per head.
		/// </summary>
		public int CrewHired;

		static BillOfSale()
		{
			// The pool creates new instances through the private constructor.
			ObjectPool<BillOfSale>.Allocator = () => new();
			// Each instance taken from the pool starts with one reference, the caller's.
			ObjectPool<BillOfSale>.Initializer = (ref BillOfSale bos) => bos._refCount = 1;
		}
		private BillOfSale() { }

		/// <summary>
		/// Every item owns its TotalCost, so each is disposed before its dictionary is cleared; the
		/// repair cost is only reset.
		/// </summary>
		public void Clear()
		{
			TotalRepairsCost.Clear();
			CrewHired = 0;
			foreach (var item in ConstructionCosts.Values)
				item.TotalCost.Dispose();
			ConstructionCosts.Clear();
			foreach (var item in DeconstructionRefunds.Values)
				item.TotalCost.Dispose();
			DeconstructionRefunds.Clear();
			foreach (var item in ResourcePurchases.Values)
				item.TotalCost.Dispose();
			ResourcePurchases.Clear();
		}

		public void AddConstructionCost(string itemName, ShipCost costPerItem, int count = 1)
		{
			if (costPerItem is null)
				throw new ArgumentNullException(nameof(costPerItem));

			// On the first entry for a name, a zeroed Item with its own ShipCost is created.
			if (!ConstructionCosts.TryGetValue(itemName, out Item item))
				item = new Item { Count = 0, TotalCost = ShipCost.Alloc(0) };
			item.Count += count;
			item.TotalCost.AddCosts(costPerItem, count);
			// Item is a struct, so the changed copy is written back; without this a new entry is
			// never stored and the Count change is lost.
			ConstructionCosts[itemName] = item;
		}

		public void AddDeconstructionRefund(string itemName, ShipCost refundPerItem, int count = 1)
		{
			if (refundPerItem is null)
				throw new ArgumentNullException(nameof(refundPerItem));

			if (!DeconstructionRefunds.TryGetValue(itemName, out Item item))
				item = new Item { Count = 0, TotalCost = ShipCost.Alloc(0) };
			item.Count += count;
			item.TotalCost.AddCosts(refundPerItem, count);
			DeconstructionRefunds[itemName] = item;
		}

		/// <summary>
		/// Same accumulation as the construction costs, keyed by resource type.
		/// </summary>
		public void AddResourcePurchase(ID<ResourceRules> resourceType, ShipCost costPerResource, int count = 1)
		{
			if (costPerResource is null)
				throw new ArgumentNullException(nameof(costPerResource));

			if (!ResourcePurchases.TryGetValue(resourceType, out Item item))
				item = new Item { Count = 0, TotalCost = ShipCost.Alloc(0) };
			item.Count += count;
			item.TotalCost.AddCosts(costPerResource, count);
			ResourcePurchases[resourceType] = item;
		}

		/// <summary>
		/// Sums construction costs, repairs and crew credits into a new ShipCost. With
		/// removeResourcePurchases set, bought units are taken off resource amounts the costs
		/// already demand, for example 10 needed minus 4 bought gives 6. Resource types absent from
		/// the costs are left untouched.
		/// </summary>
		public ShipCost GetCostsSubtotal(bool removeResourcePurchases)
		{
			var total = ShipCost.Alloc(0);
			foreach (var item in ConstructionCosts.Values)
				total.AddCosts(item.TotalCost, 1);
			total.AddCosts(TotalRepairsCost, 1);
			total.Credits += CrewHired * GameApp.Rules.Crew.CostPerCrew;

			if (removeResourcePurchases)
			{
				foreach (var (resourceType, item) in ResourcePurchases)
				{
					if (total.Resources.TryGetValue(resourceType, out int amount))
						total.Resources[resourceType] = amount - item.Count;
				}
			}
			return total;
		}

		/// <summary>
		/// Sums only the deconstruction refunds into a new ShipCost the caller must dispose.
		/// </summary>
		public ShipCost GetRefundsSubtotal()
		{
			var total = ShipCost.Alloc(0);
			foreach (var item in DeconstructionRefunds.Values)
				total.AddCosts(item.TotalCost, 1);
			return total;
		}

		/// <summary>
		/// Combines the costs subtotal, with bought units removed, and the refunds subtotal, then
		/// adds the price of the resource purchases themselves. The temporary subtotals are
		/// disposed once added.
		/// </summary>
		public ShipCost GetTotalCostOrRefund()
		{
			var total = ShipCost.Alloc(0);
			using var subtotal1 = GetCostsSubtotal(true);
			total.AddCosts(subtotal1, 1);
			using var subtotal2 = GetRefundsSubtotal();
			total.AddCosts(subtotal2, 1);
			foreach (var item in ResourcePurchases.Values)
				total.AddCosts(item.TotalCost, 1);
			return total;
		}

		public override string ToString()
		{
			// Pooled builder, returned to its pool when the method exits.
			using var tempBuilder = TempStringBuilder.Alloc();
			var sb = (StringBuilder)tempBuilder;

			//- Repair
			if (!TotalRepairsCost.IsEmpty)
				sb.Append(Strings.FormatText("BillOfSale/RepairsFmt", TotalRepairsCost.GetXmlCostText()) + "\n\n");

			//- Construction costs
			if (ConstructionCosts.Count > 0)
			{
				sb.AppendLine(Strings.GetText("BillOfSale/ConstructionExpenses"));
				foreach (var (pieceKey, item) in ConstructionCosts)
					sb.AppendLine(Strings.FormatText("BillOfSale/ItemCostFmt",
						item.Count, StringTools.EscapeForXml(pieceKey), item.TotalCost.GetXmlCostText()));
				sb.AppendLine();
			}

			//- Deconstruction refund
			if (DeconstructionRefunds.Count > 0)
			{
				sb.AppendLine(Strings.GetText("BillOfSale/DeconstructionRefunds"));
				foreach (var (pieceKey, item) in DeconstructionRefunds)
					sb.AppendLine(Strings.FormatText("BillOfSale/ItemRefundFmt",
						item.Count, StringTools.EscapeForXml(pieceKey), item.TotalCost.GetXmlCostText()));
				sb.AppendLine();
			}

			//- Crew costs/refunds
			if (CrewHired > 0)
			{
				// For example, 3 hires at a CostPerCrew of 50 show as 150.
				int cost = CrewHired * GameApp.Rules.Crew.CostPerCrew;
				sb.AppendLine(Strings.FormatText("BillOfSale/HireCrewFmt", CrewHired, cost.ToXmlCostString()));
				sb.AppendLine();
			}
			else if (CrewHired < 0)
			{
				// CrewHired is negative here, so the refund value is negative while the displayed
				// count is made positive.
				int refund = CrewHired * GameApp.Rules.Crew.CostPerCrew;
				sb.AppendLine(Strings.FormatText("BillOfSale/FireCrewFmt", -CrewHired, refund.ToXmlCostString()));
				sb.AppendLine();
			}

			//- Subtotal
			using var subtotal1 = GetCostsSubtotal(false);
			using var subtotal2 = GetRefundsSubtotal();
			// The two subtotal lines are shown only when there are both costs and refunds.
			if (!subtotal1.IsEmpty && !subtotal2.IsEmpty)
			{
				sb.AppendLine(Strings.FormatText("BillOfSale/ExpensesSubtotalFmt", subtotal1.GetXmlCostText()));
				sb.AppendLine(Strings.FormatText("BillOfSale/RefundsSubtotalFmt", subtotal2.GetXmlCostText()));
				sb.AppendLine();
			}

			//- Resource purchases
			if (ResourcePurchases.Count > 0)
			{
				sb.AppendLine(Strings.GetText("BillOfSale/ResourcePurchases"));
				foreach (var (resourceType, item) in ResourcePurchases)
				{
					// Resource rows are labelled with the resource's icon markup followed by its
					// name key.
					var resRules = resourceType.GetResourceRules();
					sb.AppendLine(Strings.FormatText("BillOfSale/ItemCostFmt",
						item.Count, $"{resRules.TextIconXml}{resRules.NameKey}", item.TotalCost.GetXmlCostText()));
				}
				sb.AppendLine();
			}

			//- Total
			using var total = GetTotalCostOrRefund();
			// The grand total is split into its expense part and its refund part, and each line is
			// printed only if that part is not empty.
			using var totalExpenses = ShipCost.Alloc(0);
			totalExpenses.AddOnlyExpenses(total);
			if (!totalExpenses.IsEmpty)
				sb.AppendLine(Strings.FormatText("BillOfSale/TotalCostFmt", totalExpenses.GetXmlCostText()));
			using var totalRefunds = ShipCost.Alloc(0);
			totalRefunds.AddOnlyRefunds(total);
			if (!totalRefunds.IsEmpty)
				sb.AppendLine(Strings.FormatText("BillOfSale/TotalRefundFmt", totalRefunds.GetXmlCostText()));

			// Trim drops the blank separator lines left after the last section.
			return sb.ToString().Trim();
		}

		public static BillOfSale Alloc() => ObjectPool<BillOfSale>.Alloc();

		/// <summary>
		/// Runs when the reference count is released; clearing first disposes the held costs before
		/// the instance goes back to the pool.
		/// </summary>
		protected override void Destroy()
		{
			Clear();
			ObjectPool<BillOfSale>.Recycle(this);
		}

		/// <summary>
		/// Count is the number of units; TotalCost is the summed cost owned by this entry.
		/// </summary>
		public struct Item
		{
			public int Count;
			public ShipCost TotalCost;
		}
	}
}
