using Garvetix.Data;
using Garvetix.Ships.Parts;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Roles;

/// <summary>
/// Names one crew priority entry: a part type and one of its components. Jobs that belong to no
/// real component use a fake component ID (FireExtinguishJob.FakeComponentID and the like), so
/// every job kind has its own key.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal record struct PriorityKey(ID<PartRules> PartID, ID<PartComponentRules> ComponentID)
{
	[Serialize]
	[PortableHash]
	public ID<PartRules> PartID = PartID;
	[Serialize]
	[PortableHash]
	public ID<PartComponentRules> ComponentID = ComponentID;
}
