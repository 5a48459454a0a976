using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Resources;
using Halfling;

namespace Garvetix.Ships.Parts.Construction
{
	/// <summary>
	/// The repair of one damaged part while it is under way. When it starts, it takes the cost of
	/// repairing the part's damage (SimModeManager.GetRepairCost for each of the part's resources);
	/// the resources delivered since then raise MaxRepairHealth, the health that repair work may
	/// bring the part up to, in proportion to the share of the cost delivered. A part has a
	/// tracker from StartRepair until EndRepair; without one, the cost of a repair is worked out
	/// afresh from the part's damage.
	/// </summary>
	internal class PartRepairTracker
	{
		private static readonly ConditionalWeakTable<Part, PartRepairTracker> s_trackers = new ConditionalWeakTable<Part, PartRepairTracker>();

		private readonly Dictionary<ID<ResourceRules>, int> _needed = new Dictionary<ID<ResourceRules>, int>();
		private readonly Dictionary<ID<ResourceRules>, int> _received = new Dictionary<ID<ResourceRules>, int>();
		private readonly int _startHealth;
		private readonly int _totalNeeded;

		public Part Part { get; }

		public static PartRepairTracker? GetRepairTracker(Part part)
			=> s_trackers.TryGetValue(part, out PartRepairTracker? tracker) ? tracker : null;

		/// <summary>
		/// Starts tracking the part's repair from its damage now, replacing any repair tracked
		/// before.
		/// </summary>
		public static PartRepairTracker StartRepair(Part part)
		{
			s_trackers.Remove(part);
			var tracker = new PartRepairTracker(part);
			s_trackers.Add(part, tracker);
			return tracker;
		}

		public static void EndRepair(Part part) => s_trackers.Remove(part);

		private PartRepairTracker(Part part)
		{
			Part = part;
			_startHealth = part.Health;
			float damageFraction = part.NonSalvageDamageFraction;
			foreach (var (resourceType, buildCost) in part.Rules.Resources)
			{
				int cost = part.Sim!.Mode.GetRepairCost(resourceType.GetResourceRules(), buildCost, damageFraction, part.IsBuiltByPlayer);
				if (cost > 0)
				{
					_needed[resourceType] = cost;
					_totalNeeded += cost;
				}
			}
		}

		/// <summary>
		/// The health the delivered resources pay for; the part's maximum when the repair costs
		/// nothing.
		/// </summary>
		public int MaxRepairHealth
		{
			get
			{
				if (_totalNeeded == 0)
					return Part.Rules.MaxHealth;
				int delivered = 0;
				foreach (var (resourceType, needed) in _needed)
					delivered += Mathx.Min(GetReceived(resourceType), needed);
				return _startHealth + (int)((long)(Part.Rules.MaxHealth - _startHealth) * delivered / _totalNeeded);
			}
		}

		public int GetRemainingResourcesNeeded(ID<ResourceRules> resourceType)
			=> _needed.TryGetValue(resourceType, out int needed) ? Mathx.Max(needed - GetReceived(resourceType), 0) : 0;

		/// <summary>
		/// Takes up to amount of the resource toward the repair and returns how much it took.
		/// </summary>
		public int ReceiveResources(ID<ResourceRules> resourceType, int amount)
		{
			int taken = Mathx.Min(amount, GetRemainingResourcesNeeded(resourceType));
			if (taken > 0)
				_received[resourceType] = GetReceived(resourceType) + taken;
			return taken;
		}

		private int GetReceived(ID<ResourceRules> resourceType)
			=> _received.TryGetValue(resourceType, out int received) ? received : 0;
	}
}
