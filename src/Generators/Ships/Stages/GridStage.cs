/*
 * Emits hollow rectangles of one part type arranged as a grid of columns and rows centred near the
 * origin. Column and row counts come from their min/max ranges. Each column width and row height
 * is then drawn either once for the whole grid (UniformCellSize) or separately for each column and
 * row. Positions advance by the drawn size plus one, and the grid is offset by half its total
 * extent.
 */
using Halfling.Serialization;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Ships;
using Halfling.Developer.Editing;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Ships.Stages
{
	internal class GridStage : GeneratorStage
	{
		[Serialize(Optional = true)]
		[PortableHash]
		[Editable]
		public ID<PartRules> Part;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable]
		public bool UniformCellSize;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(1, 10, HasSlider = true, SliderInterval = 1)]
		public int MinColumns = 1;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(1, 10, HasSlider = true, SliderInterval = 1)]
		public int MaxColumns = 2;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(1, 10, HasSlider = true, SliderInterval = 1)]
		public int MinRows = 1;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(1, 10, HasSlider = true, SliderInterval = 1)]
		public int MaxRows = 4;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
		public int MinWidth = 2;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
		public int MaxWidth = 6;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
		public int MinHeight = 4;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(0, 10, HasSlider = true, SliderInterval = 1)]
		public int MaxHeight = 8;

		public GridStage()
		{
			Part = Generator.ShipRules.Parts[0].ID;
		}

		[GenericConstructor]
		protected GridStage(GenericSerialReader reader)
			: base(reader)
		{
			// An omitted optional field reads back as default, so it gets the same fallback as the
			// parameterless constructor.
			if (Part == default)
				Part = Generator.ShipRules.Parts[0].ID;
		}

		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			int cols = rand.SafeRange(MinColumns, MaxColumns);
			int rows = rand.SafeRange(MinRows, MaxRows);
			var columnWidths = new List<int>(cols);
			var rowHeights = new List<int>(rows);

			if (UniformCellSize)
			{
				int cellWidth = rand.SafeRange(MinWidth, MaxWidth);
				int cellHeight = rand.SafeRange(MinHeight, MaxHeight);
				for (int i = 0; i < cols; i++)
					columnWidths.Add(cellWidth);
				for (int j = 0; j < rows; j++)
					rowHeights.Add(cellHeight);
			}
			else
			{
				for (int i = 0; i < cols; i++)
					columnWidths.Add(rand.SafeRange(MinWidth, MaxWidth));
				for (int j = 0; j < rows; j++)
					rowHeights.Add(rand.SafeRange(MinHeight, MaxHeight));
			}

			// The extent counts one extra unit per column plus one more, matching the +1 stride
			// below. Widths 3 and 5 give 8 + 2 + 1 = 11, so startX = -5 because integer division
			// truncates toward zero, and the columns start at x = -5 and x = -1.
			int totalWidth = columnWidths.Sum() + columnWidths.Count + 1;
			int totalHeight = rowHeights.Sum() + rowHeights.Count + 1;

			int startX = -totalWidth / 2;
			int startY = -totalHeight / 2;

			// Columns form the outer loop and rows the inner one, so y restarts at startY for
			// every column.
			int x = startX;
			foreach (int width in columnWidths)
			{
				int y = startY;
				foreach (int height in rowHeights)
				{
					// The part rules are looked up by ID in the ship's own rules, and each
					// rectangle is placed at rotation 0 without flipping.
					yield return AddHollowRect(x, y, width, height, currentShip.Rules.PartsByID[Part], 0, false)
						.ToMultiple();
					y += height + 1;
				}
				x += width + 1;
			}
		}
	}
}
