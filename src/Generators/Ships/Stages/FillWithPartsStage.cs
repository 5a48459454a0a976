/*
 * Repeatedly sweeps the cells of the ship's part bounding rectangle and emits an add-part command
 * for one configured part type wherever IsNewPartLocationValid accepts it, always at rotation 0
 * without flipping. FillOrder sets the sweep: the rectangle's own enumeration order, a shuffled
 * copy of it, or a strided six-by-six pattern. Generate is an iterator, so each validity check
 * runs only when the caller asks for the next command.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Ships;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization.Generic;
using Halfling.Serialization;
namespace Garvetix.Generators.Ships.Stages
{
	internal class FillWithPartsStage : BasePlacePartsStage
	{
		[Serialize(Optional = true)]
		[PortableHash]
		[Editable]
		public ID<PartRules> Part;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable]
		public FillOrderMode FillOrder;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(1, 10)]
		public int Iterations = 2;

		public FillWithPartsStage()
		{
			// Defaults to the first part listed in the generator's ship rules.
			Part = Generator.ShipRules.Parts[0].ID;
		}

		[GenericConstructor]
		protected FillWithPartsStage(GenericSerialReader reader)
			: base(reader)
		{
			// An omitted optional field reads back as default, so it gets the same fallback as the
			// parameterless constructor.
			if (Part == default)
				Part = Generator.ShipRules.Parts[0].ID;
		}

		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			// GetCellsInFillOrder is called again for every iteration, so each pass reads the
			// bounding rectangle as it is at that moment, and Random mode shuffles again.
			for (int i = 0; i < Iterations; i++)
				foreach (var cell in GetCellsInFillOrder(currentShip, rand))
					if (IsNewPartLocationValid(currentShip, Part, cell, 0, false))
						yield return AddPart(Part, cell, 0, false);
		}

		private IEnumerable<IntVector2> GetCellsInFillOrder(Ship ship, Rand rand)
		{
			switch (FillOrder)
			{
				case FillOrderMode.LineScan:
					return GetCellsInLineScanOrder(ship);
				case FillOrderMode.Random:
					return GetCellsInRandomOrder(ship, rand);
				case FillOrderMode.SixBySix:
					return GetCellsInSixBySixOrder(ship);
				default:
					throw new NotSupportedException($"Unknown {nameof(FillOrderMode)} '{FillOrder}'.");
			}
		}

		private static IEnumerable<IntVector2> GetCellsInLineScanOrder(Ship ship)
		{
			return ship.Parts.BoundingRect.Value;
		}

		private static IEnumerable<IntVector2> GetCellsInRandomOrder(Ship ship, Rand rand)
		{
			var cells = new List<IntVector2>(ship.Parts.BoundingRect.Value);
			rand.RandomizeOrder(cells);
			return cells;
		}

		private static IEnumerable<IntVector2> GetCellsInSixBySixOrder(Ship ship)
		{
			var bounds = ship.Parts.BoundingRect.Value;
			// Visits each in-block offset from (5,5) down to (0,0), and for each offset walks
			// every 6-wide block row by row; with Left=0, Right=12, Top=0, Bottom=6 the first
			// cells are (5,5), (11,5), (5,4), (11,4). When the size is not a multiple of 6, cells
			// past Right or Bottom can be produced, and the validity check decides on them.
			for (int minorX = 5; minorX >= 0; minorX--)
				for (int minorY = 5; minorY >= 0; minorY--)
					for (int majorY = bounds.Top; majorY < bounds.Bottom; majorY += 6)
						for (int majorX = bounds.Left; majorX < bounds.Right; majorX += 6)
							yield return new IntVector2(majorX + minorX, majorY + minorY);
		}

		public enum FillOrderMode
		{
			LineScan = 0,
			Random = 1,
			SixBySix = 2,
		}
	}
}
