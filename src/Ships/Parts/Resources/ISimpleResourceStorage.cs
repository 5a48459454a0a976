namespace Garvetix.Ships.Parts.Resources;

/// <summary>
/// A place that holds resources directly (a storage, or one tile of a storage grid), which hits
/// may drain or fill.
/// </summary>
internal interface ISimpleResourceStorage
{
	int Resources { get; }
	int MaxResources { get; }
	/// <summary>Whether drain effects may take resources from it or put them in.</summary>
	bool IsDrainable { get; }

	/// <summary>Adds a signed amount; what does not fit, or is not there to remove, is dropped.</summary>
	void AddResources(int amount);
}
