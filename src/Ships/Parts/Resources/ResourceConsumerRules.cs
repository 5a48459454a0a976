using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Resources;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ResourceConsumer")]
[ReflectivePortableHashing(Explicit = true)]
internal class ResourceConsumerRules : PartComponentRules
{
	[Serialize, PortableHash] public ID<ResourceRules> ResourceType;
	/// <summary>The storage on the same part that the consumer keeps filled.</summary>
	[Serialize, PortableHash] public ID<PartComponentRules> ResourceStorage;
	/// <summary>The room the storage must have before crew bring more.</summary>
	[Serialize(Optional = true), PortableHash] public int ResupplyThreshold = 1;
	/// <summary>Whether the player may switch consumption off and on.</summary>
	[Serialize(Optional = true), PortableHash] public bool HasConsumptionToggle;
	/// <summary>The priority of crew bringing resources here, for roles that set none.</summary>
	[Serialize(Optional = true), PortableHash] public int DefaultPriority = 1;

	public override IEnumerable<ID<ResourceRules>> CanBeResourceSupplierTargetForTypes => Enumerable.Repeat(ResourceType, 1);

	public override PartComponent CreateComponent()
	{
		return new ResourceConsumer(this);
	}
}
