using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Gui;

internal partial class MenuBackground
{
    /// <summary>
    /// How fast the backdrop drifts while <see cref="MovingBackground"/>, in world units per second
    /// of the menu simulation's clock.
    /// </summary>
    private const float BACKGROUND_DRIFT_SPEED = 20f;

    /// <summary>
    /// Runs the menu's simulation for this frame, drifts the backdrop along its direction while
    /// <see cref="MovingBackground"/>, and shows or hides the logo ship's roof. Forced roofs last
    /// one frame, so the roof choice is given again before every draw.
    /// </summary>
    private void OnBeforeDraw(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
    {
        Sim.Update();
        if (MovingBackground)
        {
            Sim.Rendering.Background.Offset += _bgDirection.Vector * (BACKGROUND_DRIFT_SPEED * Sim.Clock.DeltaTime);
        }
        if (LogoShip != null)
        {
            Sim.Rendering.ForceShowRoofs[LogoShip] = ShowLogoShipRoof;
        }
    }
}
