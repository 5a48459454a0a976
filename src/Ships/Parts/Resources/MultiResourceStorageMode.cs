namespace Garvetix.Ships.Parts.Resources;

/// <summary>
/// The order in which a <see cref="MultiResourceStorage"/> fills or drains its storages.
/// </summary>
internal enum MultiResourceStorageMode
{
	InOrder,
	InReverseOrder,
	PrioritizeMostEmptyCapacity,
	PrioritizeLeastEmptyCapacity,
	PrioritizeMostResources,
	PrioritizeLeastResources,
	DistributeEvenly,
	DistributeRandomly,
}
