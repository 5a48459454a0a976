namespace Garvetix;

/// <summary>
/// Versions that decide compatibility with other copies of the game and with mods.
/// </summary>
internal static class Versions
{
	/// <summary>
	/// Only games of the same version play together: lobbies and join requests compare it
	/// exactly.
	/// </summary>
	public const string MPGameVersion = "0.25.2";

	/// <summary>
	/// Earlier versions whose mods still work with this one. A mod listing one of them among its
	/// CompatibleGameVersions counts as compatible, and mods are not disabled after an upgrade from
	/// one of them.
	/// </summary>
	public static readonly string[] ModCompatibleGameVersions = { "0.25.0", "0.25.1" };
}
