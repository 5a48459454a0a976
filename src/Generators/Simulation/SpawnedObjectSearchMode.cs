namespace Garvetix.Generators.Simulation;

/// <summary>
/// The order in which a search picks from the objects that a spawner spawned.
/// </summary>
enum SpawnedObjectSearchMode
{
  /// <summary>Newest first.</summary>
  Latest,
  /// <summary>Oldest first.</summary>
  First,
  /// <summary>Closest to the search location first.</summary>
  Nearest,
  /// <summary>In a random order from the generator's random state.</summary>
  Random,
}
