namespace Garvetix.Simulation.Stasis;

/// <summary>
/// Priorities of work queued on the game's task queues, which run the highest priority first;
/// work queued without one has priority 0.
/// </summary>
internal static class QueuePriorities
{
    /// <summary>
    /// Work that the simulation is about to wait for, such as a ship preloaded before it spawns.
    /// </summary>
    public const int High = 100;
}
