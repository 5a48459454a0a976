namespace Garvetix.Modes
{
    /// <summary>
    /// How building and repairing a ship is paid for and carried out. The sim mode chooses it for
    /// each ship (SimModeManager.GetConstructionMode); a ship's rules may override it.
    /// </summary>
    internal enum ConstructionMode
    {
        /// <summary>Not set: old creative saves read back as this and are moved to InstantCredits.</summary>
        None = 0,
        /// <summary>Crew build the parts on the ship, using the resources carried aboard.</summary>
        CrewResources,
        /// <summary>Parts appear at once, paid for with the resources aboard.</summary>
        InstantResources,
        /// <summary>Parts appear at once, paid for with credits (creative free build).</summary>
        InstantCredits,
        /// <summary>Parts appear at once at no cost.</summary>
        InstantFree,
        /// <summary>Parts appear at once at a raised cost.</summary>
        InstantExpensive,
        /// <summary>Parts appear at once, paid for with resources by an administrator.</summary>
        AdminResources,
        /// <summary>Crew build with resources; crew are added and removed automatically.</summary>
        Easy,
        /// <summary>Crew build with resources, slowly; crew are added and removed automatically.</summary>
        Grindy,
    }
}
