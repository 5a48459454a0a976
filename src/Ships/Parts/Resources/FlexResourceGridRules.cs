using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "FlexResourceGrid")]
[ReflectivePortableHashing(Explicit = true)]
internal class FlexResourceGridRules : PartComponentRules
{
	/// <summary>The cells of the grid, in the part's rules space; each cell is one tile.</summary>
	[Serialize, PortableHash] public IntRect GridRect;

	/// <summary>Whether drain effects of hits may take from the tiles or fill them.</summary>
	[Serialize(Optional = true), PortableHash] public bool IsDrainable = true;

	/// <summary>The priority of crew carrying resources here, for roles that set none.</summary>
	[Serialize(Optional = true), PortableHash] public int DefaultPriority = 1;

	public override PartComponent CreateComponent()
	{
		return new FlexResourceGrid(this);
	}
}
