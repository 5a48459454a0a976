/*
 * Answers "what will be there" questions about a ship's parts and doors by combining the ship's
 * live state, its optional construction queue, and the pending add and remove sets held on this
 * update object. There are three kinds of lookup. Existing-or-queued lookups take real items that
 * are not queued for deconstruction, then fall back to queued constructions. Blueprint and
 * physical lookups take the ship's item unless it is in a to-remove set, then scan the matching
 * to-add list in order. Instances are pooled: Alloc or ReadFrom take one from ObjectPool, and
 * Destroy clears it and recycles it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Random;

namespace Garvetix.Ships
{
	partial class ShipUpdateInfo : ReferenceCounted, ICloneable<ShipUpdateInfo>
	{
		/// <summary>
		/// A real door wins only when it is not excluded by DoorsToRemove (checked only when
		/// checkRemoving is set) and is not queued for deconstruction. Otherwise the queued
		/// construction at that location is returned, and checkRemoving is never applied to it.
		/// </summary>
		public DoorInfo? GetExistingOrQueuedDoor (DoorLocation doorLoc, bool checkRemoving = false)
		{
			Door door = Ship.Doors[doorLoc];
			// The comparison `!= true` makes a null construction manager count as "not queued for
			// deconstruction".
			if (door != null && (!checkRemoving || !DoorsToRemove.Contains(door)) && (Ship.OptionalConstructionManager?.IsDeconstructionQueued(door) != true))
				return door;
			QueuedDoorConstruction queuedConstruction = Ship.OptionalConstructionManager?.GetQueuedConstruction(doorLoc);
			if (queuedConstruction != null)
				return queuedConstruction.Door;
			return null;
		}

		/// <summary>
		/// This is a lazy iterator, so the remove sets and the queue are read while the caller
		/// enumerates. Real parts are yielded before queued ones, so one area can yield both.
		/// </summary>
		public IEnumerable<PartInfo> GetExistingOrQueuedPartsInside (IntRect rect, bool checkRemoving = false)
		{
			var queued = Ship.OptionalConstructionManager;
			foreach (Part? part in Ship.Parts.GetIntersectingFor(rect))
				if ((!checkRemoving || !PartsToRemove.Contains(part)) && (queued?.IsDeconstructionQueued(part, includeUnderlying: true) != true))
					yield return part;
			if (queued != null)
				foreach (QueuedPartConstruction queuedItem in queued.QueuedPartConstructions)
				{
					// A queued part already placed under construction is skipped when it is being
					// taken down again.
					if (queuedItem.Part.Rect.IntersectsWith(rect)
						&& (!checkRemoving || !(queuedItem.GetTracker(out var placed) != null && queued.IsDeconstructionQueued(placed!, true)))
					)
						yield return queuedItem.Part;
				}
		}

		/// <summary>
		/// The real part must match exactly on its Normal rect. A queued construction of pi counts
		/// as present whatever checkRemoving is.
		/// </summary>
		public bool HasExistingOrQueuedPart (PartInfo pi, bool checkRemoving = false)
		{
			Part part = Ship.Parts.GetExactPart(pi, PartRectType.Normal);
			if (part != null && (!checkRemoving || !PartsToRemove.Contains(part)) && (Ship.OptionalConstructionManager?.IsDeconstructionQueued(part, includeUnderlying: true) != true))
				return true;
			if (Ship.OptionalConstructionManager?.IsConstructionQueued(pi) == true)
				return true;
			return false;
		}

		/// <summary>
		/// This is the same test as HasExistingOrQueuedPart, but it looks up by the Normal-rect
		/// cell instead of by an exact part.
		/// </summary>
		public bool HasExistingOrQueuedPartAt (IntVector2 cell, bool checkRemoving = false)
		{
			Part part = Ship.Parts[cell, PartRectType.Normal];
			if (part != null && (!checkRemoving || !PartsToRemove.Contains(part)) && (Ship.OptionalConstructionManager?.IsDeconstructionQueued(part, includeUnderlying: true) != true))
				return true;
			if (Ship.OptionalConstructionManager?.IsConstructionQueued(cell) == true)
				return true;
			return false;
		}

		/// <summary>
		/// This is the door counterpart of HasExistingOrQueuedPart: an exact real door that is not
		/// being removed, or a queued construction of di.
		/// </summary>
		public bool HasExistingOrQueuedDoor (DoorInfo di, bool checkRemoving = false)
		{
			Door door = Ship.Doors.GetExactDoor(di);
			if (door != null && (!checkRemoving || !DoorsToRemove.Contains(door)) && (Ship.OptionalConstructionManager?.IsDeconstructionQueued(door) != true))
				return true;
			if (Ship.OptionalConstructionManager?.IsConstructionQueued(di) == true)
				return true;
			return false;
		}

		public bool HasExistingOrQueuedDoorAt (DoorLocation doorLoc, bool checkRemoving = false)
		{
			Door door = Ship.Doors[doorLoc];
			if (door != null && (!checkRemoving || !DoorsToRemove.Contains(door)) && (Ship.OptionalConstructionManager?.IsDeconstructionQueued(door) != true))
				return true;
			if (Ship.OptionalConstructionManager?.IsConstructionQueued(doorLoc) == true)
				return true;
			return false;
		}

		/// <summary>
		/// Pooled instances reach here after Destroy has set p_ship to null, so the ship must be
		/// assigned again on every allocation.
		/// </summary>
		public static ShipUpdateInfo Alloc (Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException("ship");

			var info = ObjectPool<ShipUpdateInfo>.Alloc();
			info.p_ship = ship;
			return info;
		}

		/// <summary>
		/// The reader fills the pooled instance's content directly, and this code does not assign
		/// p_ship.
		/// </summary>
		[GenericConstructor]
		public static ShipUpdateInfo ReadFrom (GenericSerialReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			var info = ObjectPool<ShipUpdateInfo>.Alloc();
			reader.ReadContent(info);
			return info;
		}

		/// <summary>
		/// A blueprint part that is in BlueprintPartsToRemove falls through to the to-add scan.
		/// With nullIfDestroyed set, a matching destroyed part returns null at once, without
		/// checking the to-add list.
		/// </summary>
		public PartInfo? GetCurrentBlueprintPartAtCell (IntVector2 cell, PartRectType rectToCheck = PartRectType.Normal, bool nullIfDestroyed = false)
		{
			BlueprintPart bpPart = Ship.BlueprintParts[cell, rectToCheck];
			if (bpPart != null)
			{
				var part = (PartInfo)bpPart;
				// The destroyed-part match always uses the Normal rect, whatever rectToCheck is.
				if (nullIfDestroyed && Ship.DestroyedParts.GetExactPart(part.Rules, part.Location, part.Rotation, part.FlipX, PartRectType.Normal) != null)
					return null;
				if (!BlueprintPartsToRemove.Contains(part))
					return part;
			}

			foreach (PartInfo part in BlueprintPartsToAdd)
			{
				// The Normal rect depends only on location and rotation, while the Physical rect
				// also takes FlipX. Any other rect type throws, but only once a to-add entry is
				// examined.
				IntRect rect = rectToCheck switch
				{
					PartRectType.Normal => part.Rules.GetRect(part.Location, part.Rotation),
					PartRectType.Physical => part.Rules.GetPhysicalRect(part.Location, part.Rotation, part.FlipX),
					_ => throw new ArgumentOutOfRangeException(nameof(rectToCheck), rectToCheck, null),
				};
				if (rect.Contains(cell))
					return part;
			}

			return null;
		}

		/// <summary>
		/// The ship's real part is used unless it is in PartsToRemove. Otherwise the first
		/// PartsToAdd entry whose chosen rect contains the cell is returned.
		/// </summary>
		public PartInfo? GetCurrentPhysicalPartAtCell (IntVector2 cell, PartRectType rectToCheck = PartRectType.Normal)
		{
			Part realPart = Ship.Parts[cell, rectToCheck];
			if (realPart != null)
			{
				var part = (PartInfo)realPart;
				if (!PartsToRemove.Contains(part))
					return part;
			}

			foreach (PartInfo part in PartsToAdd)
			{
				IntRect rect = rectToCheck switch
				{
					PartRectType.Normal => part.Rules.GetRect(part.Location, part.Rotation),
					PartRectType.Physical => part.Rules.GetPhysicalRect(part.Location, part.Rotation, part.FlipX),
					_ => throw new ArgumentOutOfRangeException(nameof(rectToCheck), rectToCheck, null),
				};
				if (rect.Contains(cell))
					return part;
			}

			return null;
		}

		/// <summary>
		/// Unlike the two methods above, the to-add scan here always tests each part's Rect.
		/// </summary>
		public PartInfo? GetCurrentPhysicalOrQueuedPartAtCell (IntVector2 cell)
		{
			PartInfo? existingPart = GetExistingOrQueuedPart(cell, false);
			if (existingPart != null && !PartsToRemove.Contains(existingPart.Value))
				return existingPart;

			foreach (PartInfo part in PartsToAdd)
			{
				IntRect rect = part.Rect;
				if (rect.Contains(cell))
					return part;
			}

			return null;
		}

		/// <summary>
		/// A removed blueprint door can be replaced by one in BlueprintDoorsToAdd at the same
		/// location, and the first match in list order wins.
		/// </summary>
		public DoorInfo? GetCurrentBlueprintDoorAtLocation (DoorLocation doorLoc)
		{
			BlueprintDoor bpDoor = Ship.BlueprintDoors[doorLoc];
			if (bpDoor != null)
			{
				var door = (DoorInfo)bpDoor;
				if (!BlueprintDoorsToRemove.Contains(door))
					return door;
			}

			foreach (DoorInfo door in BlueprintDoorsToAdd)
				if (door.Location == doorLoc)
					return door;

			return null;
		}

		public DoorInfo? GetCurrentPhysicalDoorAtLocation (DoorLocation doorLoc)
		{
			Door realDoor = Ship.Doors[doorLoc];
			if (realDoor != null)
			{
				var door = (DoorInfo)realDoor;
				if (!DoorsToRemove.Contains(door))
					return door;
			}

			foreach (DoorInfo door in DoorsToAdd)
				if (door.Location == doorLoc)
					return door;

			return null;
		}

		/// <summary>
		/// The local rect is moved into world space before the query. The predicate drops the ship
		/// itself, so the result is true only when some other ship overlaps. ignoreJunk only
		/// changes one query argument from null to false.
		/// </summary>
		public static bool TestBlockage (Ship ship, IntRect localRect, bool ignoreJunk)
		{
			if (ship == null)
				throw new ArgumentNullException("ship");
			var rect = (RotRect)localRect;
			rect = ship.DetTransformShapeToWorld(rect);
			// The temporary list is released by `using` when the method returns.
			using var overlapping = TempList<Ship>.Alloc();
			if (ignoreJunk)
				ship.Sim.Ships.DetFindIntersectingWith(rect, overlapping, false, false, s => s != ship);
			else
				ship.Sim.Ships.DetFindIntersectingWith(rect, overlapping, false, null, s => s != ship);
			return overlapping.Count > 0;
		}

		/// <summary>
		/// Clear runs before Recycle so that a reused instance starts with empty sets and no ship.
		/// </summary>
		protected override void Destroy ()
		{
			Clear();
			p_ship = null;
			ObjectPool<ShipUpdateInfo>.Recycle(this);
		}

		/// <summary>
		/// This counts every door location around part.Rect that currently holds a blueprint door,
		/// including pending blueprint additions and removals.
		/// </summary>
		int CountBlueprintDoors (PartInfo part)
		{
			int count = 0;

			IntRect rect = part.Rect;
			foreach (DoorLocation dl in DoorsManager.GetAllDoorLocationsFor(rect))
				if (GetCurrentBlueprintDoorAtLocation(dl) != null)
					count += 1;

			return count;
		}

		IEnumerable<DoorInfo> GetBlueprintDoors (PartInfo part)
		{
			IntRect rect = part.Rect;
			foreach (DoorLocation dl in DoorsManager.GetAllDoorLocationsFor(rect))
				if (GetCurrentBlueprintDoorAtLocation(dl) is DoorInfo door)
					yield return door;
		}

		bool IsOtherShip (Ship s) => s != Ship;

		/// <summary>
		/// Nothing is recorded unless spawn tracking is on. Each resource type gets its own lazily
		/// allocated wheel, weighted by amount. For example, 3 units at rect A and 1 unit at rect B
		/// give weights 3 and 1.
		/// </summary>
		void AddRefundSpawnLocation (ID<ResourceRules> resourceType, int amount, Rect localRect, ref CostTracking a)
		{
			if (a.worldResourceRefundSpawnLocations == null)
				return;

			var worldRect = (RotRect)Ship.DetTransformShapeToWorld((RotRect)localRect);
			if (!a.worldResourceRefundSpawnLocations.TryGetValue(resourceType, out TempIntRouletteWheel<RotRect> wheel))
				a.worldResourceRefundSpawnLocations.Add(resourceType, wheel = TempIntRouletteWheel<RotRect>.Alloc());
			wheel.Add(worldRect, amount);
		}

		/// <summary>
		/// Credits are summed only while a per-item cost is being tracked.
		/// </summary>
		void AddCreditsToItemCost (int credits, ref CostTracking a)
		{
			if (a.itemCost != null)
				a.itemCost.Credits = a.itemCost.Credits + credits;
		}

		void AddResourceToItemCost (ID<ResourceRules> resourceType, int amount, ref CostTracking a)
		{
			ShipCost itemCost = a.itemCost;
			if (itemCost == null)
				return;
			itemCost.Resources.AddCount(resourceType, amount);
		}

		/// <summary>
		/// This moves the accumulated item cost into the bill of sale as one item, then zeroes it
		/// for the next item. Without a bill of sale, the item cost keeps accumulating.
		/// </summary>
		void AddItemConstructionCost (string itemName, ref CostTracking a)
		{
			if (a.itemCost != null && a.billOfSale != null)
			{
				a.billOfSale.AddConstructionCost(itemName, a.itemCost, 1);
				a.itemCost.Clear();
			}
		}

		/// <summary>
		/// This mirrors AddItemConstructionCost but records a refund.
		/// </summary>
		void AddItemDeconstructionRefund (string itemName, ref CostTracking a)
		{
			if (a.itemCost != null && a.billOfSale != null)
			{
				a.billOfSale.AddDeconstructionRefund(itemName, a.itemCost, 1);
				a.itemCost.Clear();
			}
		}

		/// <summary>
		/// A missing part on either side is passed as null rules, a zero location, rotation 0 and
		/// no flip.
		/// </summary>
		static bool AllowsDoorBetweenParts (ref DoorCheck a, ref PartPair b)
		{
			DoorLocation dl = a.di.Location;
			return PartRules.AllowsDoorBetween(dl, b.pi1?.Rules, b.pi1?.Location ?? IntVector2.Zero, b.pi1?.Rotation ?? 0, b.pi1?.FlipX ?? false, b.pi2?.Rules, b.pi2?.Location ?? IntVector2.Zero, b.pi2?.Rotation ?? 0, b.pi2?.FlipX ?? false);
		}

		/// <summary>
		/// The part's allowed contiguity is rotated and flipped into place before its adjacent
		/// cells are walked. Each neighbor's contiguity is shifted two of four rotation steps, so
		/// rotation 3 becomes Wrap(5,4) = 1. The method returns true on the first shared flag.
		/// </summary>
		bool HasContiguousNeighbor (PartInfo pi)
		{
			AdjacencyFlags adjacency = pi.Rules.AllowedContiguity.RotateFlip(pi.Rotation, pi.FlipX);
			foreach ((IntVector2 cell, AdjacencyFlags flags) in pi.PhysicalRect.GetAdjacentCellsWithAdjacency(adjacency))
			{
				PartInfo? adjPart = GetExistingOrQueuedOrAddedPart(cell, false);
				// A neighbor counts only if its physical rect really covers the adjacent cell.
				if (adjPart != null && adjPart.Value.PhysicalRect.Contains(cell))
				{
					AdjacencyFlags adjAdjacency = adjPart.Value.Rules.AllowedContiguity.RotateFlip(Mathx.Wrap(adjPart.Value.Rotation + 2, 4), adjPart.Value.FlipX);
					if ((flags & adjAdjacency) != 0)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Unless allowOverwrite is set, any existing or queued door blocks the location. The part
		/// rules then judge the parts on both sides, either of which may be absent.
		/// </summary>
		bool CanPlaceDoorAt (DoorLocation doorLoc, bool allowOverwrite = false)
		{
			if (!allowOverwrite && HasExistingOrQueuedDoorAt(doorLoc))
				return false;

			var a = GetExistingOrQueuedOrAddedPart(doorLoc.Cell, false);
			var b = GetExistingOrQueuedOrAddedPart(doorLoc.OppositeCell, false);
			return PartRules.AllowsDoorBetween(doorLoc, a?.Rules, a?.Location ?? IntVector2.Zero, a?.Rotation ?? 0, a?.FlipX ?? false, b?.Rules, b?.Location ?? IntVector2.Zero, b?.Rotation ?? 0, b?.FlipX ?? false);
		}

		/// <summary>
		/// The part being placed is described by its rules and pose from a, and the neighbor is
		/// read from c.
		/// </summary>
		bool AllowsDoorToAdjacentPart (ref PartDoorPlacement a, ref DoorLocationCheck b, ref AdjacentPartCheck c)
		{
			DoorLocation dl = b.doorLoc;
			return PartRules.AllowsDoorBetween(dl, a.part, a.partLoc, a.partRot, a.partFlipX, c.adjPart?.Rules, c.adjPart?.Location ?? IntVector2.Zero, c.adjPart?.Rotation ?? 0, c.adjPart?.FlipX ?? false);
		}

		/// <summary>
		/// With no neighbor there is nothing to limit. Counts are cached per adjacent part in
		/// partDoorCounts and are not incremented here. For example, MaxDoors 2 with 2 blueprint
		/// doors gives false.
		/// </summary>
		bool AdjacentPartHasDoorCapacity (ref PartDoorPlacement a, ref AdjacentPartCheck b)
		{
			if (b.adjPart == null)
				return true;

			if (!a.partDoorCounts.TryGetValue(b.adjPart.Value, out int doorCount))
				a.partDoorCounts.Add(b.adjPart.Value, doorCount = CountBlueprintDoors(b.adjPart.Value));
			return doorCount < b.adjPart.Value.Rules.MaxDoors;
		}
	}
}
