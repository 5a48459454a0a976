using Halfling.Geometry;
using Halfling.Gui.Components.Text;

namespace Garvetix.Game.Gui;

/// <summary>
/// A game object that shows a tooltip while the mouse is over it in a viewport. The GUI's
/// GameObjectToolTipSource reads it each frame it is set.
/// </summary>
internal interface IGameObjectToolTip
{
    /// <summary>
    /// The text to show, or null when the object has no tooltip now.
    /// </summary>
    ITextProvider ToolTipText { get; }

    /// <summary>
    /// The area the tooltip is placed beside, in world coordinates.
    /// </summary>
    RotRect WorldRect { get; }

    /// <summary>
    /// False once the object is gone, so no tooltip is shown for it.
    /// </summary>
    bool IsValid { get; }
}
