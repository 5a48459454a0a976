namespace Garvetix.Ships.Special;

/// <summary>
/// A special component that decides whether its ship counts as significant
/// (Ship.SpecialSignificanceProvider); the game mode's own rule applies when the answer is null.
/// </summary>
internal interface ISpecialSignificanceProvider
{
    bool? IsSignificant { get; }
}
