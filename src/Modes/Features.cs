using System;

namespace Garvetix.Modes
{
    /// <summary>
    /// The shared options that a PvP mode's config GUI offers in the game setup screen, one bit per
    /// option. A mode passes the options it shows to its base config GUI; the options it leaves
    /// out are set by the mode itself (Domination, for example, takes its teams from the map style
    /// and its perimeter from the rules).
    /// </summary>
    [Flags]
    internal enum Features : uint
    {
        None = 0,
        GameSpeed = 1u << 0,
        GameSpeedControl = 1u << 1,
        Teams = 1u << 2,
        TimeLimit = 1u << 3,
        AsteroidDensity = 1u << 4,
        FogOfWar = 1u << 5,
        FriendlyFire = 1u << 6,
        ShipConstruction = 1u << 7,
        ResourceDrops = 1u << 8,
        Funds = 1u << 9,
        ShareTeamFunds = 1u << 10,
        AllowIllegalShips = 1u << 11,
        /// <summary>The perimeter distance and whether the perimeter shrinks.</summary>
        Perimeter = 1u << 16,
        FleetDistance = 1u << 18,
        All = 0xFFFFFFFFu,
    }
}
