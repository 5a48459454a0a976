namespace Garvetix.Ships.Doors;

/// <summary>
/// State bits of a physical door, saved with it.
/// </summary>
[Flags]
internal enum DoorFlags
{
	None = 0,
	/// <summary>The player built the door, rather than it coming with the ship.</summary>
	BuiltByPlayer = 1 << 0,
	/// <summary>The door still waits for its resources (it has a DoorConstructionTracker).</summary>
	UnderConstruction = 1 << 1,
	/// <summary>The door is being taken away to be replaced by an under-construction copy, whose
	/// materials crew then carry off piece by piece.</summary>
	ConvertingToUnderConstruction = 1 << 2,
}
