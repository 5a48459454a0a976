using System;

namespace Garvetix.Ships.Parts.Resources;

/// <summary>
/// A part component that holds an amount of one resource, up to a capacity: a tank, a battery, a
/// cargo hold, or a storage that spreads over others (<see cref="MultiResourceStorage"/>). Its
/// value (<see cref="IPartComponentValue.Value"/>) is how full it is, from 0 to 1.
/// </summary>
/// <remarks>
/// A storage may be told that another storage will send it resources (an anticipated source); its
/// <see cref="AnticipatedResources"/> then counts what each such source expects to give it.
/// </remarks>
internal interface IResourceStorage : IPartComponentValue
{
	event EventHandler<EventArgs> ResourcesChanged;
	event EventHandler<EventArgs> MaxResourcesChanged;

	/// <summary>The amount held. Setting it adds or removes the difference.</summary>
	int Resources { get; set; }
	int MaxResources { get; }
	int RemainingCapacity => MaxResources - Resources;
	/// <summary>The amount held plus what is on its way here.</summary>
	int AnticipatedResources { get; }
	/// <summary>The amount held that no one has claimed yet.</summary>
	int ResourcesReadyToUse { get; }

	/// <summary>Adds a signed amount; what does not fit, or is not there to remove, is dropped.</summary>
	void AddResources(int amount);

	/// <summary>How much of what this storage expects to receive it will pass on to the given storage.</summary>
	int GetAnticipatedResourcesFor(IResourceStorage storage);
	void AddAnticipatedResourceSource(IResourceStorage source);
	void RemoveAnticipatedResourceSource(IResourceStorage source);
}
