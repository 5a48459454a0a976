/*
 * Wraps either a live simulated Ship or a StasisSpawner standing in for one, and gives both one
 * interface. Properties and methods go to the Ship when it is present, otherwise to the spawner
 * and, for resources and crew, to its ResourcesMemory when it is a StasisShipSpawner. Each
 * constructor sets exactly one of the two fields, and the implicit conversions let either object
 * be used wherever a MetaShip is expected. Equality compares both held references.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.TradeRoutes;
using Garvetix.Resources;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using System;
using System.Collections.Generic;
using System.Text;

#nullable enable

namespace Garvetix.Ships
{
	readonly struct MetaShip : IEquatable<MetaShip>
	{
		private readonly Ship? _ship;
		private readonly StasisSpawner? _spawner;

		public Ship? Ship => _ship;

		public StasisSpawner? Spawner => _spawner;

		/// <summary>
		/// Spawner has no null check, so these members rely on one of the two fields being set.
		/// </summary>
		public ObjectID UniqueID => Ship?.UniqueID ?? Spawner.ReservedObjectID;

		public Vector2 DetWorldCenter => Ship?.DetWorldCenter ?? Spawner.Location;

		public Circle DetWorldBoundingCircle => Ship?.DetWorldBoundingCircle ?? new(Spawner.Location, 0);

		public int PlayerIndex => Ship?.Metadata.PlayerIndex ?? Spawner.ObjectAllegiance;

		public bool IsSignificant => Ship?.IsSignificant ?? true;

		/// <summary>
		/// A spawner that is not a ship spawner, or that has no resource memory, reports 0.
		/// </summary>
		public int CrewCount => Ship?.Crew.Assigned.Count ?? (Spawner as StasisShipSpawner)?.ResourcesMemory?.CrewCount ?? 0;

		public int CrewCapacity => Ship?.Crew.TotalCrewCapacity ?? (Spawner as StasisShipSpawner)?.ResourcesMemory?.CrewCapacity ?? 0;

		/// <summary>
		/// For example, 12 capacity and 9 crew leave 3.
		/// </summary>
		public int RemainingCrewCapacity => CrewCapacity - CrewCount;

		public MetaShip(Ship ship)
		{
			if (ship is null)
				throw new ArgumentNullException(nameof(ship));

			_ship = ship;
			_spawner = null;
		}

		public MetaShip(StasisSpawner spawner)
		{
			if (spawner is null)
				throw new ArgumentNullException(nameof(spawner));

			_ship = null;
			_spawner = spawner;
		}

		/// <summary>
		/// Looks in the live ships first and then in stasis; the implicit conversions wrap
		/// whichever is found. Returns null when neither holds the ID.
		/// </summary>
		public static MetaShip? GetInSim(SimRoot sim, ObjectID id)
		{
			if (sim is null)
				throw new ArgumentNullException(nameof(sim));

			if (sim.Ships[id] is Ship ship)
				return ship;

			if (sim.Stasis[id] is StasisSpawner spawner)
				return spawner;

			return null;
		}

		public static MetaShip? GetInSim(SimRoot sim, ObjectID? id)
		{
			if (id is ObjectID unwrapped)
				return GetInSim(sim, unwrapped);

			return null;
		}

		public bool ExistsInSim(SimRoot sim)
		{
			if (Ship is Ship ship)
				return ship.ExistsInSim(sim);

			// The spawner counts as present only if stasis still maps its reserved ID to this same
			// spawner.
			return sim.Stasis[Spawner.ReservedObjectID] == Spawner;
		}

		public int AddResources(ID<ResourceRules> resourceType, int amount)
		{
			if (Ship is Ship ship)
				return ship.Resources.AddResources(resourceType, amount, true);
			// Returns 0 when there is no resource memory to change.
			return (Spawner as StasisShipSpawner)?.ResourcesMemory?.AddResources(resourceType, amount) ?? 0;
		}

		public int RemoveResources(ID<ResourceRules> resourceType, int amount)
		{
			if (Ship is Ship ship)
				return ship.Resources.RemoveResources(resourceType, amount);
			return (Spawner as StasisShipSpawner)?.ResourcesMemory?.RemoveResources(resourceType, amount) ?? 0;
		}

		/// <summary>
		/// Fills the caller's dictionaries. Dictionary.Add throws on an existing key, so they must
		/// not already hold these keys. For a live ship, capacities gets an entry under the default
		/// ID from GetCapacityTotal called with a null resource type, then one amount and one
		/// capacity for each trade-delta resource type in the rules.
		/// </summary>
		public void GetTotalTradeResources(Dictionary<ID<ResourceRules>, int> resources, Dictionary<ID<ResourceRules>, int> capacities)
		{
			if (resources is null)
				throw new ArgumentNullException(nameof(resources));
			if (capacities is null)
				throw new ArgumentNullException(nameof(capacities));

			if (Ship is Ship ship)
			{
				capacities.Add(default, ship.Resources.GetCapacityTotal(null, true, true, true, null, MPValueType.Confirmed));

				foreach (var resourceRule in GameApp.Rules.CareerMode.TradeRoutes.StationResourceTradeDeltas)
				{
					resources.Add(
						resourceRule.ResourceType,
						ship.Resources.GetResourceTotal(resourceRule.ResourceType));
					capacities.Add(
						resourceRule.ResourceType,
						ship.Resources.GetCapacityTotal(resourceRule.ResourceType, false, false, true, null, MPValueType.Confirmed));
				}
			}
			else
				(Spawner as StasisShipSpawner)?.ResourcesMemory?.GetTotalResources(resources, capacities);
		}

		public int AddCrew(Queue<CrewSoul> souls)
		{
#nullable disable
			if (souls is null)
				throw new ArgumentNullException(nameof(souls));

			// Dequeues lazily, so souls leave the queue only as far as the consumer enumerates.
			static IEnumerable<uint> GetValues(Queue<CrewSoul> souls)
			{
				while (souls.TryDequeue(out var soul))
					yield return soul.AppearanceSeed;
			}

			if (Ship is Ship ship)
			{
				// For example, 3 free places and 5 souls create 3 crew; the rest stay in the
				// queue.
				int count = Mathx.Min(ship.Crew.RemainingCrewCapacity, souls.Count);
				ship.Crew.CreateCrewsAtRandomParts(count, souls);
				return count;
			}
			return (Spawner as StasisShipSpawner)?.ResourcesMemory?.AddCrew(GetValues(souls)) ?? 0;
#nullable enable
		}

		/// <summary>
		/// Removes crew from the end of the assigned list until amount is reached or none are left,
		/// and returns how many went: asking for 5 with 2 assigned returns 2, and zero or negative
		/// amounts remove none. Each removed crew is added to soulCache when one is given.
		/// </summary>
		public int RemoveCrew(int amount, Queue<CrewSoul>? soulCache = null)
		{
			if (Ship is Ship ship)
			{
				int initialAmount = amount;
				while (amount > 0 && ship.Crew.Assigned.Count > 0)
				{
					var crew = ship.Crew.Assigned[^1];
					crew.Delete(false);

					soulCache?.Enqueue(crew);

					amount -= 1;
				}
				return initialAmount - amount;
			}
			return (Spawner as StasisShipSpawner)?.ResourcesMemory?.RemoveCrew(amount, soulCache) ?? 0;
		}

		public static implicit operator MetaShip(Ship ship) => new(ship);
		public static implicit operator MetaShip(StasisSpawner spawner) => new(spawner);

		public override string ToString()
		{
			var builder = new StringBuilder();
			builder.Append("MetaShip");
			builder.Append(" { ");
			// The spacing follows record-style output; PrintMembers returns true, so a space
			// always comes before the closing brace.
			if (PrintMembers(builder))
				builder.Append(' ');
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append("Ship = ");
			builder.Append(Ship is { } ? Ship.ToString() : "<null>");
			builder.Append(", Spawner = ");
			builder.Append(Spawner is { } ? Spawner.ToString() : "<null>");
			builder.Append(", UniqueID = ");
			builder.Append(UniqueID.ToString());
			builder.Append(", DetWorldCenter = ");
			builder.Append(DetWorldCenter.ToString());
			builder.Append(", DetWorldBoundingCircle = ");
			builder.Append(DetWorldBoundingCircle.ToString());
			builder.Append(", PlayerIndex = ");
			builder.Append(PlayerIndex.ToString());
			builder.Append(", IsSignificant = ");
			builder.Append(IsSignificant.ToString());
			builder.Append(", CrewCount = ");
			builder.Append(CrewCount.ToString());
			builder.Append(", CrewCapacity = ");
			builder.Append(CrewCapacity.ToString());
			builder.Append(", RemainingCrewCapacity = ");
			builder.Append(RemainingCrewCapacity.ToString());
			return true;
		}

		public static bool operator !=(MetaShip left, MetaShip right) => !(left == right);

		public static bool operator ==(MetaShip left, MetaShip right) => left.Equals(right);

		/// <summary>
		/// Combines both hashes, with null giving 0 from the default comparer.
		/// </summary>
		public override int GetHashCode() => EqualityComparer<Ship?>.Default.GetHashCode(_ship) * -1521134295 + EqualityComparer<StasisSpawner?>.Default.GetHashCode(_spawner);

		public override bool Equals(object? obj) => obj is MetaShip other && Equals(other);

		public bool Equals(MetaShip other) => EqualityComparer<Ship?>.Default.Equals(_ship, other._ship) && EqualityComparer<StasisSpawner?>.Default.Equals(_spawner, other._spawner);
	}
}
