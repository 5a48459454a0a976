using Garvetix.Ships.Commands;

namespace Garvetix.Ships.Special;

/// <summary>
/// A special component that changes what ordering a ship onto its ship does
/// (Ship.SpecialCommandContext).
/// </summary>
internal interface ISpecialCommandContext
{
    /// <summary>
    /// Creates the command the ordered ship gets when it is sent to this context's ship, or null
    /// for the usual command.
    /// </summary>
    Command? CreateCommand(Ship orderedShip, bool isTentative);

    /// <summary>
    /// Draws the context's own circle around the ship when it manages one, and returns true if it
    /// did; false lets the overlay draw the usual circle.
    /// </summary>
    bool DrawContextCircle(Ship ship);
}
