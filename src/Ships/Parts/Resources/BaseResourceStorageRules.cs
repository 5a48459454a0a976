using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Resources;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

/// <summary>
/// What every resource storage's rules have: the resource it holds, whether crew may take from it
/// for the rest of the ship, and where its contents are shown.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal abstract class BaseResourceStorageRules : PartComponentRules
{
	[Serialize, PortableHash]
	public ID<ResourceRules> ResourceType;

	/// <summary>Whether the ship's crew and consumers may take resources from this storage.</summary>
	[Serialize(Optional = true), PortableHash]
	public bool SuppliesResources = true;

	/// <summary>Whether the player may switch supplying off and on for this storage.</summary>
	[Serialize(Optional = true), PortableHash]
	public bool HasSupplyToggle;

	/// <summary>Whether drain effects of hits may take from this storage or fill it.</summary>
	[Serialize(Optional = true), PortableHash]
	public bool IsDrainable = true;

	/// <summary>The priority of crew carrying resources here, for roles that set none.</summary>
	[Serialize(Optional = true), PortableHash]
	public int DefaultPriority = 1;

	/// <summary>The rect, in the part's rules space, that shows this storage's contents; the part's physical rect when unset.</summary>
	[Serialize(Optional = true)]
	public Rect? UITileRect;

	public override IEnumerable<ID<ResourceRules>> CanBeResourceSupplierForTypes
		=> SuppliesResources ? Enumerable.Repeat(ResourceType, 1) : Enumerable.Empty<ID<ResourceRules>>();
}
