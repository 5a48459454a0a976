namespace Garvetix.Ships.Special;

/// <summary>
/// A special component that takes over when its ship goes into stasis (Ship.SpecialStasisHandler).
/// </summary>
internal interface ISpecialStasisHandler
{
    /// <summary>
    /// Called as the ship is about to go into stasis. Returns true when the caller should still
    /// handle the ship as usual, false when the handler has dealt with it (for example, removed it
    /// from the simulation).
    /// </summary>
    bool OnEnteringStasis();
}
