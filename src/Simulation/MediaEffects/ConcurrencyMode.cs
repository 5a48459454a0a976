namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// What the MaxConcurrent cap of an audio effect counts (see
/// <see cref="ConcurrentSoundEffectManager"/>).
/// </summary>
internal enum ConcurrencyMode
{
    /// <summary>
    /// Copies of the effect across the whole simulation.
    /// </summary>
    Global,

    /// <summary>
    /// Copies of the effect on one ship; each ship has its own cap.
    /// </summary>
    PerShip,
}
