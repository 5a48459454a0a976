/*
 * Lets ship generator stages find where a new part may go by replacing existing filler parts, and
 * rank candidate spots and orientations. A location is valid only if every cell it covers holds a
 * part listed in ReplaceableParts, a trial add through ShipUpdateInfo succeeds, any door the part
 * needs can be made, and the walkable cells around the rectangle stay connected. Candidate spots
 * are ranked by a LocationComparison chosen from a PartPlacementStrategy. RotationFlipWeightValues
 * turns editable weights into a random order of rotation and flip options to try.
 */
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Collections;
using Halfling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Generators.Ships.Stages
{
	abstract partial class BasePlacePartsStage : GeneratorStage
	{
		/// <summary>
		/// Part rule IDs whose parts may be overwritten by new placements; checked cell by cell in
		/// IsRectReplaceable.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		[Editable]
		public ID<PartRules>[] ReplaceableParts;

		/// <summary>
		/// Step limit handed to the breadth-first search in CheckPathSurroundingRemainsContiguous;
		/// with the default of 16, cells farther apart than that around the new part count as cut
		/// off.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		[Editable]
		public int ContiguousPathSearchLength = 16;

		#region Constructors
		/// <summary>
		/// Defaults to a single replaceable entry, the first part rule in the generator's ship
		/// rules.
		/// </summary>
		protected BasePlacePartsStage()
		{
			ReplaceableParts = new[] { Generator.ShipRules.Parts[0].ID };
		}

		/// <summary>
		/// The field is optional in serialized data, so a missing entry leaves it null; restore the
		/// same default as the parameterless constructor.
		/// </summary>
		protected BasePlacePartsStage(GenericSerialReader reader)
			: base(reader)
		{
			if (ReplaceableParts == null)
				ReplaceableParts = new[] { Generator.ShipRules.Parts[0].ID };
		}
		#endregion


		protected bool TryFindBestPartLocation(Ship ship, PartRules part, int rot, bool flipX, LocationComparison locationComparison, Rand rand, out IntRect foundLoc)
		{
			// Wraps the single orientation as a one-item preference list and discards the found
			// rotation and flip, since the caller already fixed them.
			var rotFlip = new[] { (rot, flipX) };
			return TryFindBestPartLocation(ship, part, rotFlip, locationComparison, rand, out foundLoc, out _, out _);
		}

		protected bool TryFindBestPartLocation(Ship ship, PartRules part, LocationComparison locationComparison, Rand rand, out IntRect foundLoc, out int foundRot, out bool foundFlipX)
		{
			// Passes null in place of a preference list, so the shared overload receives no
			// caller-given order of orientations.
			return TryFindBestPartLocation(ship, part, null, locationComparison, rand, out foundLoc, out foundRot, out foundFlipX);
		}
		protected bool TryFindBestPartLocation(Ship ship, ID<PartRules> part, (int rot, bool flipX)[] rotFlipsInPreferenceOrder, LocationComparison locationComparison, Rand rand, out IntRect foundLoc, out int foundRot, out bool foundFlipX)
		{
			// Resolves the ID through the ship's own rules; an ID missing from PartsByID makes the
			// dictionary lookup fail here.
			var partRules = ship.Rules.PartsByID[part];
			return TryFindBestPartLocation(ship, partRules, rotFlipsInPreferenceOrder, locationComparison, rand, out foundLoc, out foundRot, out foundFlipX);
		}

		protected virtual bool IsNewPartLocationValid(Ship ship, PartRules part, IntVector2 loc, int rot, bool flipX)
		{
			// Checks are ordered cheapest first: replaceability of the physical rect, then a trial
			// add, then the door and path checks, which each run their own trial.
			var partRect = part.GetPhysicalRect(loc, rot, flipX);
			if (IsRectReplaceable(ship, partRect))
			{
				// The update info is pooled; the using block returns it even when a check exits
				// early.
				using (var updateInfo = ShipUpdateInfo.Alloc(ship))
				{
					if (updateInfo.TryAddBlueprintPart(part, loc, rot, flipX, true, true, false, false, out _, false))
					{
						return NewPartHasAtLeastOneDoor(ship, part, loc, rot, flipX)
							 && CheckPathSurroundingRemainsContiguous(ship, partRect);
					}
				}
			}
			return false;
		}

		protected virtual bool IsNewPartLocationValid(Ship ship, ID<PartRules> part, IntVector2 loc, int rot, bool flipX)
		{
			var partRules = ship.Rules.PartsByID[part];
			return IsNewPartLocationValid(ship, partRules, loc, rot, flipX);
		}


		/// <summary>
		/// Returns true when every walkable cell just outside the rect that currently leads into it
		/// can still reach the others without passing through the rect.
		/// </summary>
		protected bool CheckPathSurroundingRemainsContiguous(Ship ship, IntRect rect)
		{
			var exteriorCellsToCheck = new HashSet<IntVector2>();

			// Only side neighbours are taken (false excludes diagonals), so each maps to exactly
			// one cell inside the rect.
			foreach (var cell in rect.GetAdjacentCells(false))
			{
				var adjacentPart = ship.BlueprintParts[cell, PartRectType.Physical];
				if (adjacentPart is not null)
				{
					IntVector2 otherCell;
					// Steps back inward: a neighbour left of the rect pairs with the rect cell to
					// its right, and so on for each side.
					if (cell.X < rect.Left)
						otherCell = new IntVector2(cell.X + 1, cell.Y);
					else if (cell.X >= rect.Right)
						otherCell = new IntVector2(cell.X - 1, cell.Y);
					else if (cell.Y < rect.Top)
						otherCell = new IntVector2(cell.X, cell.Y + 1);
					else
						otherCell = new IntVector2(cell.X, cell.Y - 1);
					var otherPart = ship.BlueprintParts[otherCell, PartRectType.Physical];
					// Keeps the outside cell only if its part is open toward the part now inside
					// the rect, i.e. a path crosses that edge today.
					if (otherPart is not null && !adjacentPart.IsWalledAgainst(otherPart, otherCell, true))
						exteriorCellsToCheck.Add(cell);
				}
			}

			// Nothing leads into the rect, so covering it cannot split any path.
			if (exteriorCellsToCheck.Count == 0)
				return true;

			var seedCell = exteriorCellsToCheck.First();
			// Searches outward from one kept cell, treating the rect as blocked, and ticks off the
			// others as they are reached.
			foreach (var (checkCell, distance) in ship.Paths.BreadthFirstPassabilitySearch(
				seedCell,
				ContiguousPathSearchLength,
				c => !rect.Contains(c),
				(PartRules)null))
			{
				exteriorCellsToCheck.Remove(checkCell);
				if (exteriorCellsToCheck.Count == 0)
					return true;
			}

			// Some entry cell was not reached within ContiguousPathSearchLength steps.
			return false;
		}


		protected virtual bool IsRectReplaceable(Ship ship, IntRect rect)
		{
			if (ship is null)
				throw new ArgumentNullException(nameof(ship));

			// An empty cell or a non-listed part anywhere in the rect rejects it.
			foreach (var cell in rect)
			{
				var targetPart = ship.BlueprintParts[cell, PartRectType.Normal];
				if (targetPart == null || !IsPartReplaceable(targetPart))
					return false;
			}
			return true;
		}

		protected virtual bool IsPartReplaceable(BlueprintPart part)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));
			// Compares the part against every ID in ReplaceableParts.
			return MatchesAnyID(part, ReplaceableParts);
		}


		protected static bool NewPartHasAtLeastOneDoor(Ship ship, PartRules part, IntVector2 loc, int rot, bool flipX)
		{
			// Parts that do not demand a door pass without a trial add.
			if (part.GeneratorRequiresDoor == false)
				return true;

			using (var info = ShipUpdateInfo.Alloc(ship))
			{
				// The trial add's own result is ignored; only whether it produced at least one
				// door matters.
				info.TryAddBlueprintPart(part, loc, rot, flipX, false, true, true, false, out _, true);
				return info.BlueprintDoorsToAdd.Count > 0;
			}
		}


		/// <summary>
		/// False when the cell itself is empty; otherwise true if any side neighbour, or with
		/// includeDiagonals any diagonal neighbour, has no part.
		/// </summary>
		protected static bool IsCellAdjacentToExterior(Ship ship, IntVector2 cell, bool includeDiagonals)
		{
			if (!ship.Parts.HasPartAt(cell, PartRectType.Normal))
				return false;

			if (includeDiagonals)
			{
				var tl = new IntVector2(cell.X - 1, cell.Y - 1);
				var tr = new IntVector2(cell.X + 1, cell.Y - 1);
				var bl = new IntVector2(cell.X - 1, cell.Y + 1);
				var br = new IntVector2(cell.X + 1, cell.Y + 1);
				if (!ship.Parts.HasPartAt(tl, PartRectType.Normal)
					|| !ship.Parts.HasPartAt(tr, PartRectType.Normal)
					|| !ship.Parts.HasPartAt(bl, PartRectType.Normal)
					|| !ship.Parts.HasPartAt(br, PartRectType.Normal))
				{
					return true;
				}
			}

			var l = new IntVector2(cell.X - 1, cell.Y);
			var r = new IntVector2(cell.X + 1, cell.Y);
			var t = new IntVector2(cell.X, cell.Y - 1);
			var b = new IntVector2(cell.X, cell.Y + 1);
			return !ship.Parts.HasPartAt(l, PartRectType.Normal)
				|| !ship.Parts.HasPartAt(r, PartRectType.Normal)
				|| !ship.Parts.HasPartAt(t, PartRectType.Normal)
				|| !ship.Parts.HasPartAt(b, PartRectType.Normal);
		}


		#region Comparisons
		/// <returns>Positive if <paramref name="aRot"/> and <paramref name="aFlipX"/> are better than <paramref name="bRot"/> and <paramref name="bFlipX"/>, or 0 if they're equal.</returns>
		protected delegate int LocationComparison(Ship ship, IntRect aLoc, int aRot, bool aFlipX, IntRect bLoc, int bRot, bool bFlipX);

		/// <summary>
		/// Selects which LocationComparison GetComparisonForStrategy returns.
		/// </summary>
		public enum PartPlacementStrategy
		{
			None,
			Centralized,
			Protected,
			AlignWithSimilar,
		}

		/// <summary>
		/// Unlisted enum values throw rather than falling back to a default.
		/// </summary>
		protected static LocationComparison GetComparisonForStrategy(PartPlacementStrategy strategy)
		{
			switch (strategy)
			{
				case PartPlacementStrategy.None: return DefaultComparison;
				case PartPlacementStrategy.Centralized: return CentralizedComparison;
				case PartPlacementStrategy.Protected: return ProtectedComparison;
				case PartPlacementStrategy.AlignWithSimilar: return AlignWithSimilarComparison;
				default: throw new NotSupportedException($"Unknown {nameof(PartPlacementStrategy)} '{strategy}'.");
			}
		}


		/// <summary>
		/// Treats every pair of candidates as equal.
		/// </summary>
		protected static int DefaultComparison(Ship ship, IntRect aLoc, int aRot, bool aFlipX, IntRect bLoc, int bRot, bool bFlipX)
		{
			return 0;
		}


		/// <summary>
		/// Closer to the ship center wins: with aDist 4 and bDist 9, 9.CompareTo(4) is positive, so
		/// a is better.
		/// </summary>
		protected static int CentralizedComparison(Ship ship, IntRect aLoc, int aRot, bool aFlipX, IntRect bLoc, int bRot, bool bFlipX)
		{
			var shipCenter = ship.LocalCenter;
			var aDist = shipCenter.DistanceSquaredTo(aLoc.IntCenter);
			var bDist = shipCenter.DistanceSquaredTo(bLoc.IntCenter);
			return bDist.CompareTo(aDist);
		}

		/// <summary>
		/// The deeper candidate wins; depth 3 against depth 1 gives 2, preferring a.
		/// </summary>
		protected static int ProtectedComparison(Ship ship, IntRect aLoc, int aRot, bool aFlipX, IntRect bLoc, int bRot, bool bFlipX)
		{
			var aScore = GetProtectionDepth(ship, aLoc);
			var bScore = GetProtectionDepth(ship, bLoc);
			return aScore - bScore;
		}

		/// <summary>
		/// Grows layers of cells outward from the rect's border, one step per pass, and returns the
		/// number of full passes made before some layer touches a cell with no part. A rect whose
		/// border touches empty space scores 0.
		/// </summary>
		protected static int GetProtectionDepth(Ship ship, IntRect loc)
		{
			var checkedCells = new HashSet<IntVector2>(loc);
			var cellsToCheck = new HashSet<IntVector2>(loc.GetBorderCells());
			var nextCellsToCheck = new HashSet<IntVector2>();
			int depth = 0;
			while (cellsToCheck.Count > 0)
			{
				foreach (var c in cellsToCheck)
				{
					// Checks the four side neighbours of each cell in the current layer.
					foreach (var ac in new IntRect(c, IntVector2.One).GetAdjacentCells(false))
					{
						if (!ship.Parts.HasPartAt(ac, PartRectType.Normal))
							return depth;
						if (!checkedCells.Contains(ac))
						{
							checkedCells.Add(c);
							nextCellsToCheck.Add(ac);
						}
					}
				}
				// The next layer becomes current and the old set is emptied for reuse, avoiding a
				// new allocation each pass.
				Util.Swap(ref cellsToCheck, ref nextCellsToCheck);
				nextCellsToCheck.Clear();
				depth++;
			}
			return depth;
		}

		/// <summary>
		/// More aligned neighbouring parts wins; 2 against 0 prefers a.
		/// </summary>
		protected static int AlignWithSimilarComparison(Ship ship, IntRect aLoc, int aRot, bool aFlipX, IntRect bLoc, int bRot, bool bFlipX)
		{
			var aCount = CountAlignedParts(ship, aLoc);
			var bCount = CountAlignedParts(ship, bLoc);
			return aCount - bCount;
		}

		/// <summary>
		/// Counts distinct parts touching the rect, diagonals included, that span more than one
		/// cell and share the rect's X and width or its Y and height. The set stops a part touching
		/// several cells from being counted twice.
		/// </summary>
		protected static int CountAlignedParts(Ship ship, IntRect loc)
		{
			var alignedParts = new HashSet<BlueprintPart>();
			foreach (var c in loc.GetAdjacentCells(true))
			{
				var part = ship.BlueprintParts[c, PartRectType.Normal];
				if (part is not null && part.Rect.Area > 1)
				{
					var r = part.Rect;
					if ((r.X == loc.X && r.Width == loc.Width) || (r.Y == loc.Y && r.Height == loc.Height))
						alignedParts.Add(part);
				}
			}
			return alignedParts.Count;
		}
		#endregion

		[ReflectiveSerialization(Explicit = true)]
		[ReflectivePortableHashing(Explicit = true)]
		[ReflectiveEditing(Explicit = true)]
		public class RotationFlipWeightValues
		{
			/// <summary>
			/// Each weight sets how likely this orientation is to be tried early; 0 leaves it out
			/// entirely.
			/// </summary>
			[Serialize(Optional = true)]
			[PortableHash]
			[Editable]
			[Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
			public float RotZeroWeight = 1f;

			[Serialize(Optional = true)]
			[PortableHash]
			[Editable]
			[Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
			public float RotOneWeight = 1f;

			[Serialize(Optional = true)]
			[PortableHash]
			[Editable]
			[Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
			public float RotTwoWeight = 1f;

			[Serialize(Optional = true)]
			[PortableHash]
			[Editable]
			[Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
			public float RotThreeWeight = 1f;

			[Serialize(Optional = true)]
			[PortableHash]
			[Editable]
			[Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
			public float RotZeroFlippedWeight = 1f;

			[Serialize(Optional = true)]
			[PortableHash]
			[Editable]
			[Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
			public float RotOneFlippedWeight = 1f;

			[Serialize(Optional = true)]
			[PortableHash]
			[Editable]
			[Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
			public float RotTwoFlippedWeight = 1f;

			[Serialize(Optional = true)]
			[PortableHash]
			[Editable]
			[Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
			public float RotThreeFlippedWeight = 1f;


			/// <summary>
			/// Draws every positively weighted orientation from a roulette wheel without
			/// replacement, so the result holds each enabled option once, heavier ones tending to
			/// come first. With RotZeroWeight 1, RotOneWeight 3 and all others 0, (1, false) leads
			/// three times in four.
			/// </summary>
			public (int rot, bool flipX)[] PickRotationFlipSequence(Rand rand)
			{
				FloatRouletteWheel<(int rot, bool flipX)> wheel = new FloatRouletteWheel<(int rot, bool flipX)>();
				if (RotZeroWeight > 0)
					wheel.Add((0, false), RotZeroWeight);
				if (RotOneWeight > 0)
					wheel.Add((1, false), RotOneWeight);
				if (RotTwoWeight > 0)
					wheel.Add((2, false), RotTwoWeight);
				if (RotThreeWeight > 0)
					wheel.Add((3, false), RotThreeWeight);

				if (RotZeroFlippedWeight > 0)
					wheel.Add((0, true), RotZeroFlippedWeight);
				if (RotOneFlippedWeight > 0)
					wheel.Add((1, true), RotOneFlippedWeight);
				if (RotTwoFlippedWeight > 0)
					wheel.Add((2, true), RotTwoFlippedWeight);
				if (RotThreeFlippedWeight > 0)
					wheel.Add((3, true), RotThreeFlippedWeight);

				// All weights are zero, so there would be nothing to try.
				if (wheel.Count == 0)
					throw new InvalidOperationException("Tried to pick a random weighted rotation sequence, but no rotations had positive weights.");

				List<(int rot, bool flipX)> orderedRotOptions = new List<(int, bool)>(wheel.Count);
				while (wheel.Count > 0)
				{
					var rot = wheel.RemoveRandom(rand).Object;
					orderedRotOptions.Add(rot);
				}
				return orderedRotOptions.ToArray();
			}
		}
	}
}
