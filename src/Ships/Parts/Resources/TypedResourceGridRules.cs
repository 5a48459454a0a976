using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "TypedResourceGrid")]
[ReflectivePortableHashing(Explicit = true)]
internal class TypedResourceGridRules : BaseResourceStorageRules
{
	/// <summary>The cells of the grid, in the part's rules space; each cell is one tile.</summary>
	[Serialize, PortableHash] public IntRect GridRect;
	[Serialize, PortableHash] public int MaxResourcesPerTile;

	public override PartComponent CreateComponent()
	{
		return new TypedResourceGrid(this);
	}
}
