/*
 * Serializable, portably hashed rule that pairs a resource type with a random weight and a
 * quantity range; both are optional and have defaults.
 */
using Garvetix.Data;
using Garvetix.Resources;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
namespace Garvetix.Generators.Simulation;

internal class ResourceTypeLoadoutRules
{
	[Serialize, PortableHash]
	public ID<ResourceRules> ResourceType;

	[Serialize(Optional = true), PortableHash]
	public float RandomWeight = 1;

	/// <summary>
	/// When omitted from serialized data, the range is built from int.MaxValue.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public Range<int> Quantity = int.MaxValue;
}
