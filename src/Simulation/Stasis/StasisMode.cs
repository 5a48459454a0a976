namespace Garvetix.Simulation.Stasis;

/// <summary>
/// How a ship takes part in stasis (<see cref="Modes.SimModeManager.GetShipStasisMode"/>).
/// </summary>
internal enum StasisMode
{
    /// <summary>
    /// The ship goes into stasis when no root keeps its cell live.
    /// </summary>
    Normal,

    /// <summary>
    /// The ship never goes into stasis and keeps no cells live.
    /// </summary>
    Exempt,

    /// <summary>
    /// The ship keeps the cells around it live (a player's ship), and never goes into stasis
    /// itself.
    /// </summary>
    Root,
}
