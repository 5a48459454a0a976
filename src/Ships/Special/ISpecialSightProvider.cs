namespace Garvetix.Ships.Special;

/// <summary>
/// A special component that overrides how its ship is seen and what it lets see
/// (Ship.SpecialSightProvider). Each answer may be null, which keeps the ship's own rule.
/// </summary>
internal interface ISpecialSightProvider
{
    /// <summary>
    /// Whether the ship gives sight to the team.
    /// </summary>
    bool? GivesSightFor(int team);

    /// <summary>
    /// Whether the team sees the ship.
    /// </summary>
    bool? IsWithinSightOf(int team);

    /// <summary>
    /// Whether the ship shows on the team's radar.
    /// </summary>
    bool? IsWithinRadarOf(int team);

    /// <summary>
    /// Whether the ship's interior shows (its roofs hidden).
    /// </summary>
    bool? ShowInterior();
}
