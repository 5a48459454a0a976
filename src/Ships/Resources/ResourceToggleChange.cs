/*
 * A serializable record of a component toggle change on a part, whose previous state is taken as
 * the opposite of ToToggle. Reverse yields the change that undoes it.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Halfling.Serialization;

namespace Garvetix.Ships.Resources;

[ReflectiveSerialization(Explicit = true)]
internal record struct ResourceToggleChange(
	PartInfo Part,
	ID<PartComponentRules> ComponentID,
	bool ToToggle
) {
	[Serialize]
	public PartInfo Part = Part;

	[Serialize]
	public ID<PartComponentRules> ComponentID = ComponentID;

	[Serialize]
	public bool ToToggle = ToToggle;

	public readonly bool FromToggle {
		get => !ToToggle;
	}

	public readonly ResourceToggleChange Reverse() {
		return new(Part,
			ComponentID,
			FromToggle);
	}
}
