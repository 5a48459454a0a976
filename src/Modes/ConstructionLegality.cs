namespace Garvetix.Modes
{
    /// <summary>
    /// Whether a ship may have construction done on it now (SimModeManager.GetConstructionLegality).
    /// Each name other than Legal has a "ConstructionLegality/&lt;name&gt;" string that explains it.
    /// </summary>
    internal enum ConstructionLegality
    {
        Legal,
        /// <summary>The ship is destroying itself.</summary>
        IllegalSelfDestructing,
        /// <summary>The mode forbids it for a reason the player is not told.</summary>
        IllegalUnknown,
    }
}
