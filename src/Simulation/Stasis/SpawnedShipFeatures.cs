namespace Garvetix.Simulation.Stasis;

/// <summary>
/// What a spawned built-in ship is besides a ship: a space station, a landmark, an FTL point.
/// Given to <see cref="StasisShipSpawner"/> and applied by ShipSpawner.AddFeatures.
/// </summary>
[Flags]
internal enum SpawnedShipFeatures
{
    None = 0,

    /// <summary>
    /// A space station that is not operating.
    /// </summary>
    Station = 1 << 0,

    /// <summary>
    /// A space station that is operating (trades, docks).
    /// </summary>
    OperationalStation = 1 << 1,

    /// <summary>
    /// A landmark shown by an indicator. A station flag wins over this one.
    /// </summary>
    Landmark = 1 << 2,

    /// <summary>
    /// The station or landmark starts undiscovered.
    /// </summary>
    HideUntilDiscovered = 1 << 3,

    /// <summary>
    /// The station or landmark is a point ships can jump to by FTL.
    /// </summary>
    FtlPoint = 1 << 4,
}
