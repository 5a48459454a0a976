using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Random;
using System.Collections.Generic;

namespace Garvetix.Generators.Ships.Stages
{
	abstract partial class BasePlacePartsStage
	{
		/// <summary>
		/// Looks for the best place for the part over the cells of the ship's replaceable parts:
		/// each cell is tried as the part's location with each rotation and flip of the preference
		/// list (with none, every rotation, and flipped too when the part can flip), and of the valid
		/// spots the one the comparison rates highest is kept. The cells are tried in shuffled order
		/// and the rotations in preference order, so equally rated spots go to the first found.
		/// </summary>
		protected bool TryFindBestPartLocation(Ship ship, PartRules part, (int rot, bool flipX)[] rotFlipsInPreferenceOrder, LocationComparison locationComparison, Rand rand, out IntRect foundLoc, out int foundRot, out bool foundFlipX)
		{
			var rotFlips = rotFlipsInPreferenceOrder ?? GetAllRotFlips(part);
			var comparison = locationComparison ?? DefaultComparison;

			var cells = new List<IntVector2>();
			foreach (BlueprintPart replaceable in ship.BlueprintParts)
			{
				if (IsPartReplaceable(replaceable))
				{
					foreach (var cell in replaceable.Rect)
						cells.Add(cell);
				}
			}
			rand.RandomizeOrder(cells);

			bool found = false;
			foundLoc = default;
			foundRot = 0;
			foundFlipX = false;
			foreach (var cell in cells)
			{
				foreach (var (rot, flipX) in rotFlips)
				{
					var loc = part.GetRect(cell, rot);
					if (found && comparison(ship, loc, rot, flipX, foundLoc, foundRot, foundFlipX) <= 0)
						continue;
					if (!IsNewPartLocationValid(ship, part, cell, rot, flipX))
						continue;
					found = true;
					foundLoc = loc;
					foundRot = rot;
					foundFlipX = flipX;
				}
			}
			return found;
		}

		private static (int rot, bool flipX)[] GetAllRotFlips(PartRules part)
		{
			var rotFlips = new List<(int rot, bool flipX)>();
			foreach (bool flipX in part.IsFlippable ? new[] { false, true } : new[] { false })
			{
				for (int rot = 0; rot < 4; rot++)
					rotFlips.Add((rot, flipX));
			}
			return rotFlips.ToArray();
		}
	}
}
