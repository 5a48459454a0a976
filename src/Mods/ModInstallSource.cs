namespace Garvetix.Mods
{
    /// <summary>
    /// Where a mod was found: the game's own mods folder, the user's mods folder, or a subscribed
    /// Steam Workshop item.
    /// </summary>
    enum ModInstallSource
    {
        BuiltIn,
        User,
        Workshop,
    }
}
