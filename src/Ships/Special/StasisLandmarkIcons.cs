/*
 * Holds the three sprites a landmark uses in place of its defaults, plus a flight direction that
 * StasisLandmark subtracts when it rotates the icon.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Ships.Special;

internal class StasisLandmarkIcons
{
    public readonly ISprite Normal;

    public readonly ISprite Highlighted;

    public readonly ISprite Pressed;

    public readonly Direction FlightDirection;

    public StasisLandmarkIcons(ISprite normal, ISprite highlighted, ISprite pressed, Direction flightDirection)
    {
        Normal = normal;
        Highlighted = highlighted;
        Pressed = pressed;
        FlightDirection = flightDirection;
    }
}
