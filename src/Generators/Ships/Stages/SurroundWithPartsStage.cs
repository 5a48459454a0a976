/*
 * Surrounds every existing blueprint part that matches PartToSurround with rings of PartToAdd,
 * Layers rings deep. Generate snapshots the matching parts, then SurroundPart walks outward from
 * each part's rect breadth first. It yields an AddPart for every cell that passes
 * IsNewPartLocationValid, with both noError and replaceExisting set.
 */
namespace Garvetix.Generators.Ships.Stages;

using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Geometry;

internal class SurroundWithPartsStage : BasePlacePartsStage
{
	[Serialize(Optional = true)]
	[PortableHash]
	[Editable]
	public ID<PartRules> PartToAdd;

	[Serialize(Optional = true)]
	[PortableHash]
	[Editable]
	public ID<PartRules> PartToSurround;
	
	[Serialize(Optional = true)]
	[PortableHash]
	[Editable, Ranged(1f, 10f)]
	public int Layers = 1;

	/// <summary>
	/// Both IDs default to the first part in the generator's ship rules, and the reader constructor
	/// applies the same fallback to any ID still at default after reading.
	/// </summary>
	public SurroundWithPartsStage()
	{
		this.PartToAdd = Generator.ShipRules.Parts[0].ID;
		this.PartToSurround = Generator.ShipRules.Parts[0].ID;
	}

	[GenericConstructor]
	protected SurroundWithPartsStage(GenericSerialReader reader)
		: base(reader)
	{
		if (this.PartToAdd == default)
		{
			this.PartToAdd = Generator.ShipRules.Parts[0].ID;
		}
		
		if (this.PartToSurround == default)
		{
			this.PartToSurround = Generator.ShipRules.Parts[0].ID;
		}
	}
	
	public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
	{
		// The matches are copied into a list, so the set of parts to surround is fixed before the
		// first command is yielded.
		List<Garvetix.Ships.Blueprints.BlueprintPart> toSurround = new(currentShip.BlueprintParts.Where(p => p.Rules.MatchesID(PartToSurround)));
		foreach (Garvetix.Ships.Blueprints.BlueprintPart wallPart in toSurround)
		{
			foreach (GeneratorCommand command in SurroundPart(wallPart))
			{
				yield return command;
			}
		}
	}

	private IEnumerable<GeneratorCommand> SurroundPart(Garvetix.Ships.Blueprints.BlueprintPart partToSurround)
	{

		IntRect area = partToSurround.Rect;

		// Seeding this set with the part's own cells and its first ring means no cell is queued
		// twice and the walk never turns back inward.
		var surrounded = new HashSet<IntVector2>(area.Union(area.GetAdjacentCells()));

		var toSurround = new Queue<IntVector2>(area.GetAdjacentCells());

		var nextRound = new Queue<IntVector2>();
		
		
		// Each pass drains one ring and queues that ring's unvisited neighbours into nextRound.
		// The swap at the end makes them the next ring, so Layers 2 fills the first ring and the
		// ring just beyond it.
		for (var layer = 0; layer < this.Layers; layer++)
		{
			while (toSurround.Count > 0)
			{
				IntVector2 pos = toSurround.Dequeue();

				if (this.IsNewPartLocationValid(partToSurround.Ship, this.PartToAdd, pos, 0, false))
				{
					yield return this.AddPart(this.PartToAdd, pos, 0, false, true, true);
				}
				
				// Neighbours are queued even when the add was rejected, so later rings still grow
				// past cells that could not take a part.
				foreach (IntVector2 adj in new IntRect(in pos, in IntVector2.One).GetAdjacentCells())
				{
					if (!surrounded.Contains(adj))
					{
						surrounded.Add(adj);
						nextRound.Enqueue(adj);
					}
				}
			}

			(toSurround, nextRound) = (nextRound, toSurround);
		}
	}

}
