using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Special;

/// <summary>
/// A special component that shapes its ship's indicator on the screen edge and the minimap
/// (Ship.SpecialShipIndicator). A null answer keeps what ShipIndicatorSource does for any ship;
/// the members with bodies are the ones most indicators leave as they are.
/// </summary>
internal interface ISpecialShipIndicator
{
    /// <summary>
    /// Whether the indicator shows at all; false hides it, true skips the significance and radar
    /// checks.
    /// </summary>
    bool? IsVisible { get; }

    /// <summary>
    /// Whether the indicator may stay on the screen edge while the ship is off screen.
    /// </summary>
    bool? AllowOffScreen { get; }

    /// <summary>
    /// Whether the default ship dot is drawn under the custom icon.
    /// </summary>
    bool? ShowDefaultIcon { get; }

    /// <summary>
    /// Whether a ghost of the ship is drawn where it was last seen.
    /// </summary>
    bool? ShowGhost { get; }

    /// <summary>
    /// Whether this indicator replaces the ship's plain one.
    /// </summary>
    bool HasSpecialIndicator { get; }

    /// <summary>
    /// The radius the ship counts as on screen, when the indicator fades against the ship's size.
    /// </summary>
    float? ShipRadius { get; }

    Color? IndicatorColor => null;

    Direction? IconRotation => null;

    int? Sort => null;

    bool? ShowPulse => null;

    bool? IncludeInMinimapBounds => null;

    /// <summary>
    /// Gives the icon sprites of the indicator; false keeps the ship's dot sprites.
    /// </summary>
    bool TryGetIcons(out ISprite normal, out ISprite highlighted, out ISprite pressed)
    {
        normal = null;
        highlighted = null;
        pressed = null;
        return false;
    }

    /// <summary>
    /// Whether the player's ships may jump to this ship as an FTL point.
    /// </summary>
    bool IsUsableFtlPointFor(int playerIndex) => false;
}
