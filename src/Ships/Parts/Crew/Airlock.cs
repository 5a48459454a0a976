/*
 * Tracks airlocks and answers airlock queries for crew pathing, and also acts as a resource sink
 * that throws delivered resources out of the ship. While its part is operational, each airlock is
 * listed in three static weak-keyed tables: by part, by ship, and by every contiguous path set
 * whose rectangle holds its enter/exit cell. The static queries read those tables to find airlocks
 * on a ship, reachable from a part or cell, or nearest to a point. OnOperational fills the tables
 * and subscribes to the part's path-set events, and OnNonOperational reverses both, throwing if an
 * entry is missing, so the two calls must pair. Received resources become nuggets spawned later
 * through the simulation's deterministic queue.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Crew;
using Garvetix.Resources;
using Garvetix.Simulation;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Crew.Pathing;
using Halfling.Geometry;
using Halfling;
using Halfling.Serialization;
using Halfling.PortableHashing;
using System.Linq;
using Halfling.Timing;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation.MediaEffects;


namespace Garvetix.Ships.Parts.Crew {
	class Airlock : OperationalPartComponent, IResourceSink 	{
	
		public AirlockRules Rules {
			get;
		}

		/// <summary>
		/// Maps the rules' point through the part's placement into ship-local space. It is
		/// recomputed on each read, so it follows the part.
		/// </summary>
		public Vector2 LocalEnterExitPoint {
			get {
				return Part.TransformPointFromRules(Rules.EnterExitPoint);
			}
		}

		/// <summary>
		/// Uses the ship's Det transform, the one the ejection and nearest-airlock logic here also
		/// use. VisualWorldEnterExitPoint below uses the plain transform instead.
		/// </summary>
		public Vector2 DetWorldEnterExitPoint {
			get {
				return Ship.DetTransformPointToWorld(LocalEnterExitPoint);
			}
		}

		public Vector2 VisualWorldEnterExitPoint {
			get {
				return Ship.TransformPointToWorld(LocalEnterExitPoint);
			}
		}

		/// <summary>
		/// An unset rules rectangle falls back to the part's whole physical rect. A set one is
		/// placed using the part's location, rotation and flip.
		/// </summary>
		public Rect UITileRect {
			get {
				Rect? tileRect = Rules.UITileRect;
				if (tileRect != null) {
					return Part.Rules.GetShipRelativeRect(tileRect.Value, Part.Location, Part.Rotation, Part.FlipX);	
				}
				return Part.PhysicalRect;
			}
		}

		public Airlock(AirlockRules rules) : base(rules) {
			Rules = rules;
		}

		public void OnCrewEnter() {
			PlayOneShotMediaEffects(Rules.CrewEnterEffects);
		}

		public void OnCrewLeave() {
			PlayOneShotMediaEffects(Rules.CrewLeaveEffects);
		}

		/// <summary>
		/// The weak keys keep these indexes from holding a ship, part or path set alive. Each list
		/// keeps airlocks in the order they were added, and that order decides which airlock
		/// GetAnyInPathSet and the path-set fallback return.
		/// </summary>
		private static readonly ConditionalWeakTable<Ship, List<Airlock>> s_shipAirlocks = new ConditionalWeakTable<Ship, List<Airlock>>();
		private static readonly ConditionalWeakTable<Part, Airlock> s_partAirlocks = new ConditionalWeakTable<Part, Airlock>();
		private static readonly ConditionalWeakTable<ContiguousPathSet, List<Airlock>> s_pathSetAirlocks = new ConditionalWeakTable<ContiguousPathSet, List<Airlock>>();

		/// <summary>
		/// The nugget is made inside the deterministic callback keyed by the ship's UniqueID, so it
		/// exists only later, and callers get it only through onEjected. It spawns half the part's
		/// Y size behind its centre; for example, Size.Y = 2 puts it one unit back. It moves
		/// opposite the part's Direction, plus a random offset from NuggetEjectDirection, at a
		/// random speed from NuggetEjectVelocity.
		/// </summary>
		public void EjectResources(ID<ResourceRules> resourceType, int amount, Action<Nugget> onEjected = null) {
			Sim.EnqueueDeterministic(Ship.UniqueID, 
				() => {
					Nugget nugget = Ship.Resources.MakeNugget(resourceType, amount);
					Vector2 cellPos = Ship.DetTransformPointToWorld(Part.LocalCenter - Part.Direction.Vector * (Part.Size.Y * 0.5f));
					nugget.FixedDet(
						worldPos: cellPos,
						velocity: Vector2.FromAngle(Ship.DetTransformRotationToWorld(Part.Direction + Rand.Angle(Rules.NuggetEjectDirection) + Angle.HalfTurn)) * Rand.Single(Rules.NuggetEjectVelocity)
					);
					onEjected?.Invoke(nugget);
				});
		}
		
		/// <summary>
		/// Returns the stored list itself, not a copy, so it reflects later registrations. Changing
		/// airlocks while a caller is enumerating it makes List&lt;T&gt; throw.
		/// </summary>
		public static IEnumerable<Airlock> GetAllOnShip(Ship ship) {
			if (ship == null) {
				throw new ArgumentNullException("ship");
			}
			if (s_shipAirlocks.TryGetValue(ship, out List<Airlock> list)) {
				return list;
			}
			return Enumerable.Empty<Airlock>();
		}

		/// <summary>
		/// This is an iterator, so the null check and the lookup run only when enumeration starts,
		/// not at the call.
		/// </summary>
		public static IEnumerable<Airlock> GetAllContiguousWith(Part part) {
			if (part == null) {
				throw new ArgumentNullException("part");
			}
			if (s_shipAirlocks.TryGetValue(part.Ship, out List<Airlock> airlocks)) {
				for (int i = 0; i < airlocks.Count; i++) {
					Airlock airlock = airlocks[i];
					if (airlock.Part.HasPathTo(part)) {
						yield return airlock;
					}
				}
			}
		}

		/// <summary>
		/// Same as the overload above, but reachability is tested against one cell of the target
		/// part.
		/// </summary>
		public static IEnumerable<Airlock> GetAllContiguousWith(Part part, IntVector2 theirCell) {
			if (part == null) {
				throw new ArgumentNullException("part");
			}
			if (s_shipAirlocks.TryGetValue(part.Ship, out List<Airlock> airlocks)) {
				for (int i = 0; i < airlocks.Count; i++) {
					Airlock airlock = airlocks[i];
					if (airlock.Part.HasPathTo(part, theirCell)) {
						yield return airlock;
					}
				}
			}
		}
		
		/// <summary>
		/// First walks parts in the order SearchPartsFrom yields them, capped by
		/// MaxPartSearchIterations, and returns the first one carrying an airlock. If none turns up
		/// within that cap, it walks contiguity sets and returns the first-registered airlock of
		/// the first set that has any. Here "nearest" means first in search order. It returns null
		/// when both searches find nothing.
		/// </summary>
		public static Airlock GetNearestContiguousWith(Part part) {
			if (part == null) {
				throw new ArgumentNullException("part");
			}
			Ship ship = part.Ship;
			
			foreach ((Part otherPart, _, _) in ship.Paths.SearchPartsFrom(part.Rect, useTraffic: false, maxSearchIterations: ship.Rules.MaxPartSearchIterations)) {
				Airlock airlock = GetOnPart(otherPart);
				if (airlock != null) {
					return airlock;
				}
			}
			
			foreach ((ContiguousPathSet set, _) in ship.PathContiguity.SearchSetsFrom(part)) {
				if (s_pathSetAirlocks.TryGetValue(set, out List<Airlock> airlocks)) {
					if (airlocks.Count > 0) {
						return airlocks[0];
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Same two-phase search as the part overload, starting from a single cell.
		/// </summary>
		public static Airlock GetNearestContiguousWith(Ship ship, IntVector2 cell) {
			if (ship == null) {
				throw new ArgumentNullException("ship");
			}
			
			foreach ((Part partOnShip, _, _) in ship.Paths.SearchPartsFrom(cell, useTraffic: false, maxSearchIterations: ship.Rules.MaxPartSearchIterations)) {
				Airlock airlock = GetOnPart(partOnShip);
				if (airlock != null) {
					return airlock;
				}
			}
			
			foreach ((ContiguousPathSet set, _) in ship.PathContiguity.SearchSetsFrom(cell)) {
				if (s_pathSetAirlocks.TryGetValue(set, out List<Airlock> airlocks)) {
					if (airlocks.Count > 0) {
						return airlocks[0];
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Picks the smallest squared distance from each airlock's DetWorldCenter, which ranks the
		/// same as true distance without a square root. The cheap distance test runs before the
		/// path check, so pathing is tested only for candidates closer than the current best. Ties
		/// keep the earlier airlock. contiguousWithCell is ignored when no part is given, and the
		/// method returns null if nothing qualifies.
		/// </summary>
		public static Airlock GetNearestOnShip(Ship ship, Vector2 worldPoint, Part contiguousWithPart = null, IntVector2? contiguousWithCell = null) {
			bool _CheckContiguity(Airlock airlock) {
				if (contiguousWithPart != null) {
					Part p = contiguousWithPart;
					if (contiguousWithCell != null) {
						IntVector2 cell = contiguousWithCell.Value;
						return airlock.Part.HasPathTo(p, cell);
					}
					else {
						return airlock.Part.HasPathTo(p);
					}
				}

				return true;
			}
			
			Airlock nearest = null;
			float nearestDist = float.PositiveInfinity;
			if (s_shipAirlocks.TryGetValue(ship, out List<Airlock> list)) {
				for (int i = 0; i < list.Count; i++) {
					Airlock airlock = list[i];
					float dist = airlock.Part.DetWorldCenter.DistanceSquaredTo(worldPoint);
					if (dist < nearestDist && _CheckContiguity(airlock)) {
						nearest = airlock;
						nearestDist = dist;
					}
				}
			}

			return nearest;
		}

		/// <summary>
		/// Uses the other ship's DetWorldCenter as the target point.
		/// </summary>
		public static Airlock GetNearestToShip(Ship onShip, Ship toShip, Part contiguousWithPart = null, IntVector2? contiguousWithCell = null) {
			return GetNearestOnShip(onShip, toShip.DetWorldCenter, contiguousWithPart, contiguousWithCell);
		}

		/// <summary>
		/// True only while at least one airlock on the ship is operational.
		/// </summary>
		public static bool HasOnShip(Ship ship) {
			if (ship == null) {
				throw new ArgumentNullException("ship");
			}
			return s_shipAirlocks.TryGetValue(ship, out List<Airlock> list) && list.Count > 0;
		}

		/// <summary>
		/// A part with no ship gives false instead of reaching the table lookup.
		/// </summary>
		public static bool HasContiguousWith(Part part) {
			if (part == null) {
				throw new ArgumentNullException("part");
			}
			if (part.Ship != null && s_shipAirlocks.TryGetValue(part.Ship, out List<Airlock> airlocks)) {
				for (int i = 0; i < airlocks.Count; i++) {
					Airlock airlock = airlocks[i];
					if (airlock.Part.HasPathTo(part)) {
						return true;
					}
				}
			}
			return false;
		}

		public static bool HasContiguousWith(Part part, IntVector2 theirCell) {
			if (part == null) {
				throw new ArgumentNullException("part");
			}
			if (part.Ship != null && s_shipAirlocks.TryGetValue(part.Ship, out List<Airlock> airlocks)) {
				for (int i = 0; i < airlocks.Count; i++) {
					Airlock airlock = airlocks[i];
					if (airlock.Part.HasPathTo(part, theirCell)) {
						return true;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// Non-null only while the part's airlock is operational, because OnOperational adds the
		/// entry and OnNonOperational removes it.
		/// </summary>
		public static Airlock GetOnPart(Part part) {
			if (part == null) {
				throw new ArgumentNullException("part");
			}
			if (s_partAirlocks.TryGetValue(part, out Airlock airlock)) {
				return airlock;
			}
			return null;
		}

		/// <summary>
		/// Like GetAllOnShip, this returns the live stored list.
		/// </summary>
		public static IEnumerable<Airlock> GetInPathSet(ContiguousPathSet set) {
			if (set == null) {
				throw new ArgumentNullException("set");
			}
			if (s_pathSetAirlocks.TryGetValue(set, out List<Airlock> list)) {
				return list;
			}
			return Enumerable.Empty<Airlock>();
		}

		/// <summary>
		/// Returns the earliest-registered airlock still in the set.
		/// </summary>
		public static Airlock GetAnyInPathSet(ContiguousPathSet set) {
			if (set == null) {
				throw new ArgumentNullException("set");
			}
			if (s_pathSetAirlocks.TryGetValue(set, out List<Airlock> list) && list.Count > 0) {
				return list[0];
			}
			return null;
		}
		
		ID<ResourceRules> IResourceSink.ResourceType {
			get { return default(ID<ResourceRules>); }
		}
		
		bool IResourceSink.AllowMultipleReceivedTypes {
			get {
				return true;
			}
		}
		
		bool IResourceSink.IncludeInShipDeltas {
			get {
				return false;
			}
		}
		
		/// <summary>
		/// Capacity is unlimited for every type, because everything received is ejected and never
		/// stored.
		/// </summary>
		int IResourceSink.GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch) {
			return int.MaxValue;
		}
		
		/// <summary>
		/// Crew always deliver to the airlock's own part, whatever the crew or pickup.
		/// </summary>
		Destination IResourceSink.GetDeliveryDestination(CrewSoul crew, Destination? pickupDest) {
			return new Destination(Part);
		}
		
		/// <summary>
		/// When ship rules name a part to tie eject jobs to, the role's priority is looked up under
		/// that part and the fake eject job ID. A null role or a missing key falls back to
		/// DefaultEjectNuggetPriority. Any result of 0 or below is reported as null. For example, a
		/// role value of 3 gives 3, and a fallback default of 0 gives null.
		/// </summary>
		int? IResourceSink.GetBaseRolePriority(Role role, ID<ResourceRules> resourceType) {
			int pri;
			if (Ship.Rules.AssociateEjectNuggetJobWithPart != null) {
				PriorityKey key = new PriorityKey(
						Ship.Rules.AssociateEjectNuggetJobWithPart.Value,
						ResourceTransferJob.FakeEjectJobComponentID
					);
				if (role == null || !role.Priorities.TryGetValue(key, out pri)) {
					pri = Ship.Rules.DefaultEjectNuggetPriority;
				}
			}
			else {
				pri = Ship.Rules.DefaultEjectNuggetPriority;
			}
			if (pri <= 0) return null;
			return pri;
		}
		
		int IResourceSink.GetSortPriority(bool externalDelivery, MPValueType valueType) {
			return 0;
		}
		
		/// <summary>
		/// Reports the full amount as taken at once, although the nugget spawns later on the
		/// deterministic queue. sticky and playSound are not used.
		/// </summary>
		int IResourceSink.ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound) {
			EjectResources(resourceType, amount);
			return amount;
		}

		/// <summary>
		/// ConditionalWeakTable.Add throws if the part already has an entry, so two OnOperational
		/// calls without OnNonOperational between them fail here. Only path sets whose rectangle
		/// holds the enter/exit cell get the airlock, tying it to the set crew actually enter from.
		/// </summary>
		protected sealed override void OnOperational() {
			s_partAirlocks.Add(Part, this);
			List<Airlock> airlocks = s_shipAirlocks.GetValue(Ship, _ => new List<Airlock>());
			airlocks.Add(this);
			IntVector2 localEnterExitCell = Ship.GetCellFromShipLoc(LocalEnterExitPoint);
			if (Part.ContiguousPathSets != null) {
				foreach ((ContiguousPathSet set, IntRect r) in Part.ContiguousPathSets) {
					if (r.Contains(localEnterExitCell)) {
						List<Airlock> airlocks2 = s_pathSetAirlocks.GetValue(set, _ => new List<Airlock>());
						airlocks2.Add(this);
					}
				}
			}
			// Subscribes after the initial scan, so sets added or removed later keep the path-set
			// index current.
			Part.AddedToContiguousPathSet += OnPathSetAdded;
			Part.RemovedFromContiguousPathSet += OnPathSetRemoved;
		}
		
		/// <summary>
		/// Removal recomputes the enter/exit cell and walks the part's current sets. It matches
		/// what was added only if that cell and set list still give the same matches, and any gap
		/// throws InvalidOperationException.
		/// </summary>
		protected sealed override void OnNonOperational() {
			if (!s_partAirlocks.Remove(Part)) {
				throw new InvalidOperationException("Was not associated with a part.");
			}
			if (!s_shipAirlocks.TryGetValue(Ship, out List<Airlock> airlocks) || !airlocks.Remove(this)) {
				throw new InvalidOperationException("Wasn't associated with a ship.");
			}
			IntVector2 localEnterExitCell = Ship.GetCellFromShipLoc(LocalEnterExitPoint);
			if (Part.ContiguousPathSets != null) {
				foreach ((ContiguousPathSet set, IntRect r) in Part.ContiguousPathSets) {
					if (r.Contains(localEnterExitCell)) {
						if (!s_pathSetAirlocks.TryGetValue(set, out List<Airlock> airlocks2) || !airlocks2.Remove(this)) {
							throw new InvalidOperationException("Wasn't associated with a contiguous path set.");
						}
					}
				}
			}
			Part.AddedToContiguousPathSet -= OnPathSetAdded;
			Part.RemovedFromContiguousPathSet -= OnPathSetRemoved;
		}
		
		/// <summary>
		/// Applies the same containment filter as OnOperational to a newly joined set.
		/// </summary>
		private void OnPathSetAdded(ContiguousPathSet set, IntRect r) {
			IntVector2 localEnterExitCell = Ship.GetCellFromShipLoc(LocalEnterExitPoint);
			if (r.Contains(localEnterExitCell)) {
				List<Airlock> airlocks2 = s_pathSetAirlocks.GetValue(set, _ => new List<Airlock>());
				airlocks2.Add(this);
			}
		}
		
		/// <summary>
		/// Throws if the set was expected to list this airlock but does not.
		/// </summary>
		private void OnPathSetRemoved(ContiguousPathSet set, IntRect r) {
			IntVector2 localEnterExitCell = Ship.GetCellFromShipLoc(LocalEnterExitPoint);
			if (r.Contains(localEnterExitCell)) {
				if (!s_pathSetAirlocks.TryGetValue(set, out List<Airlock> airlocks2) || !airlocks2.Remove(this)) {
					throw new InvalidOperationException("Wasn't associated with the contiguous path set.");
				}
			}
		}
	}
	
	/// <summary>
	/// Fields marked PortableHash go into the portable hash. The two media-effect fields are
	/// serialized but not hashed.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Airlock")]
	[ReflectivePortableHashing(Explicit = true)]
	class AirlockRules : OperationalPartComponentRules {
		/// <summary>
		/// Given in the part's rules space; LocalEnterExitPoint places it on the ship.
		/// </summary>
		[Serialize]
		[PortableHash]
		public Vector2 EnterExitPoint;
		
		[Serialize]
		[PortableHash]
		public Range<float> NuggetEjectVelocity;
		
		/// <summary>
		/// A random angle from this range is added to the part's direction plus a half turn when
		/// ejecting.
		/// </summary>
		[Serialize]
		[PortableHash]
		public Range<Angle> NuggetEjectDirection;
		
		[Serialize]
		[PortableHash]
		public Time NuggetEjectDoorOpenDuration;

		/// <summary>
		/// When null, UITileRect uses the part's physical rect.
		/// </summary>
		[Serialize(Optional=true)]
		[PortableHash]
		public Rect? UITileRect;

		[Serialize(Optional=true)]
		[PortableHash]
		public ID<PartComponentRules>? EntryToggle;

		[Serialize(Optional=true)]
		[PortableHash]
		public ID<PartComponentRules>? ExitToggle;
		
		[Serialize(Optional = true)]
		public MultiMediaEffectRules CrewLeaveEffects;
		
		[Serialize(Optional = true)]
		public MultiMediaEffectRules CrewEnterEffects;

		public override PartComponent CreateComponent() {
			return new Airlock(this);
		}
	}
}
